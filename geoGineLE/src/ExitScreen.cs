/*
 * A Yes/No confirmation for quitting, laid out with the difficulty menu's configured positions. No
 * returns to the main menu on the next Update. Yes stops music and sets a flag; each later Update
 * asks the high score screen to save until it reports the high score saved, then saves game state
 * and exits the game.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace sydedor.geoGineLE
{
	class ExitScreen : MenuScreen
	{
		bool isExiting;
		bool isExitingGame;
		
		float maxEntryWidth;

		#region Initialization

		public ExitScreen() : base(Texts.T("ExitTitle"))
		{
		}

        protected override void UpdateMenuEntryLocations()
        {
            // Reuses the difficulty menu's title position, origin and entry step; entries are
            // centred on the origin's X.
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
			var yesMenuEntry = new MenuEntry(Texts.T("Yes"));
			var noMenuEntry = new MenuEntry(Texts.T("No"));

			// Hook up menu event handlers.
			yesMenuEntry.Selected += YesSelected;
            noMenuEntry.Selected += OnCancel;

			// Add entries to the menu.
			MenuEntries.Add(yesMenuEntry);
			MenuEntries.Add(noMenuEntry);

			for (int i = 0; i < MenuEntries.Count; i++)
            {
				float sx = ScreenManager.Font.MeasureString(MenuEntries[i].Text).X;
				if(maxEntryWidth < sx)
					maxEntryWidth = sx;
            }
		}

		#endregion

		#region Update and Draw

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (isExiting)
            {
                isExiting = false;
                // Every screen, this one included, exits before the main menu and its background
                // are added again.
                foreach (var s in ScreenManager.GetScreens())
                    s.ExitScreen();

                ScreenManager.AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")), null);
                ScreenManager.AddScreen(new MainMenuScreen(), null);
            }
            else if (isExitingGame)
            {
				// Saving may span several frames; the flag stays set, so this check repeats each
				// Update until HighscoreSaved becomes true.
				if(HighScoreScreen.HighscoreSaved == false)
	            {
					HighScoreScreen.SaveHighscore();
				}
				else
				{
					// Cleared before exiting so the game state is saved and Exit is called once.
					isExitingGame = false;
					ScreenManager.Game.SaveGameState();
					ScreenManager.Game.Exit();
				}
            }
        }

		#endregion

		#region Handle Input

		public override void HandleInput(InputState input)
		{
			base.HandleInput(input);
		}

		void YesSelected(object sender, EventArgs e)
		{
            AudioManager.PlaySound("Menu Selection");

			AudioManager.StopMusic();
            
            isExitingGame = true;
		}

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
