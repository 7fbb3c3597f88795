/*
 * Keeps one static ten-place high score table for the whole game, stores it as name and score line
 * pairs in user storage, and shows it as a screen. LoadHighscores must run before a
 * HighScoreScreen is built, because the constructor throws until it has. PutHighScore puts a
 * qualifying score into the last slot, re-sorts the table by score from highest to lowest, and
 * saves it. The screen draws each row as place, name and score with a drop shadow. A menu select,
 * a pause, a released mouse click or a new touch replaces it with the main menu.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using sydedor.geoGineLE;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using System.IO.IsolatedStorage;
using System.IO;

namespace sydedor.geoGineLE
{
    class HighScoreScreen : GameScreen
    {
        /// <summary>
        /// Set only by LoadHighscores. It gates both the constructor and Draw.
        /// </summary>
        public static bool HighscoreLoaded { get; private set; }
        /// <summary>
        /// Set at the end of every SaveHighscore call, whether or not the write went through, and
        /// cleared only by HighScoreChanged.
        /// </summary>
        public static bool HighscoreSaved { get; private set; }

        /// <summary>
        /// Holds exactly ten entries, from the static constructor onward. The code here overwrites
        /// slots but never adds or removes them, so indexes 0 to 9 stay valid. After every load or
        /// insert, the entries are sorted by score from highest to lowest.
        /// </summary>
        public static List<KeyValuePair<string, int>> highScore;
        /// <summary>
        /// IsInHighscores compares against the entry at index highscorePlaces - 1, the lowest
        /// place.
        /// </summary>
        private const int highscorePlaces = 10;

        private SpriteFont highScoreFont;

        private const String HighScoreFilename = "highscores.txt";
        /// <summary>
        /// Maps a row index from 0 to 9 to its place label. It is filled per instance by
        /// InitializeMapping.
        /// </summary>
        private Dictionary<int, String> numberPlaceMapping;

        private Texture2D backgroundTexture;
        private String titleString;
        private Vector2 titlePosition;
        private Vector2 textShadowVector;
        private Rectangle viewport;

        /// <summary>
        /// Remembers a left-button press from an earlier frame, so the screen exits on the release
        /// and not on the press.
        /// </summary>
        private Boolean isMousePressed;

        static HighScoreScreen()
        {
            // Seeds ten placeholder rows, already in descending order, so the table is full and
            // sorted even when no saved file exists.
            highScore = new List<KeyValuePair<string, int>>(highscorePlaces);
            highScore.Add(new KeyValuePair<string, int>("...", 7000));
            highScore.Add(new KeyValuePair<string, int>("...", 6000));
            highScore.Add(new KeyValuePair<string, int>("...", 5000));
            highScore.Add(new KeyValuePair<string, int>("...", 4000));
            highScore.Add(new KeyValuePair<string, int>("...", 3000));
            highScore.Add(new KeyValuePair<string, int>("...", 2000));
            highScore.Add(new KeyValuePair<string, int>("...", 1000));
            highScore.Add(new KeyValuePair<string, int>("...", 500));
            highScore.Add(new KeyValuePair<string, int>("...", 100));
            highScore.Add(new KeyValuePair<string, int>("...", 10));

            HighscoreLoaded = false;
            HighscoreSaved = false;
        }

        public HighScoreScreen()
        {
            // Construction needs LoadHighscores to have run first.
            if (!HighscoreLoaded)
            {
                throw new System.InvalidOperationException("Missing highscore data");
            }

            numberPlaceMapping = new Dictionary<int, string>();
            InitializeMapping();

        }

        public override void LoadContent()
        {
            highScoreFont = Load<SpriteFont>(Texts.T("HighScoreFont"));
            backgroundTexture = Load<Texture2D>(Texts.T("HighScoreBackground"));

            titleString = Texts.T("HighScoreTitle");
            textShadowVector = ScreenManager.Configuration.TextShadowVector;
            viewport = ScreenManager.GraphicsDevice.Viewport.Bounds;

            // Centres the title, in the font it is drawn in, on the configured X. For example, a
            // title 200 wide at X 400 starts at 300.
            float titleWidth = highScoreFont.MeasureString(titleString).X;
            titlePosition = new Vector2(ScreenManager.Configuration.HighScoreTitlePosition.X - titleWidth * 0.5f, ScreenManager.Configuration.HighScoreTitlePosition.Y);

            base.LoadContent();
        }

        public override void Dispose()
        {
            base.Dispose();
            // The game's content manager caches the texture by name for every screen that loads
            // it, so it is let go here, not disposed.
            backgroundTexture = null;
        }


        public override void HandleInput(InputState input)
        {
            // While the game window is inactive, no input closes the screen.
            if (!ScreenManager.Game.IsActive)
            {
                return;
            }
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            PlayerIndex playerIndex;
            // A null player index accepts the pause or select from any player.
            if (input.IsPauseGame(null) || input.IsMenuSelect(null, out playerIndex))
            {
                Exit();
            }

            // For PC
            MouseState ms = Mouse.GetState();
            // For example, pressed in one frame sets the flag, and released in the next calls Exit
            // and clears the flag.
            if (ms.LeftButton == ButtonState.Pressed)
            {
                isMousePressed = true;
            }
            else if (ms.LeftButton == ButtonState.Released && isMousePressed)
            {
                Exit();
                isMousePressed = false;
            }

            // For MultiTouch Devices
            foreach (TouchLocation t in input.TouchState)
            {
                // Only a touch that starts in this frame counts. The break keeps one frame from
                // calling Exit once per finger.
                if (t.State == TouchLocationState.Pressed)
                {
                    Exit();
                    break;
                }
            }
        }

        /// <summary>
        /// Asks this screen to exit, then pushes the main menu background and the main menu on top
        /// of it.
        /// </summary>
        private void Exit()
        {
            ExitScreen();
            ScreenManager.AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")), null);
            ScreenManager.AddScreen(new MainMenuScreen(), null);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Before the scores are loaded, only the base drawing happens.
            if (!HighscoreLoaded)
                return;


            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;

            ScreenManager.DrawBackground(
                viewport,
                backgroundTexture,
                TransitionAlpha);

            // Each string is drawn twice: first offset by the shadow vector in the shadow colour
            // at shadow depth, then at its own position at text depth.
            spriteBatch.DrawString(highScoreFont, titleString, (titlePosition + textShadowVector) * ScreenManager.Game.PositionScale,
                                           ScreenManager.Configuration.MenuShadowColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);
            spriteBatch.DrawString(highScoreFont, titleString, titlePosition * ScreenManager.Game.PositionScale,
                                          ScreenManager.Configuration.MenuUnselectedColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);




            // Row i sits at HighScoreTop + i * HighScoreVerticalStep. For example, with top 100
            // and step 40, third place (i = 2) is drawn at y 180.
            for (int i = 0; i < highScore.Count; i++)
            {
                KeyValuePair<string, int> pair = highScore[i];
                // A row with a null or empty name is skipped, but its vertical slot stays empty,
                // because y comes from i and not from a count of drawn rows.
                if (!String.IsNullOrEmpty(pair.Key))
                {
                    Vector2 placePosition = new Vector2(ScreenManager.Configuration.HighScorePlaceLeft, i * ScreenManager.Configuration.HighScoreVerticalStep + ScreenManager.Configuration.HighScoreTop);
                    spriteBatch.DrawString(highScoreFont, GetPlaceString(i), (placePosition + textShadowVector) * ScreenManager.Game.PositionScale,
                                                   ScreenManager.Configuration.MenuShadowColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);

                    spriteBatch.DrawString(highScoreFont, GetPlaceString(i), placePosition * ScreenManager.Game.PositionScale,
                                                  ScreenManager.Configuration.MenuUnselectedColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);

                    // Same row, moved to the name column.
                    placePosition.X = ScreenManager.Configuration.HighScoreNameLeft;
                    spriteBatch.DrawString(highScoreFont, highScore[i].Key, (placePosition + textShadowVector) * ScreenManager.Game.PositionScale,
                                                   ScreenManager.Configuration.MenuShadowColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);

                    spriteBatch.DrawString(highScoreFont, highScore[i].Key, placePosition * ScreenManager.Game.PositionScale,
                                                  ScreenManager.Configuration.MenuUnselectedColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);

                    // Same row, moved to the score column.
                    placePosition.X = ScreenManager.Configuration.HighScoreScoreLeft;

                    spriteBatch.DrawString(highScoreFont, highScore[i].Value.ToString(), (placePosition + textShadowVector) * ScreenManager.Game.PositionScale,
                                                   ScreenManager.Configuration.MenuShadowColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);

                    spriteBatch.DrawString(highScoreFont, highScore[i].Value.ToString(), placePosition * ScreenManager.Game.PositionScale,
                                                  ScreenManager.Configuration.MenuUnselectedColor, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);
                }
            }

        }

        public static bool IsInHighscores(int score)
        {
            // Only a score strictly above the current tenth place counts. With a lowest score of
            // 10, a score of 10 gives false and 11 gives true.
            return (score > highScore[highscorePlaces - 1].Value);
        }

        public static void PutHighScore(String playerName, int score)
        {
            if (IsInHighscores(score))
            {
                // Slot 9 always holds the lowest score, because the table is kept sorted. The new
                // entry overwrites it, and the sort then moves it up. For example, 4500 replaces
                // the default 10 and lands at index 3, below 5000.
                highScore[9] = new KeyValuePair<string, int>(playerName, score);

                OrderGameScore();
                SaveHighscore();
            }
        }

        public static void HighScoreChanged()
        {
            // Only clears the flag; nothing is written here.
            HighscoreSaved = false;
        }


        private static void OrderGameScore()
        {
            // List.Sort is not stable, so entries with equal scores may change order.
            highScore.Sort(CompareScores);
        }

        /// <summary>
        /// The comparison is reversed, returning 1 when the first score is lower, so higher scores
        /// sort first.
        /// </summary>
        private static int CompareScores(KeyValuePair<string, int> score1, KeyValuePair<string, int> score2)
        {
            if (score1.Value < score2.Value)
            {
                return 1;
            }
            else if (score1.Value == score2.Value)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }


        public static void SaveHighscore()
        {
            try
            {
                using (var storage = geoGineLEGame.GetUserStore())
                {
                    // CreateFile replaces any earlier file. It is written as name line then score
                    // line for each entry, the same layout LoadHighscores reads back.
                    using (var file = storage.CreateFile(HighScoreFilename))
                    {
                        using (StreamWriter sw = new StreamWriter(file))
                        {
                            for (int i = 0; i < highScore.Count; i++)
                            {
                                sw.WriteLine(highScore[i].Key);
                                sw.WriteLine(highScore[i].Value.ToString());
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached even when the write failed, because the catch above swallows every
            // exception.
            HighscoreSaved = true;

        }


        /// <summary>
        /// Reads name/score line pairs into slots from 0 upward; slots past the last pair keep
        /// their current entries. A missing file still counts as loaded, with the defaults. A
        /// damaged file (a name without a score, a score that is no number, more pairs than
        /// places) counts as loaded too, with the pairs read before the damage.
        /// </summary>
        public static void LoadHighscores()
        {
            try
            {
                using (var storage = geoGineLEGame.GetUserStore())
                {
                    if (storage.FileExists(HighScoreFilename))
                    {
                        using (var file = storage.OpenFile(HighScoreFilename, FileMode.Open))
                        {
                            using (StreamReader sr = new StreamReader(file))
                            {
                                int i = 0;
                                // Stops after highscorePlaces pairs, so extra lines in the file
                                // are ignored.
                                while (!sr.EndOfStream && i < highscorePlaces)
                                {
                                    String name = sr.ReadLine();
                                    String val = sr.ReadLine();

                                    highScore[i++] = new KeyValuePair<string, int>(name, int.Parse(val));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Sorting runs even after a failed or partial read, so a file in any order still gives
            // a descending table.
            OrderGameScore();

            // Marked loaded in every case, including a failed read.
            HighscoreLoaded = true;


        }

        private String GetPlaceString(int number)
        {
            // Draw only passes indexes below highScore.Count, which stays at ten, so every lookup
            // finds a key.
            return numberPlaceMapping[number];
        }

        private void InitializeMapping()
        {
            // Single-digit places get a leading space, so each label has the same three-character
            // length as "10.".
            numberPlaceMapping.Add(0, " 1.");
            numberPlaceMapping.Add(1, " 2.");
            numberPlaceMapping.Add(2, " 3.");
            numberPlaceMapping.Add(3, " 4.");
            numberPlaceMapping.Add(4, " 5.");
            numberPlaceMapping.Add(5, " 6.");
            numberPlaceMapping.Add(6, " 7.");
            numberPlaceMapping.Add(7, " 8.");
            numberPlaceMapping.Add(8, " 9.");
            numberPlaceMapping.Add(9, "10.");

        }




    }
}
