/*
 * Makes a sprite act as a button for mouse and touch, raising Dragged while it is held over the
 * sprite and Clicked when it is let go there. The mouse is tested against the sprite's frame
 * around its visual centre in unscaled coordinates and reports the unscaled cursor point. Touches
 * are tested in screen pixels and report a point from -1 to 1 around the visual centre. TouchId
 * records what holds the icon; on a GameplayScreen each claimed touch id stays in UITouchIds until
 * release.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

using welmeLor;

namespace sydedor.geoGineLE
{
    public class IconComponent : SpriteComponent
    {
        /// <summary>
        /// True after the left button was seen down over the icon; a mouse release counts as a
        /// click only while this is set.
        /// </summary>
        private bool isMousePreselected;
        private Sprite PressedSprite;
        /// <summary>
        /// 0 when nothing holds the icon, 1 for a mouse press, otherwise the id of the claiming
        /// touch; Draw shows PressedSprite whenever it is nonzero.
        /// </summary>
        private int TouchId;

        public IconComponent(geoGineLEGame game, GameScreen gameScreen, Sprite sprite, Sprite pressedSprite, SpriteEffects spriteEffects)
            : base(game, gameScreen, sprite, spriteEffects)
        {
            PressedSprite = pressedSprite;
        }

        public event EventHandler<Vector2EventArgs> Clicked;
        public event EventHandler<Vector2EventArgs> Dragged;

        public virtual void HandleInput(GameTime gameTime, InputState input)
        {
            if (!Game.IsActive)
                return;

            if (Sprite == null)
                return;

            MouseState state = Mouse.GetState();
            // The cursor is divided by PositionScale so it can be compared with the unscaled
            // Position.
            Vector2 mousePoint = new Vector2(state.X, state.Y) / Game.PositionScale;
            // The box runs from Position minus VisualCenter times Scale to Position plus the rest
            // of the frame times Scale; Position 100, VisualCenter 16, frame 32 and Scale 2 give
            // 68 to 132.
            if (mousePoint.X >= (Position.X - Sprite.VisualCenter.X * Sprite.Scale) && mousePoint.Y >= (Position.Y - Sprite.VisualCenter.Y * Sprite.Scale) && (mousePoint.X <= (Position.X + (Sprite.FrameWidth - Sprite.VisualCenter.X) * Sprite.Scale) && mousePoint.Y <= (Position.Y + (Sprite.FrameHeight - Sprite.VisualCenter.Y) * Sprite.Scale)))
            {
                // Dragged fires on every update the button is held over the icon, not only when
                // the cursor moves.
                if (state.LeftButton == ButtonState.Pressed)
                {
                    isMousePreselected = true;
                    TouchId = 1;
                    if (Dragged != null)
                        Dragged(this, new Vector2EventArgs(mousePoint));
                }
                else if (state.LeftButton == ButtonState.Released && isMousePreselected)
                {
                    isMousePreselected = false;
                    TouchId = 0;
                    if (Clicked != null)
                        Clicked(this, new Vector2EventArgs(mousePoint));
                }
            }
            else
            {
                // A press dragged off the icon is let go, and the icon no longer shows pressed.
                if (isMousePreselected)
                    TouchId = 0;
                isMousePreselected = false;
            }
            
            for (int i = 0; i < input.TouchState.Count; ++i)
            {
                TouchLocation touchLocation = input.TouchState[i];
                Vector2 position = touchLocation.Position;
                if (position.X >= (Position.X * Game.PositionScale - Sprite.VisualCenter.X * Game.VisualCenterScale * Sprite.Scale) && position.Y >= (Position.Y * Game.PositionScale - Sprite.VisualCenter.Y * Game.VisualCenterScale * Sprite.Scale) && (position.X <= (Position.X * Game.PositionScale + (Sprite.FrameWidth - Sprite.VisualCenter.X * Game.VisualCenterScale) * Sprite.Scale) && position.Y <= (Position.Y * Game.PositionScale + (Sprite.FrameHeight - Sprite.VisualCenter.Y * Game.VisualCenterScale) * Sprite.Scale)))
                {
                    // Point relative to the visual centre, each side divided by its own extent so
                    // it runs -1 to 1. With 20 px left of centre and 30 px right of it, a touch 10
                    // px right gives 0.33 and one 10 px left gives -0.5.
                    Vector2 point = new Vector2(position.X >= Position.X * Game.PositionScale ? (position.X - Position.X * Game.PositionScale) / ((Sprite.FrameWidth - Sprite.VisualCenter.X * Game.VisualCenterScale) * Sprite.Scale) : (position.X - Position.X * Game.PositionScale) / (Sprite.VisualCenter.X * Game.VisualCenterScale * Sprite.Scale), position.Y >= Position.Y * Game.PositionScale ? (position.Y - Position.Y * Game.PositionScale) / ((Sprite.FrameHeight - Sprite.VisualCenter.Y * Game.VisualCenterScale) * Sprite.Scale) : (position.Y - Position.Y * Game.PositionScale) / (Sprite.VisualCenter.Y * Game.VisualCenterScale * Sprite.Scale));
                    // Only a fresh press claims the icon, and only while no touch holds it, so a
                    // second finger is ignored.
                    if (touchLocation.State == TouchLocationState.Pressed && TouchId == 0)
                    {
                        TouchId = touchLocation.Id;
                        if (gameScreen is GameplayScreen)
                        {
                            GameplayScreen gamePlayScreen = gameScreen as GameplayScreen;
                            // The claimed id is recorded on the gameplay screen and taken out
                            // again on release, whether that happens on the icon or off it.
                            gamePlayScreen.UITouchIds.Add(TouchId);
                        }
                    }
                    else if (touchLocation.State == TouchLocationState.Released && TouchId == touchLocation.Id)
                    {
                        if (gameScreen is GameplayScreen)
                        {
                            GameplayScreen gamePlayScreen = gameScreen as GameplayScreen;
                            gamePlayScreen.UITouchIds.Remove(TouchId);
                        }
                        TouchId = 0;
                        if (Clicked != null)
                            Clicked(this, new Vector2EventArgs(point));
                    }
                    else
                        if (touchLocation.State == TouchLocationState.Moved && TouchId == touchLocation.Id && Dragged != null)
                            Dragged(this, new Vector2EventArgs(point));
                }
                else if (touchLocation.State == TouchLocationState.Released && TouchId == touchLocation.Id)
                {
                    // Released off the icon: the touch is let go without a click.
                    if (gameScreen is GameplayScreen)
                        (gameScreen as GameplayScreen).UITouchIds.Remove(TouchId);
                    TouchId = 0;
                }
            }
        }

        /// <summary>
        /// The pressed sprite is swapped in just for the base draw and the normal sprite is put
        /// back, so Sprite stays the normal one between frames.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            if (TouchId != 0 && PressedSprite != null)
            {
                Sprite temp = Sprite;
                Sprite = PressedSprite;
                base.Draw(gameTime);
                Sprite = temp;
            }
            else
                base.Draw(gameTime);
        }
    }
}
