using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using static sydedor.geoGineLE.Entity;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// Various game properties including screens and menus.
    /// </summary>
    [Serializable]
    public class GameConfiguration
    {
        /// <summary>
        /// Specifies how the player can die.
        /// </summary>
        [Flags]
        public enum PlayerDeathModes
        {
            None,                 // no way death exists!
            Continuing            // continue from the place you have stopped before
        }

        /// <summary>
        /// Specifies what happens at the focus lost.
        /// </summary>
        public enum FocusLostModes
        {
            Continue,     // ignore the Focus Lost event, continue play
            Pause         // put the game in pause mode
        }

        /// <summary>
        /// Option menu effects.
        /// </summary>
        public enum MenuEffects
        {
            None,         // no effects
            Waving        // "sine" options area horizontal movemet
        }

        /// <summary>
        /// Difficulty settings.
        /// </summary>
        [Serializable]
        public struct Difficulty // for each difficulty level
        {
            public float           EntityMaxSpeed;                   // maximum movement speed of the entity
            public float           EntityCollisionDamage;            // damage caused by weapon or crushing into islands or ships
            public float           EntityScore;                      // score of the entity at its destruction
            public float           EntityMoney;                      // money of the entity, if any
            public float           WeaponSpeed;                      // (for all weapons) shot speed
            public float           WeaponChargeTime;                 // (for rocket) charge time
            public float           WeaponMaxDistance;                // (for rocket) getting it lost
            public float           WeaponShotEnergy;                 // energy of weapon charge
            public float           WeaponScore;                      // score for shots registered (Bullet)
            public float           WeaponMoney;                      // money for shots registered (Bullet)          
            public float           BonusDeathProbability;             // death probability for bonuses
            public float           IslandCollisionDamage;            // damage caused at crushing into islands
        }

        /// <summary>
        /// The trigger ranges below use indices 0 to 15, all inside this limit of 24.
        /// </summary>
        public const byte    MaxTriggers      = 24;   // max triggers allowed

        /// <summary>
        /// Range of the tap triggers.
        /// </summary>
        public const byte    TapTriggerMin    = 0;
        public const byte    TapTriggerMax    = 3;

        /// <summary>
        /// Range of the drag triggers.
        /// </summary>
        public const byte    DragTriggerMin   = 4;
        public const byte    DragTriggerMax   = 7;

        /// <summary>
        /// Range of the first fire triggers.
        /// </summary>
        public const byte    Fire1TriggerMin  = 8;
        public const byte    Fire1TriggerMax  = 11;

        /// <summary>
        /// Range of the second fire triggers.
        /// </summary>
        public const byte    Fire2TriggerMin  = 12;
        public const byte    Fire2TriggerMax  = 15;

        public int                                PlayerLifes;                    // number of lifes at the beginning of the game
        public int                                ScoreToLife;                    // score points that correspond to one life
        public int                                MoneyToLife;                    // credits that correspond to one life
        /// <summary>
        /// Enum kept as an int backing field so serialization stores a plain number; the same
        /// pattern is used for the other mode fields below.
        /// </summary>
        private int                       playerDeathMode;                        // specifies how the player can die
        public PlayerDeathModes                   PlayerDeathMode                 // specifies how the player can die
            {
                get { return (PlayerDeathModes)playerDeathMode; }
                set { playerDeathMode = (int)value; }
            }
        public float                              AccelerometerSensitivity;       // device's accelerometer (i.e. Windows Phone 7)
        public float                              KeyboardSensitivity;            // keyboard (i.e. Windows PC)
        public Dictionary<string, int>            KeyboardDefaults;               // default keys code
        public float                              TouchJoystickSensitivity;       // touch joystick
        public float                              DragFireTime;                   // "fire" interpretation after drag
        public Vector3                            PlayerMaxSpeedCoefsMin;         // min speed of the player at the beginning of the game
        public Vector3                            PlayerMaxSpeedCoefsMax;         // max speed of the player. The bolder the closer to the current cursor position

        /// <summary>
        /// Values are expected to be trigger indices from the ranges declared above.
        /// </summary>
        public byte[]                             PlayerAutoFireTriggers;         // firing input buttons for PlayerEntity
        public byte[]                             PlayerMoveAutoFireTriggers;     // weapon fire at mouse/touch mouse move
        public string[]                           LevelsNames;                    // names of the levels in the levels store
        public bool                               IsFriendlyFire;                 // do weapons make damage to inner ships?
        public bool                               IsHealthToLife;                 // if true, the health of the player will increase the life number at the end of the phase
        public float                              ScreenFadeTime;                 // fade time between screens
        public float                              GameOverTime;                   // time from dying to GameOver
        private int                       focusLostMode;                          // application focus actions
        public FocusLostModes                     FocusLostMode                   // application focus actions
            {
                get { return (FocusLostModes)focusLostMode; }
                set { focusLostMode = (int)value; }
            }
        private int                       gunPortMode;                            // defines how gun ports work
        public GunPort.Modes                      GunPortMode                     // defines how gun ports work
            {
                get { return (GunPort.Modes)gunPortMode; }
                set { gunPortMode = (int)value; }
            }
        public Vector3                            AINeighbourhoodMin;             // minimum distance from player
        public Vector3                            AINeighbourhoodMax;             // maximum distance from player
        /// <summary>
        /// One entry per difficulty level; the difficulty index picks the entry, so both arrays
        /// need an entry for every level offered.
        /// </summary>
        public Difficulty[]                       EnemyDifficulties;              // enemy difficulty levels
        public Difficulty[]                       PlayerDifficulties;             // player difficulty levels
        private int                       menuSelectedEffect;                     // selected menu item effect
        public MenuEffects                        MenuSelectedEffect              // selected menu item effect
            {
                get { return (MenuEffects)menuSelectedEffect; }
                set { menuSelectedEffect = (int)value; }
            }
        /// <summary>
        /// Shadow text is drawn at the text position shifted by this vector, two pixels right and
        /// two down by default.
        /// </summary>
        public Vector2                            TextShadowVector = new Vector2(2f, 2f);               // font shadow
        public Color                              MenuSelectedColor;              // selected menu entry font color
        public Color                              MenuUnselectedColor;            // unselected menu entry font color
        public Color                              MenuShadowColor;                // shadow color
        public Color                              GameOverColor;                  // game over font color

        // Logo:
        public string                             LogoVideoName;                  // video played at startup
        public string                             LogoBackgroundTextureName;      // texture (picture) that is drawn behind the video
        public string                             LogoTextName;                   // words spelled out at the beginning of the game
        public bool                               IsLogoWaitsForUser;             // the intro will wait for a user command, if false, it disappears after playing

        // Intro:
        public string                             IntroVideoName;                 // video played before the game
        public string                             IntroBackgroundTextureName;     // texture (picture) that is drawn behind the video
        public string                             IntroTextName;                  // words spelled out before the game
        public bool                               IsIntroWaitsForUser;            // the intro will wait for a user command, if false, it disappears after playing

        // Outro:
        public string                             OutroVideoName;                 // video played at the end of the game
        public string                             OutroBackgroundTextureName;     // texture (picture) that is drawn behind the video
        public string                             OutroTextName;                  // words spelled out after the game
        public bool                               IsOutroWaitsForUser;            // the intro will wait for a user command, if false, it disappears after playing

        // Main Menu:
        public Vector2                            MainMenuTitlePosition = new Vector2(512f, 125f);          // the Title Text position
        public Vector2                            MainMenuPosition = new Vector2(512f, 200f);               // where the first row of the menu will be drawn
        /// <summary>
        /// Row n of the menu sits at MainMenuPosition.Y + n * MainMenuEntryStep, so the third row
        /// (n = 2) is at 200 + 2 * 70 = 340.
        /// </summary>
        public float                              MainMenuEntryStep = 70f;              // vertical distance between each line

        // Difficulty Menu:
        public Vector2                            DifficultyMenuTitlePosition = new Vector2(512f, 125f);    // the Title Text position
        public Vector2                            DifficultyMenuPosition = new Vector2(512f, 200f);         // where the first row of the menu will be drawn
        public float                              DifficultyMenuEntryStep = 70f;        // vertical distance between each line

        // Pause Menu:
        public Vector2                            PauseMenuTitlePosition = new Vector2(512f, 125f);         // the Title Text position
        public Vector2                            PauseMenuPosition = new Vector2(512f, 300f);              // where the first row of the menu will be drawn
        public float                              PauseMenuEntryStep = 70f;             // vertical distance between each line

        // Options Menu:
        public Vector2                            OptionsMenuTitlePosition = new Vector2(512f, 125f);       // the Title Text position
        public Vector2                            OptionsMenuPosition = new Vector2(512f, 200f);            // where the first row of the menu will be drawn
        /// <summary>
        /// The options and controls menus use a double step of 140, leaving room for a second line
        /// under each entry.
        /// </summary>
        public float                              OptionsMenuEntryStep = 140f;           // vertical distance between each line

        // Controls Menu:
        public Vector2                            ControlsMenuTitlePosition = new Vector2(512f, 125f);      // the Title Text position
        public Vector2                            ControlsMenuPosition = new Vector2(512f, 200f);           // where the first row of the menu will be drawn
        public float                              ControlsMenuEntryStep = 140f;          // vertical distance between each line

        // High Score Screen:
        public Vector2                            HighScoreTitlePosition = new Vector2(512f, 125f);         // the Title Text position
        public float                              HighScoreTop = 200f;                   // the top high score data. Each next row has exactly the same left position.
        public float                              HighScorePlaceLeft = 70f;             // the left position of the place 
        public float                              HighScoreNameLeft = 160f;              // the left position of the name
        public float                              HighScoreScoreLeft = 585f;             // the left position of the score
        /// <summary>
        /// Row n of the table is drawn at HighScoreTop + n * HighScoreVerticalStep, so the fifth
        /// place (n = 4) is at 200 + 4 * 50 = 400.
        /// </summary>
        public float                              HighScoreVerticalStep = 50f;          // vertical distance between each line

        // Loading Screen:
        public Vector2                            LoadingTitlePosition = new Vector2(512f, 125f);           // "Loading..." text
    }
}
