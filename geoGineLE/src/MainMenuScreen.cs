using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// The main menu screen is the first thing displayed when the game starts up.
    /// </summary>
    class MainMenuScreen : MenuScreen
    {
        #region Fields

        bool isMovingToLoading;
        float maxEntryWidth;

        Texture2D loadingTexture;

        #endregion

        #region Initialization


        /// <summary>
        /// Constructor fills in the menu contents.
        /// </summary>
        public MainMenuScreen()
            : base(Texts.T("MainMenuTitle"))
        {
        }

        /// <summary>
        /// Manage the menu entry locations depending on Resolution and Size of the Menu Entries
        /// </summary>
        protected override void UpdateMenuEntryLocations()
        {
            // This override skips the slide-in transition. TitlePosition is reset from the
            // configuration each time the entries are positioned.
            TitlePosition = ScreenManager.Configuration.MainMenuTitlePosition;

            float x;
            float y = ScreenManager.Configuration.MainMenuPosition.Y;

            for (int i = 0; i < MenuEntries.Count; i++)
            {
                float width = ScreenManager.Font.MeasureString(MenuEntries[i].Text).X;

                // Each entry is centred on MainMenuPosition.X. For X = 400 and a text width of
                // 120, it starts at 340.
                x = ScreenManager.Configuration.MainMenuPosition.X - width * 0.5f;

                MenuEntries[i].Position = new Vector2(x, y);
                // Rows are a fixed step apart, whatever the entry height.
                y += ScreenManager.Configuration.MainMenuEntryStep;
            }
        }

        /// <summary>
        /// Load graphics content for the menu.
        /// </summary>
        public override void LoadContent()
        {
            // The game state must be loaded before State is checked below. Otherwise the resume
            // entry would never appear.
            ScreenManager.Game.LoadGameState();
            
            // Sounds are loaded here, before any handler plays "Menu Selection".
            AudioManager.LoadSounds();

            base.LoadContent();

            // Create our menu entries.
            MenuEntry newGameMenuEntry = new MenuEntry(Texts.T("NewGame"));
            MenuEntry resumeGameMenuEntry = new MenuEntry(Texts.T("ResumeGame"));
            MenuEntry helpMenuEntry = new MenuEntry(Texts.T("Help"));
            MenuEntry optionsMenuEntry = new MenuEntry(Texts.T("Options"));
            MenuEntry highScoreMenuEntry = new MenuEntry(Texts.T("HighScore"));            
            MenuEntry aboutMenuEntry = new MenuEntry(Texts.T("About"));            
            MenuEntry exitMenuEntry = new MenuEntry(Texts.T("ExitGame"));

            // Hook up menu event handlers.
            newGameMenuEntry.Selected += NewGameSelected;
            resumeGameMenuEntry.Selected += ResumeGameSelected;            
            optionsMenuEntry.Selected += OptionsSelected;
            helpMenuEntry.Selected += HelpSelected;
            highScoreMenuEntry.Selected += HighScoreSelected;
            aboutMenuEntry.Selected += AboutSelected;
            // Exit uses the OnCancel helper overload, so it goes through the override that opens
            // the exit screen.
            exitMenuEntry.Selected += OnCancel;

            // Add entries to the menu.
            MenuEntries.Add(newGameMenuEntry);

            geoGineLEGame game = ScreenManager.Game;
            
            // Resume is offered only when a saved "GameState" entry exists.
            if (game.State.ContainsKey("GameState"))
            {
                MenuEntries.Add(resumeGameMenuEntry);
            }

            MenuEntries.Add(helpMenuEntry);
            MenuEntries.Add(optionsMenuEntry);
            MenuEntries.Add(highScoreMenuEntry);
            MenuEntries.Add(aboutMenuEntry);
            MenuEntries.Add(exitMenuEntry);

            // Manage Maximum Entry Width (does not yet work with different font sizes)            
            if (!HighScoreScreen.HighscoreLoaded)
            {
                // The flag keeps high scores from loading again each time the main menu is
                // rebuilt.
                HighScoreScreen.LoadHighscores();
            }
            for (int i = 0; i < MenuEntries.Count; i++)
            {
                float Width = ScreenManager.Font.MeasureString(MenuEntries[i].Text).X;
                if (maxEntryWidth < Width)
                {
                    maxEntryWidth = Width;
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            // The loading screen draws this texture after the menu is gone, and the game's content
            // manager caches it by name, so it is let go here, not disposed.
            loadingTexture = null;
        }

        #endregion

        #region Update and Draw


        /// <summary>
        /// Updates the main menu screen.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Move to the loading menu?
            if (isMovingToLoading)
            {
                // The flag is cleared first so the switch to loading runs only once.
                isMovingToLoading = false;

                foreach (GameScreen screen in ScreenManager.GetScreens())
                    screen.ExitScreen();

                // The loading texture chosen in ResumeGameSelected is passed on to the loading
                // screen.
                ScreenManager.AddScreen(new LoadingScreen(loadingTexture, -1), null);

                AudioManager.StopMusic();
            }
        }

        public override void HandleInput(InputState input)
        {
            // This reads the current gamepad state rather than a new press, and only for player
            // one. Exit is requested before normal menu input runs.
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
            {
                ScreenManager.Game.Exit();
            }

            base.HandleInput(input);
        }

        /// <summary>
        /// Draws the main menu screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
        }

        #endregion

        #region Handle Input


        /// <summary>
        /// Event handler for when the New Game Screen menu entry is selected.
        /// </summary>
        void NewGameSelected(object sender, EventArgs e)
        {           
            AudioManager.PlaySound("Menu Selection");

            foreach (GameScreen screen in ScreenManager.GetScreens())
                screen.ExitScreen();

            // Every handler exits all screens first, then adds the background before the screen
            // that sits on top of it.
            this.ScreenManager.AddScreen(new BackgroundScreen(Texts.T("DifficultyBackground")), null);
            this.ScreenManager.AddScreen(new DifficultyScreen(), null);
        }

        /// <summary>
        /// Event handler for when the loading screen menu entry is selected.
        /// </summary>
        void ResumeGameSelected(object sender, EventArgs e)
        {
            AudioManager.PlaySound("Menu Selection");

            loadingTexture = ScreenManager.Game.Content.Load<Texture2D>(Texts.T("LoadingBackground"));

            isMovingToLoading = true;
        }
        
        /// <summary>
        /// Event handler for when the HighScore menu entry is selected.
        /// </summary>
        void HighScoreSelected(object sender, EventArgs e)
        {
            AudioManager.PlaySound("Menu Selection");

            foreach (GameScreen screen in ScreenManager.GetScreens())
                screen.ExitScreen();

            ScreenManager.AddScreen(new HighScoreScreen(), null);
        }

        /// <summary>
        /// Event handler for when the Options menu entry is selected.
        /// </summary>
        void OptionsSelected(object sender, EventArgs e)
        {
            AudioManager.PlaySound("Menu Selection");

            foreach (GameScreen screen in ScreenManager.GetScreens())
                screen.ExitScreen();

            ScreenManager.AddScreen(new BackgroundScreen(Texts.T("OptionsBackground")), null);
            ScreenManager.AddScreen(new OptionsScreen(this), null);
        }


        /// <summary>
        /// Event handler for when the Help menu entry is selected.
        /// </summary>
        void HelpSelected(object sender, EventArgs e)
        {
            AudioManager.PlaySound("Menu Selection");

            foreach (GameScreen screen in ScreenManager.GetScreens())
                screen.ExitScreen();

            ScreenManager.AddScreen(new PhaseScreen(this, -1, false, false, null, Texts.T("HelpBackground"), null, true, false), null);
        }

        /// <summary>
        /// Event handler for when the About menu entry is selected.
        /// </summary>
        void AboutSelected(object sender, EventArgs e)
        {
            AudioManager.PlaySound("Menu Selection");
          
            foreach (GameScreen screen in ScreenManager.GetScreens())
                screen.ExitScreen();

            ScreenManager.AddScreen(new PhaseScreen(this, -1, false, false, null, Texts.T("AboutBackground"), null, true, false), null);
        }

        /// <summary>
        /// When the user cancels the main menu, ask if
        /// they want to exit the game.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            AudioManager.PlaySound("Menu Selection");

            foreach (GameScreen screen in ScreenManager.GetScreens()) 
                screen.ExitScreen(); 

            ScreenManager.AddScreen(new BackgroundScreen(Texts.T("ExitBackground")), null);
            ScreenManager.AddScreen(new ExitScreen(), null);
        }

        #endregion
    }
}
