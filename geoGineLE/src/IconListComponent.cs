/*
 * Shows sprite icons as a strip centred on Position, with SelectedIcon in the middle and the rest
 * wrapping around both ends. Only enabled icons take a slot; numEnabled caches their count and is
 * kept current by AddIcon, EnableIcon and Clear. A touch drag inside the strip moves SelectedIcon
 * along the strip's main axis, which is the larger component of Step. Position and Step are
 * unscaled and are multiplied by Game.PositionScale for hit-testing and drawing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using welmeLor;

namespace sydedor.geoGineLE
{
    public class IconListComponent : TexturedDrawableGameComponent
    {
        public IconListComponent(geoGineLEGame game, GameScreen gameScreen)
          : base(game, gameScreen)
        {
            Icons = new List<SpriteComponent>();
        }

        public void Clear()
        {
            Icons.Clear();
            numEnabled = 0;
        }

        public void AddIcon(Sprite icon)
        {
            SpriteComponent x = new SpriteComponent(Game, gameScreen, icon, SpriteEffects.None);
            // Added icons draw at depth 0.02, the same value as GameConstants.DepthText, and at
            // three times their sprite size.
            x.LayerDepth = 0.02f;
            x.Scale = 3;
            SpriteComponent spriteComponent = x;
            Icons.Add(spriteComponent);
            RecalculateEnabledIcons();
        }

        public void EnableIcon(int iconIndex, bool enabled)
        {
            // An index outside Icons makes the list indexer throw.
            Icons[iconIndex].Enabled = enabled;
            RecalculateEnabledIcons();
        }

        private void RecalculateEnabledIcons()
        {
            numEnabled = 0;
            foreach (SpriteComponent x in Icons)
            {
                if (x.Enabled)
                    ++numEnabled;
            }
        }

        public Vector3 Step
        {
            get;
            set;
        }

        public int SelectedIcon
        {
            get;
            set;
        }

        public List<SpriteComponent> Icons
        {
            get;
            set;
        }

        private int numEnabled;

        public override void Update(GameTime gameTime)
        {
            foreach (SpriteComponent icon in Icons)
                icon.Update(gameTime);
        }

        public virtual void HandleInput(GameTime gameTime, InputState input)
        {
            for (int i = 0; i < input.TouchState.Count; ++i)
            {
                TouchLocation touchLocation = input.TouchState[i];
                // The hit box spans numEnabled/2 steps before Position to the remaining steps
                // after it, and the cross axis is widened by one step length. With 5 enabled icons
                // and Step (40,0), it runs from Position-(80,0) to Position+(120,40).
                Vector3 firstIcon = (Position - (numEnabled / 2) * Step) * Game.PositionScale;
                Vector3 lastIcon = (Position + (numEnabled - numEnabled / 2) * Step) * Game.PositionScale;
                if (Math.Abs(Step.X) > Math.Abs(Step.Y))
                    lastIcon.Y += Step.X * Game.PositionScale;
                else
                    lastIcon.X += Step.Y * Game.PositionScale;

                if (touchLocation.Position.X >= firstIcon.X && touchLocation.Position.Y >= firstIcon.Y && (touchLocation.Position.X <= lastIcon.X && touchLocation.Position.Y <= lastIcon.Y))
                {
                    TouchLocation previousLocation;
                    // A new touch has no previous position and scrolls nothing.
                    if (!touchLocation.TryGetPreviousLocation(out previousLocation))
                        previousLocation = touchLocation;
                    // One Step of drag moves the selection five icons, against the drag direction.
                    // The cast truncates, so with Step.X 40 a 16 px drag left adds 2 and a 7 px
                    // drag adds nothing.
                    if (Math.Abs(Step.X) > Math.Abs(Step.Y))
                        SelectedIcon -= (int)((touchLocation.Position.X - previousLocation.Position.X) * 5 / (Step.X * Game.PositionScale));
                    else
                        SelectedIcon -= (int)((touchLocation.Position.Y - previousLocation.Position.Y) * 5 / (Step.Y * Game.PositionScale));

                    // The selection is clamped to the list, not wrapped; an empty list leaves it
                    // at 0.
                    SelectedIcon = Math.Max(0, Math.Min(Icons.Count - 1, SelectedIcon));
                }

            }
        }

        public override void Draw(GameTime gameTime)
        {
            Vector3 to = Position;
            // Drawing starts numEnabled/2 steps back so SelectedIcon lands on Position; with 5
            // enabled icons and SelectedIcon 0, the order is 3, 4, 0, 1, 2. Adding Icons.Count
            // keeps the index non-negative before the modulo.
            to -= (numEnabled / 2) * Step;
            for (int offset = 0; offset < Icons.Count; ++offset)
            {
                SpriteComponent icon = Icons[(SelectedIcon + offset - numEnabled / 2 + Icons.Count) % Icons.Count];
                if (icon.Enabled)
                {
                    icon.Position = to * Game.PositionScale;
                    float scale = icon.Scale;
                    // Scale is multiplied by PositionScale only for this draw and then restored,
                    // so repeated draws do not compound it.
                    icon.Scale *= Game.PositionScale;
                    icon.Draw(gameTime);
                    icon.Scale = scale;
                    to += Step;
                }
            }
        }
    }
}
