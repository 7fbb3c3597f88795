/*
 * Pause menu with Resume, Options and Exit entries, shown over a paused game or countdown. Resume
 * and cancel close every background screen and this menu, then resume the screen to restore
 * according to its type. Options closes everything except the GameplayScreen and the screen to
 * restore. It hands that screen to a new OptionsScreen so the options screen can later rebuild
 * this menu. Exit saves the game state and replaces the whole stack with the main menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace sydedor.geoGineLE
{
	internal class PauseScreen : MenuScreen
	{
		float maxEntryWidth = 0;
		GameScreen screenToRestore;

		public PauseScreen(GameScreen returnToScreen)
			: base(Texts.T("PauseTitle"))
		{
			this.screenToRestore = returnToScreen;
		}

		protected override void UpdateMenuEntryLocations()
		{
			float x;
			float y = this.ScreenManager.Configuration.PauseMenuPosition.Y;

			for (int i = 0; i < MenuEntries.Count; i++)
			{
				float IWidth = this.ScreenManager.Font.MeasureString(MenuEntries[i].Text).X;
				// Each entry is centred on the configured X by its measured text width, with rows
				// spaced by MainMenuEntryStep.
				x = this.ScreenManager.Configuration.PauseMenuPosition.X - IWidth * 0.5f;

				// set the entry's position
				MenuEntries[i].Position = new Vector2(x, y);

				// move down for the next entry the size of this entry
				y += this.ScreenManager.Configuration.MainMenuEntryStep;
			}
		}

		public override void LoadContent()
		{
			base.LoadContent();

			MenuEntry resumeMenuEntry = new MenuEntry(Texts.T("ResumeGame"));
			MenuEntry optionsMenuEntry = new MenuEntry(Texts.T("Options"));
			MenuEntry exitMenuEntry = new MenuEntry(Texts.T("ExitGame"));

			resumeMenuEntry.Selected += ResumeSelected;
			optionsMenuEntry.Selected += OptionsSelected;
			exitMenuEntry.Selected += ExitSelected;
			MenuEntries.Add(resumeMenuEntry);
			MenuEntries.Add(optionsMenuEntry);
			MenuEntries.Add(exitMenuEntry);
			for (int i = 0; i < MenuEntries.Count; i++)
			{
				float w = this.ScreenManager.Font.MeasureString(MenuEntries[i].Text).X;
				if (maxEntryWidth < w)
				{
					maxEntryWidth = w;
				}
			}
		}

		protected override void OnCancel(PlayerIndex playerIndex)
		{
			// Cancel behaves as Resume; the null event args are never read.
			ResumeSelected(this, null);
		}

		void ResumeSelected(object sender, EventArgs e)
		{
			// With no screen to restore, Resume does nothing and the menu stays open.
			if (screenToRestore != null)
			{
				foreach (GameScreen gameScreen in ScreenManager.GetScreens())
				{
					if (gameScreen is BackgroundScreen)
					{
						gameScreen.ExitScreen();
					}
				}
				ExitScreen();
				// A screen that is neither a GameplayScreen nor a CountdownScreen gets no resume
				// call.
				if (screenToRestore is GameplayScreen)
				{
					(screenToRestore as GameplayScreen).ResumeGame();
				}
				else if (screenToRestore is CountdownScreen)
				{
					(screenToRestore as CountdownScreen).ResumeCountdown();
				}
			}
		}

		void OptionsSelected(object sender, EventArgs e)
		{
			AudioManager.PlaySound("Menu Selection");
			// The GameplayScreen, and the screen to restore, are kept underneath. OptionsScreen
			// receives screenToRestore so it can bring this pause menu back.
			foreach (GameScreen gameScreen in ScreenManager.GetScreens())
			{
				// This pause screen exits too; OptionsScreen pushes a new one when it closes.
				if (!(gameScreen is GameplayScreen) && gameScreen != screenToRestore)
				{
					gameScreen.ExitScreen();
				}
			}
			ScreenManager.AddScreen(new BackgroundScreen(Texts.T("OptionsBackground")), null);
			ScreenManager.AddScreen(new OptionsScreen(screenToRestore), null);
		}

		void ExitSelected(object sender, EventArgs e)
		{
			// The game state is updated before it is saved, and both happen before any screen
			// exits.
			AudioManager.StopSounds(true);
			this.ScreenManager.Game.UpdateGameState();
			this.ScreenManager.Game.SaveGameState();
			foreach (GameScreen gameScreen in ScreenManager.GetScreens())
			{
				gameScreen.ExitScreen();
			}
			ScreenManager.AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")), null);
			ScreenManager.AddScreen(new MainMenuScreen(), null);
			AudioManager.PlayMusic("menumusic");
		}
	}
}
