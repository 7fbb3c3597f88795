using System;
using System.Collections.Generic;

using sydedor.geoGineLE;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// GUI controls to be drawn.
    /// </summary>
    [Serializable]
    public class GameUIControl
    {
        /// <summary>
        /// Various controls.
        /// </summary>
        public enum ControlType
        {
            Icon,               // nonchanging image (may include text)
            Joystick,           // drawn only for the TouchJoystick "training" touches
            ProgressBar,        // bar controlling the process of something
            ProgressBarSign,    // sign at the progress bar
            Text,               // only text (changing or nonchanging)
            IconList            // group of icons. Currently used for lifesgauge only
        }

        [ContentSerializer]
        public string Name;                     // name of the control (in case of a "list" of the values)

        [ContentSerializer]
        public Vector2 Position;                // position of the control (on the screen)

        [ContentSerializer]
        public Vector2 Size;                    // size of the control (on the screen)

        [ContentSerializer]
        public ControlType Type;                // type of the control

        [ContentSerializer]
        public string BindingName;              // the respectful to the entity property

        public GameUIControl()
            : base()
        {
        }

        /// <summary>
        /// Copy constructor; every field is a string, a struct or an enum, so the copy shares no
        /// mutable state with the source.
        /// </summary>
        public GameUIControl(GameUIControl sourceGameUIControl)
            : this()
        {
            this.Name = sourceGameUIControl.Name;
            this.Position = sourceGameUIControl.Position;
            this.Size = sourceGameUIControl.Size;
            this.Type = sourceGameUIControl.Type;
            this.BindingName = sourceGameUIControl.BindingName;
        }
    }

    /// <summary>
    /// Combines all the GUI controls.
    /// </summary>
    [Serializable]
    public class GameUIStore
    {
        [ContentSerializer]
        public BoundingBox ScreenBounds;                            // game play area

        [ContentSerializer]
        public Dictionary<string, GameUIControl> Icons;             // icons

        [ContentSerializer]
        public Dictionary<string, GameUIControl> Joysticks;         // joysticks

        [ContentSerializer]
        public Dictionary<string, GameUIControl> ProgressBars;      // progress bars (usually filled by color)

        [ContentSerializer]
        public Dictionary<string, GameUIControl> Texts;             // texts

        [ContentSerializer]
        public Dictionary<string, GameUIControl> IconLists;             // icons list

        /// <summary>
        /// The GameUIControls are stored in several dictionaries by their type.
        /// The indexer accesses all of them.
        /// </summary>
        /// <param name="controlName">Name of the control.</param>
        /// <returns>The control with this name.</returns>
        public GameUIControl this[string controlName]
        {
            get 
            {
                // A missing key, or a dictionary that was never loaded (null), throws and falls
                // through to the next dictionary.
                try
                {
                    return Icons[controlName];
                }
                catch (Exception)
                {
                    try
                    {
                        return Joysticks[controlName];
                    }
                    catch (Exception)
                    {
                        try
                        {
                            return ProgressBars[controlName];
                        }
                        catch (Exception)
                        {
                            try
                            {
                                return Texts[controlName];
                            }
                            catch (Exception)
                            {
                                // The last lookup has no catch, so a name found nowhere raises the
                                // exception from IconLists to the caller.
                                return IconLists[controlName];
                            }
                        }
                    } 
                }
            }
        }
    }
}
