#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using welmeLor;
#endregion

namespace sydedor.geoGineLE
{
    /// <summary>
    /// Helper for reading input from keyboard, gamepad, and touch input. This class 
    /// tracks both the current and previous state of the input devices, and implements 
    /// query methods for high level input actions such as "move up through the menu"
    /// or "pause the game".
    /// </summary>
    public class InputState
    {
        #region Fields
        
        /// <summary>
        /// Matches PlayerIndex One to Four. Every per-player array is indexed by (int)PlayerIndex.
        /// </summary>
        public const int MaxInputs = 4;

        public readonly KeyboardState[] CurrentKeyboardStates;
        public readonly GamePadState[] CurrentGamePadStates;

        public readonly KeyboardState[] LastKeyboardStates;
        public readonly GamePadState[] LastGamePadStates;

        public readonly bool[] GamePadWasConnected;
        public TouchCollection TouchState;
        #endregion

        #region Initialization


        /// <summary>
        /// Constructs a new input state.
        /// </summary>
        public InputState()
        {
            CurrentKeyboardStates = new KeyboardState[MaxInputs];
            CurrentGamePadStates = new GamePadState[MaxInputs];

            LastKeyboardStates = new KeyboardState[MaxInputs];
            LastGamePadStates = new GamePadState[MaxInputs];

            GamePadWasConnected = new bool[MaxInputs];
        }


        #endregion

        #region Public Methods


        /// <summary>
        /// Reads the latest state of the keyboard and gamepad.
        /// </summary>
        public void Update()
        {
            for (int i = 0; i < MaxInputs; i++)
            {
                // Copying current into last before reading new state is what lets the IsNew
                // methods see a press only on the frame it happens. A second call in the same
                // frame makes last equal current, and queries after it miss the press.
                LastKeyboardStates[i] = CurrentKeyboardStates[i];
                LastGamePadStates[i] = CurrentGamePadStates[i];

                CurrentKeyboardStates[i] = Keyboard.GetState((PlayerIndex)i);
                CurrentGamePadStates[i] = GamePad.GetState((PlayerIndex)i);

                // Keep track of whether a gamepad has ever been
                // connected, so we can detect if it is unplugged.
                if (CurrentGamePadStates[i].IsConnected)
                {
                    // Never reset to false, so it stays true after a pad is unplugged. That is
                    // what tells an unplugged pad apart from one that was never connected.
                    GamePadWasConnected[i] = true;
                }
            }
            // Touch input is not per player. Each Update replaces the whole collection.
            TouchState = TouchPanel.GetState();
        }


        /// <summary>
        /// Helper for checking if a key was newly pressed during this update. The
        /// controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When a keypress
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsNewKeyPress(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // With no controlling player, players One to Four are tried in order and the first
            // match wins. If none matches, playerIndex is left at PlayerIndex.Four from the last
            // attempt.
            if (controllingPlayer.HasValue)
            {
                // Read input from the specified player.
                playerIndex = controllingPlayer.Value;
                if (key == Keys.None) return false;
                int i = (int)playerIndex;
                // True only on the frame the key goes from up to down. Holding the key does not
                // repeat it.
                return (CurrentKeyboardStates[i].IsKeyDown(key) &&
                        LastKeyboardStates[i].IsKeyUp(key));
            }
            else if (key == Keys.None)
            {
                // Keys.None never counts as pressed. With no controlling player, playerIndex falls
                // back to PlayerIndex.One.
                playerIndex = 0;
                return false;
            }
            else
            {
                // Accept input from any player.
                return (IsNewKeyPress(key, PlayerIndex.One, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Two, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Three, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Four, out playerIndex));
            }
        }


        /// <summary>
        /// Helper for checking if there are any pressed key
        /// </summary>
        public Keys NewKeyPress(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // Returns the first newly pressed key in GetPressedKeys order, or Keys.None with
            // playerIndex One if there is none. Keys held since the previous frame are skipped.
            playerIndex = PlayerIndex.One;
            if (controllingPlayer.HasValue)
            {
                Keys[] keyArr = CurrentKeyboardStates[(int)controllingPlayer.Value].GetPressedKeys();
                foreach (Keys key in keyArr)
                {
                    if (IsNewKeyPress(key, controllingPlayer, out playerIndex))
                    {
                        return key;
                    }
                }
            }
            else
            {
                for (PlayerIndex player = PlayerIndex.One; player <= PlayerIndex.Four; player++)
                {
                    Keys[] keyArr = CurrentKeyboardStates[(int)player].GetPressedKeys();
                    foreach (Keys key in keyArr)
                    {
                        // controllingPlayer is null here, so each key is tested across all
                        // players. playerIndex then reports the first player with a new press of
                        // that key, which can be an earlier player than the one being scanned.
                        if (IsNewKeyPress(key, controllingPlayer, out playerIndex))
                        {
                            return key;
                        }
                    }
                }
            }
            return Keys.None;
        }


        /// <summary>
        /// Helper for checking if there are any pressed keys Controller separated version. The
        /// controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When a keypress
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public byte NewKeyPressAscii(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            Keys key = NewKeyPress(controllingPlayer, out playerIndex);
            Input.ControlSubdeviceDesc controlSubdeviceDesc = Input.FindKey(key);
            // The Shift lookup has its own player index, so playerIndex stays the one that pressed
            // the key. Either Shift key selects AsciiHi.
            PlayerIndex shiftPlayerIndex;
            bool isShift = IsKeyDown(Keys.LeftShift, controllingPlayer, out shiftPlayerIndex) || IsKeyDown(Keys.RightShift, controllingPlayer, out shiftPlayerIndex);
            char selAscii = isShift ? controlSubdeviceDesc.AsciiHi : controlSubdeviceDesc.AsciiLo;
            // The cast to byte keeps only the low 8 bits of the character.
            return (byte)selAscii;
        }


        /// <summary>
        /// Helper for checking if a key is pressed. The controllingPlayer parameter 
        /// specifies which player to read input for. If this is null, it will accept 
        /// input from any player. When the key is found, the output playerIndex reports
        /// which player pressed it.
        /// </summary>
        public bool IsKeyDown(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            if (controllingPlayer.HasValue)
            {
                // Read input from the specified player.
                playerIndex = controllingPlayer.Value;
                if (key == Keys.None) return false;
                int i = (int)playerIndex;
                return CurrentKeyboardStates[i].IsKeyDown(key);
            }
            else if (key == Keys.None)
            {
                playerIndex = 0;
                return false;
            }
            else
            {// Accept input from any player.
                return (IsKeyDown(key, PlayerIndex.One, out playerIndex) ||
                        IsKeyDown(key, PlayerIndex.Two, out playerIndex) ||
                        IsKeyDown(key, PlayerIndex.Three, out playerIndex) ||
                        IsKeyDown(key, PlayerIndex.Four, out playerIndex));
            }
        }


        /// <summary>
        /// Helper for checking if a button was newly pressed during this update.
        /// The controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When a button press
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsNewButtonPress(Buttons button, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // With no controlling player, the first pad from One to Four wins. If none matches,
            // playerIndex is left at PlayerIndex.Four.
            if (controllingPlayer.HasValue)
            {
                playerIndex = controllingPlayer.Value;

                int i = (int)playerIndex;

                return (CurrentGamePadStates[i].IsButtonDown(button) &&
                        LastGamePadStates[i].IsButtonUp(button));
            }
            else
            {
                // Accept input from any player.
                return (IsNewButtonPress(button, PlayerIndex.One, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Two, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Three, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Four, out playerIndex));
            }
        }


        /// <summary>
        /// Helper for checking if a button is pressed.
        /// The controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When a button press
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsButtonDown(Buttons button, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            if (controllingPlayer.HasValue)
            {
                playerIndex = controllingPlayer.Value;

                int i = (int)playerIndex;

                return (CurrentGamePadStates[i].IsButtonDown(button));
            }
            else
            {
                // Accept input from any player.
                return (IsButtonDown(button, PlayerIndex.One, out playerIndex) ||
                        IsButtonDown(button, PlayerIndex.Two, out playerIndex) ||
                        IsButtonDown(button, PlayerIndex.Three, out playerIndex) ||
                        IsButtonDown(button, PlayerIndex.Four, out playerIndex));
            }
        }


        /// <summary>
        /// Returns the first non-zero left stick from players One to Four. If all are zero, it
        /// returns Four's zero vector with playerIndex Four. A named player's stick is returned
        /// even when it is zero.
        /// </summary>
        public Vector2 LeftThumbstick(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            if (controllingPlayer.HasValue)
            {
                playerIndex = controllingPlayer.Value;
                int i = (int)playerIndex;
                return CurrentGamePadStates[i].ThumbSticks.Left;
            }
            else
            {
                // Accept input from any player.
                Vector2 leftThumbstick = LeftThumbstick(PlayerIndex.One, out playerIndex);
                if (leftThumbstick != Vector2.Zero)
                {
                    return leftThumbstick;
                }
                leftThumbstick = LeftThumbstick(PlayerIndex.Two, out playerIndex);
                if (leftThumbstick != Vector2.Zero)
                {
                    return leftThumbstick;
                }
                leftThumbstick = LeftThumbstick(PlayerIndex.Three, out playerIndex);
                if (leftThumbstick != Vector2.Zero)
                {
                    return leftThumbstick;
                }
                leftThumbstick = LeftThumbstick(PlayerIndex.Four, out playerIndex);
                return leftThumbstick;
            }
        }


        /// <summary>
        /// Checks for a "menu select" input action. The controllingPlayer parameter 
        /// specifies which player to read input for. If this is null, it will accept 
        /// input from any player. When the action is detected, the output playerIndex 
        /// reports which player pressed it.
        /// </summary>
        public bool IsMenuSelect(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // Start counts as select here and also as pause in IsPauseGame, so a screen that
            // checks both in one frame sees both.
            return IsNewKeyPress(Keys.Space, controllingPlayer, out playerIndex) ||
                   IsNewKeyPress(Keys.Enter, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.A, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex);
        }

        /// <summary>
        /// Checks for a "menu cancel" input action. The controllingPlayer parameter 
        /// specifies which player to read input for. If this is null, it will accept 
        /// input from any player. When the action is detected, the output playerIndex 
        /// reports which player pressed it.
        /// </summary>
        public bool IsMenuCancel(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // Escape and Back are also pause actions in IsPauseGame.
            return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.B, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex);
        }


        /// <summary>
        /// Checks for a "menu up" input action. The controllingPlayer parameter 
        /// specifies which player to read input for. If this is null, it will accept 
        /// input from any player.
        /// </summary>
        public bool IsMenuUp(PlayerIndex? controllingPlayer)
        {
            PlayerIndex playerIndex;

            // On a gamepad, up is mapped to left on the D-pad and left stick. The keyboard uses
            // the Up key.
            return IsNewKeyPress(Keys.Up, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.DPadLeft, controllingPlayer, out playerIndex)  ||
                   IsNewButtonPress(Buttons.LeftThumbstickLeft, controllingPlayer, out playerIndex);
        }


        /// <summary>
        /// Checks for a "menu down" input action. The controllingPlayer parameter 
        /// specifies which player to read input for. If this is null, it will accept 
        /// input from any player.
        /// </summary>
        public bool IsMenuDown(PlayerIndex? controllingPlayer)
        {
            PlayerIndex playerIndex;

            // Down is mapped the same way, to right on the D-pad and left stick.
            return IsNewKeyPress(Keys.Down, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.DPadRight, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.LeftThumbstickRight, controllingPlayer, out playerIndex);
        }


        /// <summary>
        /// Checks for a "pause the game" input action. The controllingPlayer parameter 
        /// specifies which player to read input for. If this is null, it will accept 
        /// input from any player.
        /// </summary>
        public bool IsPauseGame(PlayerIndex? controllingPlayer)
        {
            PlayerIndex playerIndex;

            // Any one of these keys or buttons pauses, for the chosen player or for any player.
            return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.BigButton, controllingPlayer, out playerIndex);
        }
        #endregion
    }
}
