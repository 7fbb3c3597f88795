using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// A screen is a single layer of the screen manager's stack. It goes through the states
    /// TransitionOn, Active and TransitionOff before the manager removes it; a screen covered by
    /// another non-popup screen goes Hidden.
    /// </summary>
    public abstract class GameScreen : IDisposable
    {
        private bool otherScreenHasFocus;

        /// <summary>
        /// Camera position in world units; GameplayScreen scrolls it, and the components draw
        /// relative to it.
        /// </summary>
        public Vector3 CameraPos;

        public ScreenManager ScreenManager { get; internal set; }

        /// <summary>
        /// The player whose input this screen reads, or null to read every player.
        /// </summary>
        public PlayerIndex? ControllingPlayer { get; internal set; }

        /// <summary>
        /// Set by ExitScreen; the screen then transitions off and removes itself.
        /// </summary>
        public bool IsExiting { get; internal set; }

        /// <summary>
        /// A popup does not cover the screens below it, so they do not go Hidden.
        /// </summary>
        public bool IsPopup { get; protected set; }

        /// <summary>
        /// Whether ScreenManager.SerializeState stores this screen.
        /// </summary>
        public bool IsSerializable { get; protected set; }

        public ScreenState ScreenState { get; protected set; }

        public TimeSpan TransitionOnTime { get; protected set; }

        public TimeSpan TransitionOffTime { get; protected set; }

        /// <summary>
        /// 0 when the screen is fully on, 1 when it is fully off.
        /// </summary>
        public float TransitionPosition { get; protected set; }

        /// <summary>
        /// 1 when the screen is fully on, fading to 0 as it transitions off.
        /// </summary>
        public float TransitionAlpha
        {
            get { return 1f - TransitionPosition; }
        }

        /// <summary>
        /// True while the screen is on or coming on and no screen above it has taken the input.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return !otherScreenHasFocus &&
                       (ScreenState == ScreenState.TransitionOn || ScreenState == ScreenState.Active);
            }
        }

        protected GameScreen()
        {
            IsSerializable = true;
            ScreenState = ScreenState.TransitionOn;
            TransitionPosition = 1f;
        }

        public virtual void LoadContent()
        {
        }

        /// <summary>
        /// Called when the screen manager takes the screen away; frees what Dispose frees.
        /// </summary>
        public virtual void UnloadContent()
        {
            Dispose();
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Runs the transitions. Unlike HandleInput, it is called whatever the state of the screen.
        /// </summary>
        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            this.otherScreenHasFocus = otherScreenHasFocus;

            if (IsExiting)
            {
                ScreenState = ScreenState.TransitionOff;
                if (!UpdateTransition(gameTime, TransitionOffTime, 1))
                {
                    ScreenManager.RemoveScreen(this);
                }
            }
            else if (coveredByOtherScreen)
            {
                ScreenState = UpdateTransition(gameTime, TransitionOffTime, 1) ? ScreenState.TransitionOff : ScreenState.Hidden;
            }
            else
            {
                ScreenState = UpdateTransition(gameTime, TransitionOnTime, -1) ? ScreenState.TransitionOn : ScreenState.Active;
            }
        }

        /// <summary>
        /// Moves the transition position towards its end; false once it has got there.
        /// </summary>
        private bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            float delta = time == TimeSpan.Zero ? 1f : (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);

            TransitionPosition += delta * direction;

            if ((direction < 0 && TransitionPosition <= 0) || (direction > 0 && TransitionPosition >= 1))
            {
                TransitionPosition = MathHelper.Clamp(TransitionPosition, 0, 1);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only called for the screens that take input; see ScreenManager.Update.
        /// </summary>
        public virtual void HandleInput(InputState input)
        {
        }

        public virtual void Draw(GameTime gameTime)
        {
        }

        /// <summary>
        /// Lets the screen transition off rather than vanish; without a transition-off time it is
        /// removed at once.
        /// </summary>
        public void ExitScreen()
        {
            if (TransitionOffTime == TimeSpan.Zero)
            {
                ScreenManager.RemoveScreen(this);
            }
            else
            {
                IsExiting = true;
            }
        }

        /// <summary>
        /// Writes what the screen needs to be rebuilt by Deserialize; nothing by default.
        /// </summary>
        public virtual void Serialize(Stream stream)
        {
        }

        public virtual void Deserialize(Stream stream)
        {
        }

        /// <summary>
        /// Loads an asset through the game's content manager.
        /// </summary>
        public T Load<T>(string assetName)
        {
            return ScreenManager.Game.Content.Load<T>(assetName);
        }
    }
}
