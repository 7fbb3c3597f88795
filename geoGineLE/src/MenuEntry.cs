using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using welmeLor;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// Helper class represents a single entry in a MenuScreen. By default this
    /// class simply draws the entry text string, but it can be customized to display
    /// menu entries in different ways. This also provides an event that will be raised
    /// when the menu entry is selected.
    /// </summary>
    internal class MenuEntry
    {
        public enum Types
        {
            EditLine,
            EditControl,
            Text,
            Slider,
            Label
        };
        #region Fields

        /// <summary>
        /// The text rendered for this entry.
        /// </summary>
        string text;

        /// <summary>
        /// The content type rendered for this entry
        /// </summary>
        public Types Type { get; private set; }
        /// <summary>
        /// Tracks a fading selection effect on the entry.
        /// </summary>
        /// <remarks>
        /// The entries transition out of the selection effect when they are deselected.
        /// </remarks>
        float selectionFade;

        /// <summary>
        /// The position at which the entry is drawn. This is set by the MenuScreen
        /// each frame in Update.
        /// </summary>
        Vector2 position;

        /// <summary>
        /// Slider bar texture and slider knob texture.
        /// </summary>
        Texture2D barTexture;
        Texture2D buttonTexture;

        /// <summary>
        /// The position at which this entries text cursor should be drawn This is set by the MenuScreen
        /// each frame in Update.
        /// </summary>
        public int Cursor { get; set; }

        /// <summary>
        /// Gets or sets the text of this menu entry.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }
        /// <summary>
        /// Gets or sets the position at which to draw this menu entry.
        /// </summary>
        public Vector2 Position
        {
            get { return position; }
            set { position = value; }
        }
        /// <summary>
        /// The method to invoke when the screen registers a selection event 
        /// for this entry will be controlled by the type of the control.
        /// Event raised when the menu entry is selected.
        /// </summary>
        public event EventHandler<StringEventArgs> SelectedString;
        /// <summary>
        /// Each event belongs to one type: SelectedString to EditLine, Selected to Text,
        /// SelectedKey to EditControl and SelectedSlider to Slider.
        /// </summary>
        public event EventHandler<PlayerIndexEventArgs> Selected;
        public event EventHandler<KeyEventArgs> SelectedKey;
        public event EventHandler<FloatEventArgs> SelectedSlider;

        /// <summary>
        /// Slider in sliding range 0.0 to 1.0, Edit key capture or edit line current position, used to preserv text in  SelectedString
        /// </summary>
        public float Value { get; protected set; }

        /// <summary>
        /// Method for raising the Selected event. Overridden to handle the Text Input touch lines, touch Buttons and trigger the GameButtons and sliders. 
        /// </summary>
        virtual protected internal void OnSelectEntry(MenuScreen screen, PlayerIndex playerIndex, Vector2 cursorPos)
        {
            // There is no case for Label, so selecting a label does nothing and raises no event.
            switch (Type)
            {
                case Types.EditLine:
                    // Every constructor sets Cursor to -1, meaning not editing. Input is ignored
                    // until Cursor is set to 0 or more.
                    if (Cursor >= 0)
                    {
                        // textStart marks where the editable text begins, after a label prefix.
                        // For example, "Name: Bob" has ": " at index 4, so textStart is 6 and the
                        // value reported is "Bob".
                        int textStart = text.IndexOf(": ");// test if colon followed by space is in text
                        if (textStart < 0)
                        { // reset cursor to next char after colon
                            // If there is no ": ", editing starts just after the first ':'. If
                            // there is no colon at all, IndexOf gives -1, so textStart is 0 and
                            // the whole text is editable.
                            textStart = text.IndexOf(':') + 1;
                        }
                        else
                        {
                            textStart += 2; // reset cursor to next char after colon and space
                        }
                        // cursorPos means different things here. A positive Y is a character code
                        // to insert at the cursor. A negative Y is a backspace. A zero Y moves the
                        // cursor by X.
                        if (cursorPos.Y > 0)
                        {
                            text = text.Insert(Cursor, ((char)((int)cursorPos.Y)).ToString());
                            Cursor += 1;
                        }
                        else if (cursorPos.Y < 0)
                        {
                            // Backspace never deletes into the label prefix. At textStart it does
                            // nothing.
                            if (Cursor > textStart)
                            {
                                Cursor -= 1;
                                text = text.Remove(Cursor, 1);
                            }
                        }
                        else
                        {
                            int textLength = text.Length;
                            // A move that would put the cursor before textStart or past the end is
                            // dropped whole, not clamped. This keeps Cursor within
                            // textStart..text.Length.
                            if (Cursor + (int)cursorPos.X >= textStart && Cursor + (int)cursorPos.X <= textLength)
                            {
                                Cursor += (int)cursorPos.X;
                            }
                        }
                        // Raised after every insert, delete or cursor move, including ones that
                        // changed nothing, and carries only the text after the prefix.
                        if (SelectedString != null)
                        {
                            SelectedString(this, new StringEventArgs(Text.Substring(textStart)));
                        }
                    }
                    break;
                case Types.EditControl:
                    // Y carries a key code here. It is stored in Value as a float, and Draw and
                    // GetWidth cast it back to Keys.
                    Value = cursorPos.Y;
                    if (SelectedKey != null)
                    {
                        SelectedKey(this, new KeyEventArgs((Keys)((int)cursorPos.Y)));
                    }
                    break;
                case Types.Text:
                    if (Selected != null)
                    {
                        Selected(this, new PlayerIndexEventArgs(playerIndex));
                    }
                    break;
                case Types.Slider:
                    // Turns pointer X into a 0..1 fraction of the bar's width in layout units. For
                    // example, a 200 px bar at VisualCenterScale 2 spans 100 units, so a pointer
                    // 25 units right of Position gives 0.25. Points off either end leave Value
                    // unchanged and raise nothing. This needs barTexture, which only the
                    // five-argument constructor sets.
                    float sliderCursor = (cursorPos.X - Position.X) / (barTexture.Width / screen.ScreenManager.Game.VisualCenterScale);
                    if (sliderCursor >= 0 && sliderCursor <= 1)
                    {
                        Value = sliderCursor;
                        if (SelectedSlider != null)
                        {
                            SelectedSlider(this, new FloatEventArgs(Value));
                        }
                    }
                    break;
            }
        }


        #endregion

        #region Initialization

        /// <summary>
        /// Constructs a new menu entry with the specified text.
        /// </summary>
        public MenuEntry(string text)
        {
            Type = Types.Text;
            Text = text;
            Cursor = -1;
        }
        public MenuEntry(Types type, string text)
        {
            Type = type;
            Text = text;
            Cursor = -1;
        }
        public MenuEntry(string text, Keys value)
        {
            Type = Types.EditControl;
            Text = text;
            // The key code is kept in Value as a float, and Draw and GetWidth cast it back to
            // Keys.
            Value = (int)value;
            Cursor = -1;
        }
        public MenuEntry(Types type, string text, Texture2D barTexture, Texture2D buttonTexture, float value)
        {
            Type = type;
            Text = text;
            this.barTexture = barTexture;
            this.buttonTexture = buttonTexture;
            Value = value;
            Cursor = -1;
        }

        #endregion

        #region Update and Draw


        /// <summary>
        /// Updates the menu entry.
        /// </summary>
        public virtual void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            // When the menu selection changes, entries gradually fade between
            // their selected and deselected appearance, rather than instantly
            // popping to the new state.
            float fadeSpeed = (float)gameTime.ElapsedGameTime.TotalSeconds * 4;

            // fadeSpeed is elapsed seconds times 4, so a full fade in or out takes a quarter
            // second at any frame rate. The result is clamped to 0..1.
            if (isSelected)
                selectionFade = Math.Min(selectionFade + fadeSpeed, 1f);
            else
                selectionFade = Math.Max(selectionFade - fadeSpeed, 0f);
        }


        /// <summary>
        /// Draws the menu entry. This can be overridden to customize the appearance.
        /// </summary>
        public virtual void Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
        {// Pulsate the size of the selected menu entry.
            ScreenManager manager = screen.ScreenManager;
            Color textcolor = isSelected ? manager.Configuration.MenuSelectedColor : manager.Configuration.MenuUnselectedColor;
            double time = gameTime.TotalGameTime.TotalSeconds;
            // Sin(time * 6) + 1 ranges from 0 to 2, so at full selectionFade the scale peaks at 1
            // + 2 * 0.05 = 1.1. With any other effect setting, the scale stays 1.
            float pulsate = manager.Configuration.MenuSelectedEffect == GameConfiguration.MenuEffects.Waving ? (float)Math.Sin(time * 6) + 1 : 0;
            float scale = 1 + pulsate * 0.05f * selectionFade;
            // Modify the alpha to fade text out during transitions.
            textcolor = new Color(textcolor.R, textcolor.G, textcolor.B) * screen.TransitionAlpha;

            // Draw text, centered on the middle of each line.
            SpriteBatch spriteBatch = manager.SpriteBatch;
            SpriteFont font = manager.Font;
            if (screen.SelectedTexture != null)
            {
                if (isSelected)
                {
                    // Centers the highlight texture horizontally on the entry. For example, an
                    // entry 300 wide and a 400 px texture at VisualCenterScale 2 give an offset of
                    // (300 - 200) / 2 = 50.
                    Vector2 highLightOrigin = new Vector2(
                      position.X + (GetWidth(screen) - (float)(screen.SelectedTexture.Width / screen.ScreenManager.Game.VisualCenterScale)) * 0.5f,
                      position.Y);
                    spriteBatch.Draw(screen.SelectedTexture, highLightOrigin * screen.ScreenManager.Game.PositionScale, null, Color.White, 0, Vector2.Zero, scale * screen.ScreenManager.Game.SpriteScale, SpriteEffects.None, 0.03f);
                }
            }
            switch (Type)
            {
                case Types.EditControl:
                    // A bar is shown between the label and the key name while the field is
                    // capturing a key (Cursor >= 0).
                    string editLine = text + (Cursor >= 0 ? "|" : "") + Input.FindKey((Keys)Value).Name;
                    // The shadow copy is offset by TextShadowVector and drawn at layer depth 0.03,
                    // and the text at 0.02. Every text type below uses the same pairing.
                    spriteBatch.DrawString(font, editLine, (position + screen.ScreenManager.Configuration.TextShadowVector) * screen.ScreenManager.Game.PositionScale, manager.Configuration.MenuShadowColor, 0, Vector2.Zero, scale * screen.ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);
                    spriteBatch.DrawString(font, editLine, position * screen.ScreenManager.Game.PositionScale, textcolor, 0, Vector2.Zero, scale * screen.ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);
                    break;
                case Types.EditLine:
                    string pline;
                    if (Cursor >= 0)
                    {
                        // Cursor must lie within 0..text.Length here, or Insert throws.
                        pline = text.Insert(Cursor, "|");
                    }
                    else
                    {
                        pline = text;
                    }
                    spriteBatch.DrawString(font, pline, (position + screen.ScreenManager.Configuration.TextShadowVector) * screen.ScreenManager.Game.PositionScale, manager.Configuration.MenuShadowColor, 0, Vector2.Zero, scale * screen.ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);
                    spriteBatch.DrawString(font, pline, position * screen.ScreenManager.Game.PositionScale, textcolor, 0, Vector2.Zero, scale * screen.ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);
                    break;
                case Types.Text:
                case Types.Label:
                    spriteBatch.DrawString(font, text, (position + screen.ScreenManager.Configuration.TextShadowVector) * screen.ScreenManager.Game.PositionScale, manager.Configuration.MenuShadowColor, 0, Vector2.Zero, scale * screen.ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);
                    spriteBatch.DrawString(font, text, position * screen.ScreenManager.Game.PositionScale, textcolor, 0, Vector2.Zero, scale * screen.ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);
                    break;
                case Types.Slider:
                    Vector2 sliderSize = screen.ScreenManager.Font.MeasureString(Text);
                    // The label is centered over the wider of the label and the bar.
                    Vector2 sliderOrigin = new Vector2((GetWidth(screen) - sliderSize.X) * 0.5f, 0);
                    spriteBatch.DrawString(font, text, (position + sliderOrigin + screen.ScreenManager.Configuration.TextShadowVector) * screen.ScreenManager.Game.PositionScale, manager.Configuration.MenuShadowColor, 0, Vector2.Zero, scale * screen.ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);
                    spriteBatch.DrawString(font, text, (position + sliderOrigin) * screen.ScreenManager.Game.PositionScale, textcolor, 0, Vector2.Zero, scale * screen.ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);
                    // The bar sits one text height below the label.
                    sliderOrigin = new Vector2(0, sliderSize.Y);
                    spriteBatch.Draw(barTexture, (position + sliderOrigin) * screen.ScreenManager.Game.PositionScale, null, Color.White, 0, Vector2.Zero, screen.ScreenManager.Game.SpriteScale, SpriteEffects.None, 0.03f);
                    // The knob's center sits at Value along the bar and is centered vertically on
                    // it, in sprite-scaled pixels. For example, bar width 200, Value 0.5 and knob
                    // width 20 give an offset of 100 - 10 = 90.
                    spriteBatch.Draw(buttonTexture, (position + sliderOrigin) * screen.ScreenManager.Game.PositionScale + new Vector2(barTexture.Width * Value - buttonTexture.Width * 0.5f, (barTexture.Height - buttonTexture.Height) * 0.5f) * screen.ScreenManager.Game.SpriteScale, null, Color.White, 0, Vector2.Zero, screen.ScreenManager.Game.SpriteScale, SpriteEffects.None, 0.02f);
                    break;
            }

        }


        /// <summary>
        /// Queries how much space this menu entry requires.
        /// </summary>
        public virtual int GetHeight(MenuScreen screen)
        {
            switch (Type)
            {
                case Types.EditControl:
                case Types.Text:
                case Types.EditLine:
                case Types.Label:
                    return screen.ScreenManager.Font.LineSpacing;
                case Types.Slider:
                    Vector2 size = screen.ScreenManager.Font.MeasureString(Text);
                    // A slider needs its label height plus the taller of bar and knob, converted
                    // to layout units by VisualCenterScale.
                    return (int)(size.Y + Math.Max(barTexture.Height, buttonTexture.Height) / screen.ScreenManager.Game.VisualCenterScale);
                default:
                    return 0;
            }
        }


        /// <summary>
        /// Queries how wide the entry is, used for first centering the text
        /// before calling Draw.
        /// </summary>
        public virtual int GetWidth(MenuScreen screen)
        {
            switch (Type)
            {
                case Types.EditControl:
                    string editLine = text + Input.FindKey((Keys)Value).Name;
                    return (int)screen.ScreenManager.Font.MeasureString(editLine).X;
                case Types.EditLine:
                case Types.Text:
                case Types.Label:
                    return (int)screen.ScreenManager.Font.MeasureString(Text).X;
                case Types.Slider:
                    Vector2 size = screen.ScreenManager.Font.MeasureString(Text);
                    // A slider is as wide as the wider of its label and its scaled textures.
                    return (int)Math.Max(Math.Max(barTexture.Width, buttonTexture.Width) / screen.ScreenManager.Game.VisualCenterScale, size.X);
                default:
                    return 0;
            }
        }
        #endregion
    }


}
