/*
 * Fills the screen with weather drops, each a random sprite at a random spot within the unscaled
 * screen size. Update moves every drop by ScrollVelocity per second and wraps it around both
 * screen edges. Draw paints the drops with the camera position zeroed, and Remove takes them out
 * along with the component.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using welmeLor;

namespace sydedor.geoGineLE {
    public class WeatherComponent : SpriteComponent {
        private SpriteComponent[] drops;

        public Vector2 ScrollVelocity {
            get;
            set;
        }

        public WeatherComponent(geoGineLEGame game, GameplayScreen gameScreen, SpriteStore spriteStore, GamePhase.WeatherData weather)
            : base(game, gameScreen) {

            // The phase's scroll speed is taken off the weather's X velocity; a weather X of 20
            // with scroll speed 100 gives -80.
            ScrollVelocity = new Vector2(weather.Velocity.X - gameScreen.CurrentPhase.ScrollSpeed, weather.Velocity.Y);

            Random random = new Random();

            drops = new SpriteComponent[weather.Count];
            for (int i = 0; i < drops.Length; ++i) {
                Sprite sprite = spriteStore[weather.SpriteNames[random.Next(weather.SpriteNames.Length)]];
                drops[i] = new SpriteComponent(game, gameScreen, sprite, SpriteEffects) {
                    Position = new Vector3(random.Next((int)gameScreen.ScreenManager.ScreenSizeUnscaled.X), random.Next((int)gameScreen.ScreenManager.ScreenSizeUnscaled.Y), 0),
                    LayerDepth = GameConstants.DepthWeather,
                    Enabled = true,
                    Visible = true
                };
            }
        }

        public override void Remove() {
            if (drops != null) {
                for (int i = 0; i < drops.Length; ++i) {
                    drops[i].Remove();
                }
            }

            base.Remove();
        }

        public override void Update(GameTime gameTime) {
            base.Update(gameTime);

            foreach (SpriteComponent drop in drops) {
                Vector3 position = drop.Position + new Vector3(ScrollVelocity, 0) * (float)gameTime.ElapsedGameTime.TotalSeconds;
                // Each axis is taken as a fraction of the screen, shifted by 10 whole screens,
                // passed through QMath.Frac and scaled back. If Frac keeps the fractional part, X
                // = -40 on an 800-wide screen gives 9.95, then 0.95, then 760.
                position.X = QMath.Frac(position.X / gameScreen.ScreenManager.ScreenSizeUnscaled.X + 10) * gameScreen.ScreenManager.ScreenSizeUnscaled.X;
                position.Y = QMath.Frac(position.Y / gameScreen.ScreenManager.ScreenSizeUnscaled.Y + 10) * gameScreen.ScreenManager.ScreenSizeUnscaled.Y;
                drop.Position = position;
                drop.Update(gameTime);
            }
        }

        public override void Draw(GameTime gameTime) {
            GameplayScreen gamePlayScreen = gameScreen as GameplayScreen;
            Vector3 camPos = gamePlayScreen.CameraPos;
            // Drops are drawn with CameraPos zeroed, and the saved value is put back afterwards so
            // later draws see the real camera.
            gamePlayScreen.CameraPos = Vector3.Zero;
            foreach (SpriteComponent drop in drops) {
                drop.Draw(gameTime);
            }
            gamePlayScreen.CameraPos = camPos;
        }
    }
}
