/*
 * Drives the main menu and the screens it opens through a shared GameFixture, feeding key presses
 * and mouse positions and then stepping game time so screen transitions finish before asserting
 * what sits on top. Each test starts from a reset main menu and chooses an entry by counting Down
 * presses from the top. It then checks both the visible result and what survives a reload of the
 * saved options or high scores.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using sydedor.geoGineLE;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Puts the class in the Game test collection, whose classes xUnit runs one after another, so
    /// they can share the one GameFixture the constructor receives.
    /// </summary>
    [Collection("Game")]
    public class MenuTests
    {
        private readonly GameFixture f;

        public MenuTests(GameFixture fixture)
        {
            f = fixture;
            // Each test here starts from the main menu with the cursor on the first entry, which
            // the Down counts in Choose and the wrap-around checks rely on.
            f.ResetToMainMenu();
        }

        /// <summary>
        /// Moves down the main menu the given number of entries and selects.
        /// </summary>
        private void Choose(int downs)
        {
            for (int i = 0; i < downs; i++)
                f.Press(Keys.Down);
            f.Press(Keys.Enter);
            // One second of game time lets the chosen screen finish transitioning on before
            // callers look for it; Choose(2), for example, presses Down twice and lands on
            // Options.
            f.Step(1);
        }

        [Fact]
        public void UpAndDownWrapAroundAndTheMouseSelectsTheEntryUnderIt()
        {
            // Up from the first entry wraps to the last one, Exit.
            f.Press(Keys.Up);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.NotNull(f.Top<ExitScreen>());

            f.ResetToMainMenu();
            // Up then Down comes back to the first entry, New game, which opens the difficulty
            // choice.
            f.Press(Keys.Up);
            f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.NotNull(f.Top<DifficultyScreen>());

            f.ResetToMainMenu();
            f.Draw();
            // The point works out to (512, 350), which the assertion below expects to lie over the
            // third entry, Options; the short step lets the menu see the mouse before Enter.
            Microsoft.Xna.Framework.Input.Mouse.SetPosition(512, 190 + 2 * 70 + 20);
            f.Step(0.1);
            f.Press(Keys.Enter);
            f.Step(1);
            // The mouse goes back to the corner so later tests sharing the fixture do not start
            // over an entry.
            Mouse.SetPosition(0, 0);
            Assert.NotNull(f.Top<OptionsScreen>());
        }

        [Fact]
        public void OptionsEditTheNameSetTheVolumesAndAreSavedOnLeaving()
        {
            f.Game.PlayerName = "Al";
            Choose(2);
            OptionsScreen options = f.Top<OptionsScreen>();
            MenuEntry name = GameFixture.Entries(options)[0];

            // Enter starts editing "Al". X without Shift appends a lowercase x, and the two Lefts
            // put the cursor after the A. Back removes that A, and Shift+B inserts a capital B
            // there, giving "Blx".
            f.Press(Keys.Enter);
            f.Press(Keys.X);
            f.Press(Keys.Left);
            f.Press(Keys.Left);
            f.Press(Keys.Back);
            f.Press(Keys.LeftShift, Keys.B);
            Assert.Equal("Name: Blx", name.Text);
            // The edit reaches the game's player name as it happens, before the screen is left.
            Assert.Equal("Blx", f.Game.PlayerName);

            // Volumes are pinned first so the step shows: one Left takes music from 0.5 to 0.4375
            // and one Right takes sounds to 0.5625, a step of 0.0625 each.
            AudioManager.MusicVolume = 0.5f;
            AudioManager.SoundsVolume = 0.5f;
            f.Press(Keys.Down);
            f.Press(Keys.Left);
            f.Press(Keys.Down);
            f.Press(Keys.Right);
            Assert.Equal(0.4375f, AudioManager.MusicVolume, 3);
            Assert.Equal(0.5625f, AudioManager.SoundsVolume, 3);

            f.Press(Keys.Escape);
            f.Step(1);
            Assert.NotNull(f.Top<MainMenuScreen>());
            Assert.Null(f.Top<OptionsScreen>());

            // Overwriting the in-memory values and reloading shows that leaving with Escape wrote
            // them to storage.
            f.Game.PlayerName = "other";
            AudioManager.MusicVolume = 1f;
            f.Game.LoadOptions();
            Assert.Equal("Blx", f.Game.PlayerName);
            Assert.Equal(0.4375f, AudioManager.MusicVolume, 3);
        }

        [Fact]
        public void ControlsRebindByCaptureEscapeCancelsAndBackReturnsToOptions()
        {
            f.Game.ControlKeyLeft = Keys.Left;
            f.Game.ControlKeyRight = Keys.Right;
            // Three Downs from the name entry pass the two volume entries and reach the entry that
            // opens the controls screen.
            Choose(2);
            f.Press(Keys.Down);
            f.Press(Keys.Down);
            f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(1);
            ControlsScreen controls = f.Top<ControlsScreen>();
            Assert.NotNull(controls);

            // Enter on the first binding starts a capture, and the next key pressed, A, becomes
            // the left binding.
            f.Press(Keys.Enter);
            f.Press(Keys.A);
            Assert.Equal(Keys.A, f.Game.ControlKeyLeft);
            // The entry's Text holds only the label, and the key name is looked up from the
            // entry's Value, so the two together read "Left: A".
            Assert.Equal("Left: A", GameFixture.Entries(controls)[0].Text + welmeLor.Input.FindKey((Keys)GameFixture.Entries(controls)[0].Value).Name);

            // A capture started on the Right entry and cancelled with Escape leaves the binding as
            // Right and keeps the controls screen on top.
            f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Press(Keys.Escape);
            f.Step(0.1);
            Assert.Equal(Keys.Right, f.Game.ControlKeyRight);
            Assert.Same(controls, f.Top<GameScreen>());

            // Four more Downs from the Right entry reach the entry that closes the screen, after
            // which Options is the active screen.
            for (int i = 0; i < 4; i++)
                f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.Null(f.Top<ControlsScreen>());
            Assert.Same(f.Top<OptionsScreen>(), f.Top<GameScreen>(s => s.IsActive));

            // Reloading brings back A, so the capture saved the options; the in-memory binding is
            // then set back to Left for later tests, while the saved file still holds A.
            f.Game.ControlKeyLeft = Keys.Left;
            f.Game.LoadOptions();
            Assert.Equal(Keys.A, f.Game.ControlKeyLeft);
            f.Game.ControlKeyLeft = Keys.Left;
        }

        [Fact]
        public void HighScoreShowsTheTableAndAKeyReturnsToTheMainMenu()
        {
            Choose(3);
            HighScoreScreen scores = f.Top<HighScoreScreen>();
            Assert.NotNull(scores);
            // The table holds ten rows, and drawing once exercises its rendering.
            Assert.Equal(10, HighScoreScreen.highScore.Count);
            f.Draw();

            // Any key, Space here, leaves the table for the main menu.
            f.Press(Keys.Space);
            f.Step(1);
            Assert.Null(f.Top<HighScoreScreen>());
            Assert.NotNull(f.Top<MainMenuScreen>());
        }

        [Fact]
        public void HelpAndAboutShowTheirPictureUntilAKey()
        {
            // Entries 1 and 4, Help and About, open the same kind of picture screen, which
            // replaces the main menu rather than covering it.
            foreach (int entry in new[] { 1, 4 })
            {
                f.ResetToMainMenu();
                Choose(entry);
                Assert.NotNull(f.Top<PhaseScreen>());
                Assert.Null(f.Top<MainMenuScreen>());
                // A hand-built input state carries Enter in the first keyboard slot and a released
                // touch, and goes straight to HandleInput instead of through the fixture's Press.
                InputState input = new InputState();
                input.CurrentKeyboardStates[0] = new KeyboardState(Keys.Enter);
                input.TouchState = new TouchCollection(new[] { new TouchLocation(1, TouchLocationState.Released, Vector2.Zero) });
                f.Top<PhaseScreen>().HandleInput(input);
                f.Step(1);
                Assert.Null(f.Top<PhaseScreen>());
                // Closing the picture brings the main menu back exactly once.
                Assert.Single(f.Manager.GetScreens().OfType<MainMenuScreen>());
            }
        }

        [Fact]
        public void ExitNoReturnsToTheMainMenuAndYesSavesTheHighScoresAndQuits()
        {
            Choose(5);
            Assert.NotNull(f.Top<ExitScreen>());
            // Down moves from Yes to No, so Enter declines and the exit screen closes back to the
            // menu.
            f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.Null(f.Top<ExitScreen>());
            Assert.NotNull(f.Top<MainMenuScreen>());

            // Deleting the score file first means its presence afterwards can only come from the
            // Yes path.
            using (var store = geoGineLEGame.GetUserStore())
                if (store.FileExists("highscores.txt"))
                    store.DeleteFile("highscores.txt");
            HighScoreScreen.HighScoreChanged();
            // The framework's private exit flag is reached by reflection and cleared first, so
            // finding it set afterwards shows that Yes asked the game to quit.
            var shouldExit = typeof(Microsoft.Xna.Framework.Game).GetField("_shouldExit", BindingFlags.NonPublic | BindingFlags.Instance);
            shouldExit.SetValue(f.Game, false);
            Choose(5);
            f.Press(Keys.Enter);
            f.Step(1);
            using (var store = geoGineLEGame.GetUserStore())
                Assert.True(store.FileExists("highscores.txt"));
            Assert.True((bool)shouldExit.GetValue(f.Game));
        }
    }
}
