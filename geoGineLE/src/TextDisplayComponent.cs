/*
 * Draws a text string each frame at a scaled screen position, with a chosen color and layer depth.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
    //draws a string 
    class TextDisplayComponent : RestorableStateComponent
    {
        public string Text { get; set; }
        public Color TextColor { get; set; } 
        public Vector2 Position { get; set; }

        public float LayerDepth;

        private SpriteBatch spriteBatch;
        private SpriteFont font;

        public TextDisplayComponent(geoGineLEGame game, SpriteFont font)
            : base(game)
        {
            this.font = font;
            // The SpriteBatch must be registered as a game service before construction.
            this.spriteBatch = (SpriteBatch)game.Services.GetService(typeof(SpriteBatch));
            TextColor = Color.White;
        }

        public override void Draw(GameTime gameTime)
        {
            // Position and size are multiplied by the game's position and text scales. DrawString
            // needs Begin already called on the shared batch.
            spriteBatch.DrawString(font, Text, Position * Game.PositionScale, TextColor, 0, Vector2.Zero, Game.TextScale, SpriteEffects.None, LayerDepth);
        }
    }
}
