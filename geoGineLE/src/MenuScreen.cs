using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// Base class for screens that contain a menu of options. The user can
    /// move up and down to select an entry, or cancel to back out of the screen.
    /// </summary>
    abstract class MenuScreen : GameScreen
    {
        #region Fields

        int selectedEntry;
        Vector2 prevMouseLocation;
        private const int menuEntryPadding = 5;

        /// <summary>
        /// The title of the Menu
        /// </summary>
        protected string MenuTitle;

        /// <summary>
        /// The position of the title
        /// </summary>
        protected Vector2 TitlePosition;

        /// <summary>
        /// Texture of the selected background
        /// </summary>
        public Texture2D SelectedTexture { get; private set; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the list of menu entries, so derived classes can add
        /// or change the menu contents.
        /// </summary>
        protected IList<MenuEntry> MenuEntries
        {
            get { return menuEntries; }
        }

        List<MenuEntry> menuEntries = new List<MenuEntry>();

        // Lets recognize the mouse press within a boundary
        int PreselectedEntry = -1;
        #endregion



        #region Initialization

        

        /// <summary>
        /// Constructor.
        /// </summary>
        public MenuScreen(string menuTitle)
        {
            this.MenuTitle = menuTitle;
        }

        /// <summary>
        /// Load graphics content for the screen.
        /// </summary>
        public override void LoadContent()
        {
            TransitionOnTime = TimeSpan.FromSeconds(ScreenManager.Configuration.ScreenFadeTime);
            TransitionOffTime = TimeSpan.FromSeconds(ScreenManager.Configuration.ScreenFadeTime);
            // When the text is empty, no texture is loaded and SelectedTexture stays null.
            if (Texts.T("MenuSelectedTexture") != "")
            {
                SelectedTexture = ScreenManager.Game.Content.Load<Texture2D>(Texts.T("MenuSelectedTexture"));
            }

        }


        #endregion

        protected virtual Rectangle GetMenuEntryHitBounds(MenuEntry entry)
        {
            // The box covers the full screen width and only the middle 80% of the entry height.
            // With h = 50 it starts at Y + 5 and is 40 high, leaving gaps so neighbouring boxes do
            // not meet.
            int h = entry.GetHeight(this);
            return new Rectangle(0, // The selection box spans the screen so any click
                (int)(entry.Position.Y + h * 0.1f), // within it's position counts.
                (int)ScreenManager.ScreenSizeUnscaled.X, (int)(h * 0.8f));
        }

        #region Handle Input

        int controlPreselectedEntry = -1;

        /// <summary>
        /// Responds to user input, changing the selected entry and accepting
        /// or canceling the menu.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            // Input is dropped while the game window is not focused, since Mouse.GetState reads
            // the pointer regardless.
            if (!ScreenManager.Game.IsActive)
            {
                return;
            }

            PlayerIndex playerIndex;

            // For input tests we pass in our ControllingPlayer, which may
            // either be null (to accept input from any player) or a specific index.
            // If we pass a null controlling player, the InputState helper returns to
            // us which player actually provided the input. We pass that through to
            // OnSelectEntry and OnCancel, so they can tell which player triggered them.
            if (input.IsNewButtonPress(Buttons.Back, ControllingPlayer, out playerIndex))
            {                
                OnCancel(playerIndex);
            }            

            // selectedEntry is used as an index with no check, so the menu must hold at least one
            // entry before input is handled.
            switch (MenuEntries[selectedEntry].Type)
            {
                case MenuEntry.Types.EditLine:
                    // Keyboard control only here, as mouse and touch are not supported by original XNA code
                    if (input.IsNewKeyPress(Keys.Right, ControllingPlayer, out playerIndex))
                    {
                        // For edit lines the vector carries a command, not a position: X of +1 or
                        // -1 moves the caret, Y of -1 deletes, and any other Y is an ASCII code.
                        OnSelectEntry(selectedEntry, PlayerIndex.One, new Vector2(+1.0f, 0.0f));
                    }
                    else if (input.IsNewKeyPress(Keys.Left, ControllingPlayer, out playerIndex))
                    {
                        OnSelectEntry(selectedEntry, PlayerIndex.One, new Vector2(-1.0f, 0.0f));
                    }
                    else if (input.IsNewKeyPress(Keys.Back, ControllingPlayer, out playerIndex))
                    {
                        OnSelectEntry(selectedEntry, PlayerIndex.One, new Vector2(0.0f, -1.0f));
                    } 
                    else 
                    {
                        byte result = input.NewKeyPressAscii(ControllingPlayer, out playerIndex);
                        // Zero means no printable key was pressed this frame.
                        if (result != 0)
                        {
                            OnSelectEntry(selectedEntry, PlayerIndex.One, new Vector2(0.0f, result));
                        }
                    }
                    break;
                case MenuEntry.Types.EditControl:
                    if (controlPreselectedEntry == selectedEntry)
                    {
                        // Escape cancels the capture: it is neither bound nor taken as a cancel of
                        // the whole menu.
                        if (input.IsNewKeyPress(Keys.Escape, ControllingPlayer, out playerIndex))
                        {
                            controlPreselectedEntry = -1;
                            MenuEntries[selectedEntry].Cursor = -1;
                            return;
                        }

                        Keys keyboardKey = input.NewKeyPress(ControllingPlayer, out playerIndex);
                        if (keyboardKey != 0)
                        {
                            // The captured key travels in Y as its Keys code. The early return
                            // skips navigation, mouse and touch for this frame. Without it,
                            // controlPreselectedEntry is already -1, so the same key (for example
                            // Up) would also move the selection.
                            OnSelectEntry(selectedEntry, PlayerIndex.One, new Vector2(0, (int)keyboardKey));
                            controlPreselectedEntry = -1;
                            MenuEntries[selectedEntry].Cursor = -1;

                            return;
                        }
                    }
                    else if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                    {
                        controlPreselectedEntry = selectedEntry;
                        // This arms key capture for this entry. Until a key arrives,
                        // controlPreselectedEntry stays non-negative and the navigation block
                        // below is skipped.
                        MenuEntries[selectedEntry].Cursor = 0;
                    }
                    break;
                case MenuEntry.Types.Slider:
                    // Keyboard control only here, as mouse and touch are not supported by original XNA code
                    if (input.IsNewKeyPress(Keys.Right, ControllingPlayer, out playerIndex))
                    {
                        OnSelectEntry(selectedEntry, PlayerIndex.One,
                            new Vector2(
                                MenuEntries[selectedEntry].Position.X + welmeLor.QMath.Floor(MenuEntries[selectedEntry].Value * 16f + 1f) / 16f * MenuEntries[selectedEntry].GetWidth(this),
                                MenuEntries[selectedEntry].Position.Y));
                    }
                    else if (input.IsNewKeyPress(Keys.Left, ControllingPlayer, out playerIndex))
                    {
                        OnSelectEntry(selectedEntry, PlayerIndex.One,
                            new Vector2(
                                MenuEntries[selectedEntry].Position.X + welmeLor.QMath.Floor(MenuEntries[selectedEntry].Value * 16f - 1f) / 16f * MenuEntries[selectedEntry].GetWidth(this),
                                MenuEntries[selectedEntry].Position.Y));
                    }
                   break;

                default:
                    break;
            }

            // Keyboard navigation and mouse input are ignored while a key binding is waiting for
            // its key. Touch below is still processed.
            if (controlPreselectedEntry == -1)
            {
                // Move to the previous menu entry?
                if (input.IsMenuUp(ControllingPlayer))
                {
                    MenuEntries[selectedEntry].Cursor = -1;
                    // Up and down wrap around at both ends of the list.
                    selectedEntry--;
                    if (selectedEntry < 0)
                    {
                        selectedEntry = menuEntries.Count - 1;
                    }
                    controlPreselectedEntry = -1;
                }

                // Move to the next menu entry?
                if (input.IsMenuDown(ControllingPlayer))
                {
                    MenuEntries[selectedEntry].Cursor = -1;
                    selectedEntry++;
                    if (selectedEntry >= menuEntries.Count)
                    {
                        selectedEntry = 0;
                    }
                    controlPreselectedEntry = -1;
                }

                // EditControl is excluded because its select press is already handled above, where
                // it arms key capture.
                if (input.IsMenuSelect(ControllingPlayer, out playerIndex) && MenuEntries[selectedEntry].Type != MenuEntry.Types.EditControl)
                {
                    // Cursor set to the text length puts the caret at the end of the text. -1
                    // marks no active caret.
                    MenuEntries[selectedEntry].Cursor = MenuEntries[selectedEntry].Text.Length;
                    OnSelectEntry(selectedEntry, playerIndex, Vector2.Zero);
                }
                else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
                {
                    OnCancel(playerIndex);
                }

                // Handle mouse input
                MouseState mouse = Mouse.GetState();
                // Mouse coordinates are divided by PositionScale so they share the unscaled space
                // of entry positions and hit bounds.
                Vector2 mousePos = new Vector2(mouse.X, mouse.Y) / ScreenManager.Game.PositionScale;

                for (int i = 0; i < menuEntries.Count; ++i)
                {
                    MenuEntry entry = menuEntries[i];
                    Rectangle menuEntryBounds = GetMenuEntryHitBounds(entry);


                    // Is the mouse hoovering over that menu entry?
                    if (menuEntryBounds.Contains((int)mousePos.X, (int)mousePos.Y))
                    {
                        // Selection follows the mouse only when it has moved. A pointer resting
                        // over an entry would otherwise undo every keyboard move on each frame.
                        if (prevMouseLocation != mousePos)
                        {
                            MenuEntries[selectedEntry].Cursor = -1;
                            selectedEntry = i;
                            prevMouseLocation = mousePos;
                        }

                        if (mouse.LeftButton == ButtonState.Pressed)
                        {
                            // Sliders are updated on every frame the button is held, so dragging
                            // works. Other entries only fire on release over the same entry.
                            PreselectedEntry = i; // We found the selected entry, but we only execute the action if the mouse button got released within the Boundaries
                            if (MenuEntries[i].Type == MenuEntry.Types.Slider)
                            {
                                OnSelectEntry(i, PlayerIndex.One, mousePos);
                            }
                        }
                        else if (mouse.LeftButton == ButtonState.Released && PreselectedEntry == i)
                        {

                            switch (MenuEntries[i].Type)
                            {
                                case MenuEntry.Types.EditControl:
                                    // The clicked entry is selected and armed for key capture.
                                    MenuEntries[selectedEntry].Cursor = -1;
                                    selectedEntry = i;
                                    controlPreselectedEntry = i;
                                    MenuEntries[i].Cursor = MenuEntries[i].Text.Length;
                                    break;
                                case MenuEntry.Types.EditLine:
                                    MenuEntries[i].Cursor = MenuEntries[i].Text.Length;
                                    break;
                                default:
                                    OnSelectEntry(i, PlayerIndex.One, mousePos);
                                    break;
                            }
                            PreselectedEntry = -1;
                        }
                        else
                        {
                            // A release over a different entry from the one pressed clears the
                            // press, so nothing fires.
                            PreselectedEntry = -1;
                        }
                    }
                }
            }

            // Handle touch input
            foreach (TouchLocation touch in input.TouchState)
            {
                // Touch positions are scaled the same way as the mouse before hit testing.
                Vector2 touchLocation = touch.Position / ScreenManager.Game.PositionScale;

                for (int i = 0; i < menuEntries.Count; ++i)
                {
                    MenuEntry entry = menuEntries[i];
                    Rectangle menuEntryBounds = GetMenuEntryHitBounds(entry);

                    // Is the touch within that menu entry?
                    if (menuEntryBounds.Contains((int)touchLocation.X, (int)touchLocation.Y))
                    {
                        if (touch.State == TouchLocationState.Pressed || touch.State == TouchLocationState.Moved)
                        {
                            PreselectedEntry = i; // We found the selected entry, but we only execute the action if the mouse button got released within the Boundaries

                            if (MenuEntries[i].Type == MenuEntry.Types.Slider)
                            {
                                OnSelectEntry(i, PlayerIndex.One, touchLocation);
                            }
                        }
                        else if (touch.State == TouchLocationState.Released && PreselectedEntry == i)
                        {
                            // Touch skips EditControl entries, because binding needs a key press
                            // after selection.
                            if (MenuEntries[i].Type != MenuEntry.Types.EditControl) // Touch can not set a control
                            {
                                OnSelectEntry(i, PlayerIndex.One, touchLocation);
                            }
                            PreselectedEntry = -1;
                        }
                    }
                } 
            }
        }

        #endregion


        /// <summary>
        /// Queries the user's selection can be overridden in derived classes to modify the response.
        /// </summary>
        protected virtual void OnSelectEntry(int entryIndex, PlayerIndex playerIndex, Vector2 cursorPos)
        {
            // selectedEntry is updated before the entry reacts, so mouse and touch picks also move
            // the keyboard selection.
            selectedEntry = entryIndex;
            menuEntries[entryIndex].OnSelectEntry(this, playerIndex, cursorPos);
        }


        /// <summary>
        /// can be overridden in derived classes to modify the response.
        /// </summary>
        protected virtual void OnCancel(PlayerIndex playerIndex)
        {
            this.ExitScreen();
        }


        /// <summary>
        /// Helper overload makes it easy to use OnCancel as a MenuEntry event handler.
        /// </summary>
        protected void OnCancel(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }

        #region Updates Menu Entries

        /// <summary>
        /// Allows the screen the chance to position the menu entries. By default
        /// all menu entries are lined up in a vertical list, centered on the screen.
        /// </summary>
        protected virtual void UpdateMenuEntryLocations()
        {
            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // start at Y = 175; each X value is generated per entry
            Vector2 position = new Vector2(0f, 175);
            for (int i = 0; i < menuEntries.Count; i++)
            {
                MenuEntry menuEntry = menuEntries[i];

                // each entry is to be centered horizontally
                position.X = ScreenManager.GraphicsDevice.Viewport.Width / 2 - menuEntry.GetWidth(this) / 2;

                // TransitionPosition is squared, so at 0.5 the offset is 0.25. Entries then sit 64
                // pixels left while transitioning on, or 128 right while transitioning off.
                if (ScreenState == ScreenState.TransitionOn)
                    position.X -= transitionOffset * 256;
                else
                    position.X += transitionOffset * 512;

                // set the entry's position
                menuEntry.Position = position;

                // move down for the next entry the size of this entry plus some spacing
                position.Y += menuEntry.GetHeight(this) + 10;
            }
        }


        /// <summary>
        /// Updates the menu.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Update each nested MenuEntry object.
            for (int i = 0; i < menuEntries.Count; i++)
            {
                // Nothing is highlighted while the screen is not active.
                bool isSelected = IsActive && (i == selectedEntry);

                menuEntries[i].Update(this, isSelected, gameTime);
            }
        }


        #endregion

        #region Draw


        /// <summary>
        /// Draws the menu.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // make sure our entries are in the right place before we draw them
            UpdateMenuEntryLocations();

            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            SpriteFont font = ScreenManager.Font;

            // Draw each menu entry in turn.
            for (int i = 0; i < menuEntries.Count; i++)
            {
                MenuEntry menuEntry = menuEntries[i];

                bool isSelected = IsActive && (i == selectedEntry);

                menuEntry.Draw(this, isSelected, gameTime);
            }

            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).

            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);
            
            
            // Draw the menu title off the top of the screen
            Vector2 position = TitlePosition;

            // The origin is half the text size, in the text's own units, so the title is centred
            // on TitlePosition.
            Vector2 titleOrigin = font.MeasureString(MenuTitle) * .5f;
            Color titleColor = ScreenManager.Configuration.MenuUnselectedColor * TransitionAlpha;
            const float titleScale = 1.25f;

            // The title slides up by as much as 100 units during transitions.
            position.Y -= transitionOffset * 100;

            // The shadow gets layer depth .03 against .02 for the title, so under depth sorting it
            // is drawn behind.
            spriteBatch.DrawString(font, MenuTitle, (position + ScreenManager.Configuration.TextShadowVector) * ScreenManager.Game.PositionScale,
                                   ScreenManager.Configuration.MenuShadowColor, 0,
                                   titleOrigin, titleScale * ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);

            spriteBatch.DrawString(font, MenuTitle, position * ScreenManager.Game.PositionScale, titleColor, 0,
                                   titleOrigin, titleScale * ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);
        }


        #endregion
    }
}
