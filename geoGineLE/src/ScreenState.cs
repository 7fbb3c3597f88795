/*
 * Names four screen states, including transitions on and off.
 */
#region Using Statements

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

#endregion

namespace sydedor.geoGineLE
{
    public enum ScreenState {TransitionOn, Active, TransitionOff, Hidden};
}
