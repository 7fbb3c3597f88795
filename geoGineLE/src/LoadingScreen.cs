/*
 * Shows a loading message over a busy texture while the GameplayScreen for the chosen difficulty
 * loads its assets. Nothing is drawn until the screen has fully faded in. Then HandleInput works
 * in two steps: the first full-alpha call turns on the message, and the next call runs
 * LoadResources. LoadResources loads the assets synchronously, asks every current screen (this one
 * included) to exit, and adds the gameplay screen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// The loading screen is shown while the gameplay screen loads its assets.
    /// Once it is fully shown, it loads the gameplay assets, tells all the
    /// existing screens to transition off and activates the gameplay screen.
    /// </summary>
    class LoadingScreen : GameScreen
    {
        /// <summary>
        /// Passed unchanged to the GameplayScreen built in LoadContent.
        /// </summary>
        private int difficulty;

        /// <summary>
        /// Draw paints only while this is true. It turns on at the first full-alpha input pass and
        /// is cleared when LoadResources finishes.
        /// </summary>
        bool isLoading = false;
        /// <summary>
        /// Delays the blocking load by one HandleInput call, so a frame showing the message can be
        /// drawn first.
        /// </summary>
        bool isPreparingLoading = false;
        Texture2D busyTexture;
        Rectangle viewport;
        private GameplayScreen gameplayScreen;
        private SpriteFont loadingFont;

        public LoadingScreen(Texture2D busyTexture, int difficulty)
        {
            this.difficulty = difficulty;
            this.busyTexture = busyTexture;
        }

        /// <summary>
        /// Activates the loading screen.
        /// </summary>
        public override void LoadContent()
        {
            TransitionOnTime = TimeSpan.FromSeconds(ScreenManager.Configuration.ScreenFadeTime);
            TransitionOffTime = TimeSpan.FromSeconds(ScreenManager.Configuration.ScreenFadeTime);

            viewport = this.ScreenManager.GraphicsDevice.Viewport.Bounds;

            // The ScreenManager is set by hand, because LoadAssets runs before AddScreen would
            // assign it.
            gameplayScreen = new GameplayScreen(difficulty);
            gameplayScreen.ScreenManager = ScreenManager;

            loadingFont = ScreenManager.Game.Content.Load<SpriteFont>(Texts.T("LoadingFont"));
        }

        /// <summary>
        /// Handles user input. Once the screen is fully shown, the gameplay resources are loaded.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            if (!ScreenManager.Game.IsActive)
            {
                return;
            }
            // TransitionAlpha reaches 1 once the fade-in is complete.
            if (this.TransitionAlpha >= 1.0f)
            {
                if (!this.isLoading)
                {
                    isLoading = true;
                    isPreparingLoading = true;
                }
                else if (isPreparingLoading)
                {
                    LoadResources();
                    isPreparingLoading = false;
                }
            }
            base.HandleInput(input);
        }


        /// <summary>
        /// Updates the loading screen.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        /// <summary>
        /// Draws the loading screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            if (isLoading)
            {
                ScreenManager.DrawBackground(
                    viewport,
                    busyTexture,
                    TransitionAlpha);

                String message = Texts.T("Loading");
                float messageWidth = loadingFont.MeasureString(message).X;
                // Centres the message on the main menu X and borrows the high score title Y. For
                // example, a message 120 wide at X 400 starts at 340.
                float centerX = ScreenManager.Configuration.MainMenuPosition.X - messageWidth * 0.5f;
                Vector2 messagePosition = new Vector2(centerX, ScreenManager.Configuration.HighScoreTitlePosition.Y);
                spriteBatch.DrawString(loadingFont, message, (messagePosition + ScreenManager.Configuration.TextShadowVector) * ScreenManager.Game.PositionScale,
                                               ScreenManager.Configuration.MenuShadowColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);
                spriteBatch.DrawString(loadingFont, message, messagePosition * ScreenManager.Game.PositionScale,
                                              ScreenManager.Configuration.MenuUnselectedColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);

            }


        }

        private void LoadResources()
        {
            this.isLoading = true;

            // Runs synchronously inside HandleInput, so updates and input pause until the assets
            // are loaded.
            gameplayScreen.LoadAssets();

            this.isLoading = false;

            // GetScreens returns a copy, so asking screens to exit inside this loop does not
            // disturb the enumeration. The copy includes this loading screen.
            GameScreen[] scrs = ScreenManager.GetScreens();
            foreach (GameScreen scr in scrs)
                scr.ExitScreen();
            
            // Added after the exit loop, so the new gameplay screen is not among the screens asked
            // to exit.
            ScreenManager.AddScreen(gameplayScreen, null);
        }

        



    }
}
