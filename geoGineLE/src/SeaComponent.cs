/*
 * Draws a sea strip that tiles one sprite frame horizontally as the camera moves, plus wave
 * sprites scattered over the viewport. The constructor hands the sea sprite to the base and then
 * calls Set, which also reconfigures a running sea. Set swaps the sprite, updates ScrollSpeed and
 * rebuilds the waves when their layout changes, then keeps the new SeaData in Sea for the next
 * comparison. Update moves waves that fall behind the camera further ahead, and Remove takes the
 * waves out before the sea itself.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using sydedor.geoGineLE;

namespace sydedor.geoGineLE {
    public class SeaComponent : SpriteComponent {
        private GamePhase.SeaData Sea;

        public float ScrollSpeed {
            get;
            set;
        }

        private SpriteComponent[] waves;
        private float scale;

        public SeaComponent(geoGineLEGame game, GameplayScreen gameScreen, SpriteStore spriteStore, GamePhase.SeaData sea, float scrollSpeed)
            : base(game, gameScreen, spriteStore[sea.SpriteName], SpriteEffects.None) {
                this.scale = game.SpriteScale;

            Set(spriteStore, sea, scrollSpeed);
        }

        public void Set(SpriteStore spriteStore, GamePhase.SeaData sea, float scrollSpeed) {
            // The sprite is swapped only when the name changes, and the old one is released first.
            if (sea.SpriteName != Sea.SpriteName) {
                if (Sprite != null) {
                    Sprite.Release();
                }
                Sprite = spriteStore[sea.SpriteName];
            }

            ScrollSpeed = scrollSpeed;

            Random random = new Random();

            // waves == null is tested first, so the first call never reads the previous Sea's wave
            // list. Waves are rebuilt only for a new count or a different number of wave names; a
            // list of the same length keeps the old sprites.
            if (waves == null || sea.WavesPerScreen != waves.Length || sea.WaveNames.Length != Sea.WaveNames.Length) {
                // The old waves are removed before they are replaced.
                if (waves != null) {
                    foreach (SpriteComponent wave in waves) {
                        wave.Remove();
                    }
                }
                waves = new SpriteComponent[sea.WavesPerScreen];
                for (int i = 0; i < waves.Length; ++i) {
                    Sprite sprite = spriteStore[sea.WaveNames[random.Next(sea.WaveNames.Length)]];
                    // Each wave gets a random sprite from the list and a random spot within the
                    // gameplay viewport.
                    waves[i] = new SpriteComponent(Game, gameScreen, sprite, SpriteEffects) {
                        Position = new Vector3(random.Next((gameScreen as GameplayScreen).Viewport.Width), random.Next((gameScreen as GameplayScreen).Viewport.Height), 0),
                        LayerDepth = GameConstants.DepthWave,
                        Enabled = true,
                        Visible = true
                    };
                }
            }

            this.Sea = sea;
        }

        public override void Remove() {
            if (waves != null) {
                for (int i = 0; i < waves.Length; ++i) {
                    waves[i].Remove();
                }
            }

            base.Remove();
        }

        public override void Update(GameTime gameTime) {
            base.Update(gameTime);

            // A wave that falls left of the camera jumps right by 1.1 viewport widths; with an 800
            // px viewport that is 880 px.
            Vector3 offset = new Vector3(Game.GraphicsDevice.Viewport.Width * 1.1f, 0,0);

            foreach (SpriteComponent wave in waves) {
                if (wave.Position.X < (gameScreen as GameplayScreen).CameraPos.X) {
                    wave.Position += offset;
                }

                wave.Update(gameTime);
            }
        }

        public override void Draw(GameTime gameTime) {
            GameplayScreen gamePlayScreen = gameScreen as GameplayScreen;

            // The frame is tiled by drawing from xmod to its end, then a second slice from its
            // start if the first falls short of the screen. With frame 1024, camera X 1500 and 800
            // units of screen, xmod is 476, the first slice is 548 wide and the second 252.
            int xmod = (int)gamePlayScreen.CameraPos.X % Sprite.FrameWidth;
            Rectangle rect = new Rectangle(xmod, 0, Math.Min((int)(Game.GraphicsDevice.Viewport.Width / scale), Sprite.FrameWidth - xmod), Sprite.FrameHeight);

            spriteBatch.Draw(Sprite.SpriteSheet, new Vector2(0, -gamePlayScreen.CameraPos.Y), rect, Color.White, 0, new Vector2(VisualCenter.X, VisualCenter.Y) * Game.VisualCenterScale, scale, SpriteEffects.None, LayerDepth);

            if (rect.Width < Game.GraphicsDevice.Viewport.Width / scale) {

                // Only the slice's X is scaled; it shares the first slice's height.
                Vector2 pos = new Vector2((Sprite.FrameWidth - xmod) * scale, -gamePlayScreen.CameraPos.Y);
                Rectangle rect2 = new Rectangle(0, 0, (int)(Game.GraphicsDevice.Viewport.Width / scale) - Sprite.FrameWidth + xmod, Sprite.FrameHeight);
                spriteBatch.Draw(Sprite.SpriteSheet, pos, rect2, Color.White, 0, new Vector2(VisualCenter.X, VisualCenter.Y) * Game.VisualCenterScale, scale, SpriteEffects.None, LayerDepth);
            }

            foreach (SpriteComponent wave in waves) {
                wave.Draw(gameTime);
            }
        }

        public void Reset() {
            Enabled = true;
            Visible = true;
        }
    }
}
