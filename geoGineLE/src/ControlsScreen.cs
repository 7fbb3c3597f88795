/*
 * Lets the player rebind the left, right, up, down and first fire keys from a menu, with a Back
 * entry at the end. Each key entry reports the chosen key through SelectedKey, and its handler
 * plays the selection sound and writes the key into the game's settings at once. Back or cancel
 * saves the options and sets isExiting. The next Update then closes this screen and the one
 * beneath it. Entries are centred horizontally on configured positions.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE {
    class ControlsScreen : MenuScreen {
        /// <summary>
        /// Set by OnCancel and cleared by the next Update, which then closes the screens; the exit
        /// runs after base.Update for that frame.
        /// </summary>
        private bool isExiting = false;
        float maxEntryWidth;

        GameScreen screenToRestore;

        public ControlsScreen(GameScreen screenToRestore)
            : base(Texts.T("ControlsTitle")) {
                this.screenToRestore = screenToRestore;
        }

        /// <summary>
        /// Centres each entry on the configured X and stacks the entries down from the configured Y
        /// by ControlsMenuEntryStep. For example, centre X 400 and an entry 120 wide give X 340;
        /// with a step of 40 the entries sit at Y, Y+40, Y+80 and so on.
        /// </summary>
        protected override void UpdateMenuEntryLocations() {
            this.TitlePosition = this.ScreenManager.Configuration.ControlsMenuTitlePosition;

            Vector2 position = this.ScreenManager.Configuration.ControlsMenuPosition;

            position.Y = this.ScreenManager.Configuration.ControlsMenuPosition.Y;

            for (int i = 0; i < MenuEntries.Count; i++) {
                float width = MenuEntries[i].GetWidth(this);
                position.X = this.ScreenManager.Configuration.ControlsMenuPosition.X - width * 0.5f;
                MenuEntries[i].Position = position;

                position.Y += this.ScreenManager.Configuration.ControlsMenuEntryStep;
            }
        }

        public override void LoadContent() {
            base.LoadContent();

            // Each key entry is given the game's current key for its control, and its SelectedKey
            // event goes to the matching handler below.
            MenuEntry controlLeft = new MenuEntry(Texts.T("ControlLeft"), this.ScreenManager.Game.ControlKeyLeft);
            controlLeft.SelectedKey += LeftSelected;
            MenuEntries.Add(controlLeft);

            MenuEntry controlRight = new MenuEntry(Texts.T("ControlRight"), this.ScreenManager.Game.ControlKeyRight);
            controlRight.SelectedKey += RightSelected;
            MenuEntries.Add(controlRight);

            MenuEntry controlUp = new MenuEntry(Texts.T("ControlUp"), this.ScreenManager.Game.ControlKeyUp);
            controlUp.SelectedKey += UpSelected;
            MenuEntries.Add(controlUp);

            MenuEntry controlDown = new MenuEntry(Texts.T("ControlDown"), this.ScreenManager.Game.ControlKeyDown);
            controlDown.SelectedKey += DownSelected;
            MenuEntries.Add(controlDown);

            MenuEntry controlFire1 = new MenuEntry(Texts.T("ControlFire1"), this.ScreenManager.Game.ControlKeyFire[0]);
            controlFire1.SelectedKey += Fire1Selected;
            MenuEntries.Add(controlFire1);

            // Back listens on Selected, not SelectedKey, and runs the same OnCancel as cancelling
            // the menu.
            MenuEntry backEntry = new MenuEntry(Texts.T("Back"));
            backEntry.Selected += OnCancel;
            MenuEntries.Add(backEntry);

            // Records the widest entry text as measured by the screen manager's font.
            for (int i = 0; i < MenuEntries.Count; ++i) {
                float width = this.ScreenManager.Font.MeasureString(MenuEntries[i].Text).X;
                if (this.maxEntryWidth < width)
                    this.maxEntryWidth = width;
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen) {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
            if (isExiting) {
                isExiting = false;
                // Exits the second-to-last screen returned by GetScreens and then this one; with
                // fewer than two screens the index would throw.
                GameScreen[] screens = ScreenManager.GetScreens();
                screens[screens.Length - 2].ExitScreen();
                ExitScreen();
            }
        }

        

        public override void HandleInput(InputState input) {
            base.HandleInput(input);
        }

        public override void Draw(GameTime gameTime) {
            base.Draw(gameTime);
        }

        private void LeftSelected(object sender, KeyEventArgs e) {
            AudioManager.PlaySound("Menu Selection");

            this.ScreenManager.Game.ControlKeyLeft = e.Value;
        }

        private void RightSelected(object sender, KeyEventArgs e) {
            AudioManager.PlaySound("Menu Selection");

            this.ScreenManager.Game.ControlKeyRight = e.Value;
        }

        private void UpSelected(object sender, KeyEventArgs e) {
            AudioManager.PlaySound("Menu Selection");

            this.ScreenManager.Game.ControlKeyUp = e.Value;
        }

        private void DownSelected(object sender, KeyEventArgs e) {
            AudioManager.PlaySound("Menu Selection");

            this.ScreenManager.Game.ControlKeyDown = e.Value;
        }

        private void Fire1Selected(object sender, KeyEventArgs e) {
            AudioManager.PlaySound("Menu Selection");

            // Only the first fire binding is offered here.
            this.ScreenManager.Game.ControlKeyFire[0] = e.Value;
        }

        /// <summary>
        /// The handlers have already stored the keys, so saving here persists every change made on
        /// this screen; the close itself waits for Update.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex) {
            AudioManager.PlaySound("Menu Selection");

            isExiting = true;

            this.ScreenManager.Game.SaveOptions();
        }
    }

    /// <summary>
    /// Event payload carrying a PlayerIndex, fixed at construction and exposed read-only.
    /// </summary>
    class PlayerIndexEventArgs : EventArgs {
        private PlayerIndex playerIndex;

        public PlayerIndexEventArgs(PlayerIndex playerIndex) {
            this.playerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex {
            get {
                return playerIndex;
            }
        }
    }
}
