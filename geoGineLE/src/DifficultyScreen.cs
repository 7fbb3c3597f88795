/*
 * A menu screen offering three difficulty levels and a back entry. Choosing a level records it as
 * 0, 1 or 2, exits all screens, resets game state and pushes a loading screen with that difficulty
 * and the preloaded loading background, then stops music. Back only sets a flag, which the next
 * Update turns into a return to the main menu with its background.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace sydedor.geoGineLE
{
	class DifficultyScreen : MenuScreen
	{
		int difficulty;
		
		bool isExiting;
        bool isMovingToLoading;
		
		float maxEntryWidth;

        Texture2D loadingTexture;

		#region Initialization

		public DifficultyScreen() : base(Texts.T("DifficultyTitle"))
		{
		}

		protected override void UpdateMenuEntryLocations()
		{
            // Entries are centred horizontally on the configured menu position and stacked by the
            // configured step: with X 400 and an entry 120 wide, the entry starts at x 340.
            TitlePosition = ScreenManager.Configuration.DifficultyMenuTitlePosition;

            float x;
            float y = ScreenManager.Configuration.DifficultyMenuPosition.Y;

            for (int i = 0; i < MenuEntries.Count; i++)
            {
                var entry = ScreenManager.Font.MeasureString(MenuEntries[i].Text);
                x = ScreenManager.Configuration.DifficultyMenuPosition.X - entry.X * 0.5f;
                MenuEntries[i].Position = new Vector2(x, y);
                y += ScreenManager.Configuration.DifficultyMenuEntryStep;
            }
		}

		public override void LoadContent()
		{
			base.LoadContent();

			// Create our menu entries.
			var easyMenuEntry = new MenuEntry(Texts.T("Easy"));
            var mediumMenuEntry = new MenuEntry(Texts.T("Medium"));
			var hardMenuEntry = new MenuEntry(Texts.T("Hard"));
			var backMenuEntry = new MenuEntry(Texts.T("Back"));

			// Hook up menu event handlers.
			easyMenuEntry.Selected += EasySelected;
            mediumMenuEntry.Selected += MediumSelected;
			hardMenuEntry.Selected += HardSelected;
            backMenuEntry.Selected += OnCancel;

			// Add entries to the menu.
			MenuEntries.Add(easyMenuEntry);
            MenuEntries.Add(mediumMenuEntry);
			MenuEntries.Add(hardMenuEntry);
			MenuEntries.Add(backMenuEntry);

            // Loaded here so it is ready to hand to the loading screen as soon as a level is
            // picked.
            loadingTexture = ScreenManager.Game.Content.Load<Texture2D>(Texts.T("LoadingBackground"));

            // maxEntryWidth ends up holding the width of the widest entry text.
            for (int i = 0; i < MenuEntries.Count; i++)
            {
				float sx = ScreenManager.Font.MeasureString(MenuEntries[i].Text).X;
				if(maxEntryWidth < sx)
					maxEntryWidth = sx;
            }
		}

        public override void Dispose()
        {
            base.Dispose();

            // The loading screen draws this texture after this screen is gone, and the game's
            // content manager caches it by name, so it is let go here, not disposed.
            loadingTexture = null;
        }

		#endregion

		#region Update and Draw

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Screen changes happen in Update rather than in the cancel handler; every current
            // screen, this one included, exits before the main menu stack is rebuilt, and the flag
            // is cleared so this runs once.
            if (isExiting)
            {
                isExiting = false;
                foreach (var s in ScreenManager.GetScreens())
                    s.ExitScreen();

                ScreenManager.AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")), null);
                ScreenManager.AddScreen(new MainMenuScreen(), null);
            }
            else if (isMovingToLoading)
            {
                // Same teardown as StartGame, but without resetting game state.
                foreach (var s in ScreenManager.GetScreens())
                    s.ExitScreen();

                ScreenManager.AddScreen(new LoadingScreen(loadingTexture, difficulty), null);

                AudioManager.StopMusic();
            }
        }

		#endregion

		#region Handle Input

		public override void HandleInput(InputState input)
		{
			base.HandleInput(input);
		}

		void EasySelected(object sender, EventArgs e)
		{
            AudioManager.PlaySound("Menu Selection");

            // This value is passed to LoadingScreen as the chosen difficulty.
            difficulty = 0;
            StartGame();
        }

        void MediumSelected(object sender, EventArgs e)
        {
            AudioManager.PlaySound("Menu Selection");

            difficulty = 1;
            StartGame();
        }

		void HardSelected(object sender, EventArgs e)
		{
            AudioManager.PlaySound("Menu Selection");

            difficulty = 2;
            StartGame();
		}

		void StartGame()
		{
            // Existing screens are told to exit before game state is cleared, and the loading
            // screen is added after that teardown, so it is not among the screens being exited.
            foreach (var s in ScreenManager.GetScreens())
                s.ExitScreen();

            ScreenManager.Game.CleanGameState();

            ScreenManager.AddScreen(new LoadingScreen(loadingTexture, difficulty), null);

            AudioManager.StopMusic();

		}

		/// <summary>
		/// Reached from the Back entry's Selected event; it only sets a flag for Update.
		/// </summary>
		protected override void OnCancel(PlayerIndex playerIndex)
		{
            isExiting = true;
		}

		#endregion

		#region Draw

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
        }
		#endregion
	}
}
