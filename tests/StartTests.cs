/*
 * Covers the game's start-up and the engine pieces under the menus: the first screen stack and its
 * drawing, screen transition states, the options file, the content cache and textures shared
 * between screens. StartTests uses the shared fixture. RestartTests builds and disposes a game of
 * its own, starting from an empty user store, so only the options it saves are read at the next
 * start.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using sydedor.geoGineLE;
using sydedor.Pirates2D;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture f;

        public StartTests(GameFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void GameStartsOnTheMainMenuOverItsBackgroundAndDrawsThem()
        {
            Assert.NotNull(f.Game.GraphicsDevice);
            Assert.NotNull(AudioManager.Instance);
            Assert.Equal(3, f.Manager.Configuration.PlayerLifes);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            // The fixture holds the screens present at start: a background with the main menu over
            // it, whose six entries are checked in order.
            Assert.Equal(2, f.StartScreens.Length);
            Assert.IsType<BackgroundScreen>(f.StartScreens[0]);
            MainMenuScreen start = Assert.IsType<MainMenuScreen>(f.StartScreens[1]);
            Assert.Equal(new[] { "New game", "Help", "Options", "High score", "About", "Exit" },
                         GameFixture.Entries(start).Select(e => e.Text));

            f.ResetToMainMenu();
            // The frame is read as 1024 pixels per row, as the Skip below assumes. Index 5 is near
            // the top-left corner and must show the plain background, while rows 200 to 239 must
            // hold at least one other colour.
            Color background = new Color(0x1b, 0x4f, 0x72);
            Color[] pixels = f.Draw();
            Assert.Equal(background, pixels[5]);
            Assert.Contains(pixels.Skip(1024 * 200).Take(1024 * 40), p => p != background);
        }

        [Fact]
        public void ScreensTransitionOnBecomeActiveGoHiddenUnderANonPopupAndTransitionOffWhenExited()
        {
            f.ResetToMainMenu();
            MainMenuScreen menu = f.Top<MainMenuScreen>();
            Assert.Equal(ScreenState.Active, menu.ScreenState);

            ExitScreen exit = new ExitScreen();
            f.Manager.AddScreen(exit);
            // A new screen starts transitioning on at once and still is after a tenth of a second,
            // while the menu beneath, covered by a screen that is not a popup, transitions off.
            Assert.Equal(ScreenState.TransitionOn, exit.ScreenState);
            f.Step(0.1);
            Assert.Equal(ScreenState.TransitionOn, exit.ScreenState);
            Assert.Equal(ScreenState.TransitionOff, menu.ScreenState);
            // After a further second the exit screen is fully on with alpha 1, and the menu is
            // hidden.
            f.Step(1);
            Assert.Equal(ScreenState.Active, exit.ScreenState);
            Assert.Equal(1f, exit.TransitionAlpha);
            Assert.Equal(ScreenState.Hidden, menu.ScreenState);

            // An exiting screen stays in the manager while it transitions off and is removed once
            // done, which makes the menu active again.
            exit.ExitScreen();
            f.Step(0.1);
            Assert.Equal(ScreenState.TransitionOff, exit.ScreenState);
            Assert.Contains(exit, f.Manager.GetScreens());
            f.Step(1);
            Assert.DoesNotContain(exit, f.Manager.GetScreens());
            Assert.Equal(ScreenState.Active, menu.ScreenState);
        }

        [Fact]
        public void OptionsAreSavedAndReadBackAndAnUnknownKeyNameKeepsTheBinding()
        {
            var game = f.Game;
            AudioManager.MusicVolume = 0.25f;
            AudioManager.SoundsVolume = 0.75f;
            game.PlayerName = "Anne";
            game.ControlKeyLeft = Keys.A;
            // Fire bindings are an array, and slot 1 is saved and restored like the single keys.
            game.ControlKeyFire[1] = Keys.X;
            game.SaveOptions();

            AudioManager.MusicVolume = 1f;
            AudioManager.SoundsVolume = 1f;
            game.PlayerName = "other";
            game.ControlKeyLeft = Keys.Left;
            game.ControlKeyFire[1] = Keys.Z;
            game.LoadOptions();

            Assert.Equal(0.25f, AudioManager.MusicVolume);
            Assert.Equal(0.75f, AudioManager.SoundsVolume);
            Assert.Equal("Anne", game.PlayerName);
            Assert.Equal(Keys.A, game.ControlKeyLeft);
            Assert.Equal(Keys.X, game.ControlKeyFire[1]);

            // A hand-written file gives the line order: music, sounds, name, then key names
            // starting with left and right. The unknown name on the left line keeps the current A,
            // while D on the next line sets right.
            using (var store = geoGineLEGame.GetUserStore())
            using (var writer = new StreamWriter(store.CreateFile("Options.dat")))
                writer.Write("0.5\n0.5\nBob\nNoSuchKey\nD\nUp\nDown\nSpace\nLControl\n");
            game.LoadOptions();
            Assert.Equal(Keys.A, game.ControlKeyLeft);
            Assert.Equal(Keys.D, game.ControlKeyRight);
            Assert.Equal("Bob", game.PlayerName);
        }

        [Fact]
        public void ContentIsCachedByNameAndReadAgainOnceDisposed()
        {
            var content = f.Game.Content;
            // A second load by the same name returns the cached instance; once that instance is
            // disposed, the next load reads a fresh 4-pixel-wide texture and caches it in turn.
            Texture2D first = content.Load<Texture2D>("textures/ui/black");
            Assert.Same(first, content.Load<Texture2D>("textures/ui/black"));

            first.Dispose();
            Texture2D again = content.Load<Texture2D>("textures/ui/black");
            Assert.NotSame(first, again);
            Assert.False(again.IsDisposed);
            Assert.Equal(4, again.Width);
            Assert.Same(again, content.Load<Texture2D>("textures/ui/black"));
        }

        [Fact]
        public void ABackgroundThatClosesLeavesItsPictureToTheScreenThatSharesIt()
        {
            f.ResetToMainMenu();
            // A second background on the same picture is opened and closed; once it is gone, the
            // first must still draw its colour, so closing one screen must not dispose a texture
            // the other still uses.
            BackgroundScreen second = new BackgroundScreen(Texts.T("MainMenuBackground"));
            f.Manager.AddScreen(second);
            second.ExitScreen();
            f.StepUntil(() => !f.Manager.GetScreens().Contains(second), 3);
            f.Step(1);
            Assert.Equal(new Color(0x1b, 0x4f, 0x72), f.Draw()[5]);
        }
    }

    /// <summary>
    /// A start of its own, outside the shared game's collection, so only one game lives at a time.
    /// </summary>
    public class RestartTests
    {
        [Fact]
        public void AKeySavedInTheOptionsOutlastsTheConfigurationDefaultsAtTheNextStart()
        {
            // Removing the user store means only the options saved below exist when the game
            // starts.
            using (var store = geoGineLEGame.GetUserStore())
                store.Remove();
            using (var game = new Pirates2DGame())
            {
                game.ControlKeyLeft = Keys.A;
                game.SaveOptions();
                // Running one frame performs the start-up that applies configuration defaults; the
                // saved left key must win over them, while right keeps the default Right.
                game.RunOneFrame();
                Assert.Equal(Keys.A, game.ControlKeyLeft);
                Assert.Equal(Keys.Right, game.ControlKeyRight);
            }
        }
    }
}
