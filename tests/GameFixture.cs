using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using sydedor.geoGineLE;
using sydedor.Pirates2D;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The one game of the test process, started as the program starts it: its first frame runs
    /// (and with it the entry-assembly check, which asks the game to exit); the tests then drive
    /// its screen manager directly.
    /// </summary>
    public class GameFixture : IDisposable
    {
        public readonly Pirates2DGame Game;
        public readonly ScreenManager Manager;
        public readonly GameScreen[] StartScreens;
        public TimeSpan Time = TimeSpan.Zero;

        public GameFixture()
        {
            using (var store = geoGineLEGame.GetUserStore())
                store.Remove();
            Game = new Pirates2DGame();
            Game.RunOneFrame();
            Manager = (ScreenManager)typeof(geoGineLEGame).GetField("screenManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
            StartScreens = Manager.GetScreens();
            Mouse.SetPosition(0, 0);
            ResetToMainMenu();
        }

        public void Dispose()
        {
            Game.Dispose();
        }

        /// <summary>
        /// Runs the screen manager for the given time, in frames of the game's length.
        /// </summary>
        public void Step(double seconds = 0.04)
        {
            TimeSpan frame = Game.TargetElapsedTime;
            for (double t = 0; t < seconds; t += frame.TotalSeconds)
            {
                Time += frame;
                Manager.Update(new GameTime(Time, frame));
            }
        }

        /// <summary>
        /// Runs the screen manager until the condition holds, for the given time at most.
        /// </summary>
        public void StepUntil(Func<bool> done, double seconds = 10, Func<string> why = null)
        {
            for (double t = 0; t < seconds && !done(); t += 0.1)
                Step(0.1);
            Assert.True(done(), why?.Invoke());
        }

        /// <summary>
        /// Hands one key press to the topmost screen that takes input, as ScreenManager.Update does.
        /// </summary>
        public void Press(params Keys[] keys)
        {
            InputState input = new InputState();
            input.CurrentKeyboardStates[0] = new KeyboardState(keys);
            Top<GameScreen>(s => s.IsActive).HandleInput(input);
        }

        internal static List<MenuEntry> Entries(MenuScreen menu)
        {
            return (List<MenuEntry>)typeof(MenuScreen).GetProperty("MenuEntries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
        }

        /// <summary>
        /// Holds the keys down on the gameplay screen for the given time, frame by frame.
        /// </summary>
        public void Hold(double seconds, params Keys[] keys)
        {
            InputState input = new InputState();
            for (double t = 0; t < seconds; t += Game.TargetElapsedTime.TotalSeconds)
            {
                Step(0.01);
                input.LastKeyboardStates[0] = input.CurrentKeyboardStates[0];
                input.CurrentKeyboardStates[0] = new KeyboardState(keys);
                Manager.GetGameplayScreen().HandleInput(input);
            }
        }

        public T Top<T>(Func<T, bool> where = null) where T : GameScreen
        {
            GameScreen[] screens = Manager.GetScreens();
            for (int i = screens.Length - 1; i >= 0; i--)
                if (screens[i] is T t && !screens[i].IsExiting && (where == null || where(t)))
                    return t;
            return null;
        }

        /// <summary>
        /// Back to the stack the game starts with: the main menu over its background.
        /// </summary>
        public void ResetToMainMenu()
        {
            Manager.RemoveAllScreens();
            Manager.AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")));
            Manager.AddScreen(new MainMenuScreen());
            Step(1);
        }

        /// <summary>
        /// New game at the difficulty of the given row, the loading screen, then the first phase
        /// screen closed by a key.
        /// </summary>
        public GameplayScreen NewGame(int difficulty)
        {
            Game.CleanGameState();
            ResetToMainMenu();
            Press(Keys.Enter);
            Step(1);
            for (int i = 0; i < difficulty; i++)
                Press(Keys.Down);
            Press(Keys.Enter);
            Step(2);
            Assert.NotNull(Top<PhaseScreen>());
            Press(Keys.Enter);
            GameplayScreen gp = Manager.GetGameplayScreen();

            // The phase places its enemies, islands and bonuses at random, and they may have touched
            // the ship in the frame before the phase screen: a test sets out its own.
            foreach (EntityComponent enemy in gp.EnemyComponents.ToList())
                enemy.OnlyRemove();
            Collisions.StaticColliders.RemoveAll(c => c is IslandComponent || c is BonusComponent);
            gp.PlayerComponent.Health = gp.PlayerComponent.Entity.Health;
            Step(1);
            Assert.Same(gp, Top<GameScreen>());
            return gp;
        }

        /// <summary>
        /// Draws the screens as the game does, into a picture of the back buffer's size.
        /// </summary>
        public Color[] Draw(string pngFile = null)
        {
            GraphicsDevice device = Game.GraphicsDevice;
            using (RenderTarget2D target = new RenderTarget2D(device, device.Viewport.Width, device.Viewport.Height))
            {
                device.SetRenderTarget(target);
                device.Clear(Color.Black);
                Manager.SpriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);
                Manager.Draw(new GameTime(Time, Game.TargetElapsedTime));
                Manager.SpriteBatch.End();
                device.SetRenderTarget(null);
                Color[] pixels = new Color[target.Width * target.Height];
                target.GetData(pixels);
                if (pngFile != null)
                    using (var stream = System.IO.File.Create(pngFile))
                        target.SaveAsPng(stream, target.Width, target.Height);
                return pixels;
            }
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
