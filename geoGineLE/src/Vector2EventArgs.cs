/*
 * Carries one Vector2 to event handlers, set in the constructor and exposed read-only.
 */
using Microsoft.Xna.Framework;

namespace sydedor.geoGineLE
{
  public class Vector2EventArgs : System.EventArgs
  {
    private Vector2 value;

    public Vector2EventArgs(Vector2 value)
    {
      this.value = value;
    }

    public Vector2 Value
    {
      get { return value; }
    }
  }
}
