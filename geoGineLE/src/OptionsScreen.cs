/*
 * Shows the options menu and writes each change straight into the game. The name line sets the
 * player's name, the two sliders set music and sound volume on AudioManager, and Controls pushes a
 * controls screen above this one. Back or cancel saves the options and only sets a flag; the next
 * Update then rebuilds the screen stack. When the menu was opened from the main menu, every screen
 * exits and the main menu returns. Otherwise the GameplayScreen and the screen to restore stay,
 * and a new pause menu is pushed over them.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
	internal class OptionsScreen : MenuScreen
	{
		MenuEntry playerNameMenuEntry;
		bool isExiting = false;
		float maxEntryWidth = 0;
		GameScreen screenToRestore;

		public OptionsScreen(GameScreen screenToRestore)
			: base(Texts.T("OptionsTitle"))
		{
			this.screenToRestore = screenToRestore;
		}



		protected override void UpdateMenuEntryLocations()
		{

			// The title position is set again each time the entries are laid out.
			this.TitlePosition = this.ScreenManager.Configuration.OptionsMenuTitlePosition;

			float x;
			float y = this.ScreenManager.Configuration.OptionsMenuPosition.Y;

			for (int i = 0; i < MenuEntries.Count; i++)
			{
				float IWidth = MenuEntries[i].GetWidth(this);
				// Each entry is centred on the configured X, so a 200-wide entry with X at 640
				// starts at 540. Rows are spaced by the fixed OptionsMenuEntryStep, not by the
				// entry's height.
				x = this.ScreenManager.Configuration.OptionsMenuPosition.X - IWidth * 0.5f;

				// set the entry's position
				MenuEntries[i].Position = new Vector2(x, y);

				// move down for the next entry the size of this entry
				y += this.ScreenManager.Configuration.OptionsMenuEntryStep;
			}
		}

		public override void LoadContent()
		{
			base.LoadContent();

			// Both volume sliders share these textures, loaded by names looked up through Texts.T.
			Texture2D barTexture = this.ScreenManager.Game.Content.Load<Texture2D>(Texts.T("OptionsSliderBar"));
			Texture2D buttonTexture = this.ScreenManager.Game.Content.Load<Texture2D>(Texts.T("OptionsSliderButton"));

			// Create our menu entries.
			playerNameMenuEntry = new MenuEntry(MenuEntry.Types.EditLine, Texts.T("PlayerName") + this.ScreenManager.Game.PlayerName);
			// The sliders start at the current AudioManager volumes.
			MenuEntry MusicVolumeEntry = new MenuEntry(MenuEntry.Types.Slider, Texts.T("MusicVolume"), barTexture, buttonTexture, AudioManager.MusicVolume);
			MenuEntry SoundVolumeEntry = new MenuEntry(MenuEntry.Types.Slider, Texts.T("SoundVolume"), barTexture, buttonTexture, AudioManager.SoundsVolume);
			MenuEntry controlsMenuEntry = new MenuEntry(MenuEntry.Types.Text, Texts.T("Controls"));
			MenuEntry backMenuEntry = new MenuEntry(Texts.T("Back"));

			playerNameMenuEntry.SelectedString += PlayerNameSelected;
			MusicVolumeEntry.SelectedSlider += MusicSelected;
			SoundVolumeEntry.SelectedSlider += SoundSelected;
			controlsMenuEntry.Selected += ControlsSelected;
			// Back runs the same path as cancel.
			backMenuEntry.Selected += OnCancel;

			// The order of adding sets the on-screen order from top to bottom.
			MenuEntries.Add(playerNameMenuEntry);
			MenuEntries.Add(MusicVolumeEntry);
			MenuEntries.Add(SoundVolumeEntry);
			MenuEntries.Add(controlsMenuEntry);
			MenuEntries.Add(backMenuEntry);
			for (int i = 0; i < MenuEntries.Count; i++)
			{
				float w = this.ScreenManager.Font.MeasureString(MenuEntries[i].Text).X;
				if (maxEntryWidth < w)
				{
					maxEntryWidth = w;
				}
			}
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
			if (isExiting)
			{
				// Cleared first so the stack is rebuilt only once per cancel.
				isExiting = false;
				// This path exits every screen, this one included, and pushes a new background and
				// main menu rather than reusing screenToRestore.
				if (screenToRestore is MainMenuScreen)
				{
					foreach (GameScreen screen in ScreenManager.GetScreens())
					{
						screen.ExitScreen();
					}
					ScreenManager.AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")), null);
					ScreenManager.AddScreen(new MainMenuScreen(), null);
				}
				else
				{
					// Otherwise the GameplayScreen, and the screen to restore, are kept underneath,
					// and a new pause menu with its background is pushed back on top.
					foreach (GameScreen screen in ScreenManager.GetScreens())
					{
						if (!(screen is GameplayScreen) && screen != screenToRestore)
						{
							screen.ExitScreen();
						}
					}
					ScreenManager.AddScreen(new BackgroundScreen(Texts.T("PauseBackground")), null);
					ScreenManager.AddScreen(new PauseScreen(screenToRestore), null);
				}
			}
		}

		public override void HandleInput(InputState input)
		{
			base.HandleInput(input);
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);
		}

		void PlayerNameSelected(object sender, StringEventArgs e)
		{
			AudioManager.PlaySound("Menu Selection");
			// The edited string takes effect at once, and the volume handlers below work the same
			// way; SaveOptions runs only when the menu is left.
			this.ScreenManager.Game.PlayerName = e.Value;
		}

		void MusicSelected(object sender, FloatEventArgs e)
		{
			AudioManager.PlaySound("Menu Selection");
			AudioManager.MusicVolume = e.Value;
		}

		void SoundSelected(object sender, FloatEventArgs e)
		{
			AudioManager.PlaySound("Menu Selection");
			AudioManager.SoundsVolume = e.Value;
		}

		void ControlsSelected(object sender, EventArgs e)
		{
			AudioManager.PlaySound("Menu Selection");
			// The options screen stays beneath, and the controls screen is given this screen.
			ScreenManager.AddScreen(new BackgroundScreen(Texts.T("ControlsBackground")), null);
			ScreenManager.AddScreen(new ControlsScreen(this), null);
		}

		protected override void OnCancel(PlayerIndex playerIndex)
		{
			AudioManager.PlaySound("Menu Selection");
			isExiting = true;
			// Saving happens here, while the screen change waits for the next Update.
			this.ScreenManager.Game.SaveOptions();
		}
	}
}
