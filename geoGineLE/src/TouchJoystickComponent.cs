/*
 * Turns a touch on the base sprite into an analogue lever vector of length at most 1, raised
 * through Dragged on every update the touch is held. A free joystick claims a touch inside the
 * RangeIn circle; that touch then steers from anywhere, clamped beyond Range. When the held touch
 * is missing in an update, its id leaves the GameplayScreen's UITouchIds and the value resets to
 * zero. Draw paints the base and then the lever offset by the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace sydedor.geoGineLE
{
    public class TouchJoystickComponent : IconComponent
    {
        /// <summary>
        /// The base gets no pressed sprite, so IconComponent's draw always uses the base sprite.
        /// </summary>
        public TouchJoystickComponent(geoGineLEGame game, GameScreen gameScreen, Sprite baseSprite, Sprite leverSprite, Sprite leverClickSprite, SpriteEffects spriteEffects)
            : base(game, gameScreen, baseSprite, null, spriteEffects)
        {
            LeverSprite = leverSprite;
            LeverClickSprite = leverClickSprite;
            float leverWidthHeight = 0;
            // The lever size comes from the click sprite when there is one, else from the idle
            // lever.
            if (leverClickSprite != null)
            {
                leverWidthHeight = Math.Max(leverClickSprite.FrameWidth, leverClickSprite.FrameHeight) * leverClickSprite.Scale * Game.SpriteScale;
            }
            else if (leverSprite != null)
            {
                leverWidthHeight = Math.Max(leverSprite.FrameWidth, leverSprite.FrameHeight) * leverSprite.Scale * Game.SpriteScale;
            }

            // RangeIn is half the base's smaller side; Range subtracts half the lever, so the
            // lever's edge stops at the base's edge. A 128 px base and a 48 px lever at scale 1
            // give RangeIn 64 and Range 40.
            RangeIn = Math.Min(baseSprite.FrameWidth, baseSprite.FrameHeight) * Sprite.Scale * Game.SpriteScale * 0.5f;
            Range = RangeIn - leverWidthHeight * 0.5f;
            if (Range < 0)
                Range = 0;
        }
        
        public override void HandleInput(GameTime gameTime, InputState input)
        {
            if (!Game.IsActive)
                return;

            if (Sprite == null)
                return;

            bool touch = false;
            for (int i = 0; i < input.TouchState.Count; ++i)
            {
                TouchLocation touchLocation = input.TouchState[i];
                Vector2 distVec = touchLocation.Position - new Vector2(Position.X, Position.Y) * Game.PositionScale;
                // A new touch is grabbed only inside the RangeIn circle and only when none is
                // held.
                if (distVec.Length() <= RangeIn && TouchId == 0)
                {
                    TouchId = touchLocation.Id;
                    if (gameScreen is GameplayScreen)
                    {
                        GameplayScreen gamePlayScreen = gameScreen as GameplayScreen;
                        gamePlayScreen.UITouchIds.Add(TouchId);
                    }

                    // Dividing by Range maps full lever travel to length 1; farther touches are
                    // clamped to 1. A lever with no travel (Range 0) gives the direction alone.
                    Value = Range > 0 ? distVec / Range : distVec;
                    if (Value.Length() > 1f)
                        Value.Normalize();
                    touch = true;
                    if (Dragged != null)
                        Dragged(this, new Vector2EventArgs(Value));
                }
                else
                {
                    if (TouchId == touchLocation.Id)
                    {
                        // The held touch uses the same mapping: with Range 40, a touch 20 px right
                        // gives (0.5, 0) and one 80 px right gives (1, 0).
                        Value = Range > 0 ? distVec / Range : distVec;
                        if (Value.Length() > 1f)
                            Value.Normalize();
                        touch = true;
                        if (Dragged != null)
                            Dragged(this, new Vector2EventArgs(Value));
                    }
                }

            }
          
            // If no touch matched in this update, the lever is let go.
            if (!touch)
            {
                if (gameScreen is GameplayScreen)
                {
                    GameplayScreen gamePlayScreen = gameScreen as GameplayScreen;
                    gamePlayScreen.UITouchIds.Remove(TouchId);
                }
                TouchId = 0;
                Value = Vector2.Zero;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // The click sprite shows while a touch is held; otherwise, or when there is no click
            // sprite, the idle lever is drawn.
            if (TouchId != 0 && LeverClickSprite != null)
            {
                // Lever is drawn offset by Value scaled back to pixels, which are screen pixels
                // already, slightly in front of the base.
                Vector3 offset = new Vector3(Value * Range, 0);
                LeverClickSprite.Draw((spriteBatch), Position * Game.PositionScale + offset, Color.White * Alpha, Rotation, LeverClickSprite.VisualCenter * Game.VisualCenterScale, Scale * Game.SpriteScale, SpriteEffects, LayerDepthCorrected - 0.001f);
            }
            else if (LeverSprite != null)
            {
                Vector3 offset = new Vector3(Value * Range, 0);
                LeverSprite.Draw(spriteBatch, Position * Game.PositionScale + offset, Color.White * Alpha, Rotation, LeverSprite.VisualCenter * Game.VisualCenterScale, Scale * Game.SpriteScale, SpriteEffects, LayerDepthCorrected - 0.001f);
            }
        }

        /// <summary>
        /// Declared here, apart from IconComponent's event of the same name; HandleInput raises
        /// this one with the lever value.
        /// </summary>
        public event EventHandler<Vector2EventArgs> Dragged;

        /// <summary>
        /// Lever offset in units of Range, with length at most 1.
        /// </summary>
        Vector2 Value;
        float Range;
        float RangeIn;
        /// <summary>
        /// This class's own claim id, separate from IconComponent's private one; 0 means no touch
        /// is held.
        /// </summary>
        int TouchId;

        Sprite LeverSprite;
        Sprite LeverClickSprite;
    }
}
