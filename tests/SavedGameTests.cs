/*
 * Checks that a game in progress survives being paused, left for the main menu and brought back,
 * and that damaged save files are thrown away. Tests start gameplay through the fixture, press
 * keys and step time, then compare the live GameplayScreen with what comes back from isolated
 * storage. Reflection reaches state that is private. The screen-stack test ends by resetting the
 * fixture's main menu, since it empties the manager.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using sydedor.geoGineLE;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the Game collection's fixture, so these tests run one at a time with the other menu
    /// and start tests.
    /// </summary>
    [Collection("Game")]
    public class SavedGameTests
    {
        private readonly GameFixture f;

        public SavedGameTests(GameFixture fixture)
        {
            // Unlike the menu tests, the constructor does not reset the menu; each test starts its
            // own game or builds its own stack.
            f = fixture;
        }

        private bool ResumeOffered()
        {
            // A saved game counts as offered when the main menu lists an entry with exactly this
            // text.
            return GameFixture.Entries(f.Top<MainMenuScreen>()).Any(e => e.Text == "Resume game");
        }

        [Fact]
        public void PauseThenResumeGivesBackTheComponentsAndTheGame()
        {
            GameplayScreen gp = f.NewGame(1);
            // A component that is enabled but hidden shows that pausing switches components off
            // and resuming restores each one's earlier Visible value instead of forcing it on.
            TextDisplayComponent text = new TextDisplayComponent(f.Game, f.Manager.Font) { Text = "", Enabled = true, Visible = false };
            f.Game.Components.Add(text);

            // The Sea sound instance is playing in a running game and must pause and resume along
            // with it.
            var sea = AudioManager.Instance["Sea"].SoundInstance;
            Assert.Equal(SoundState.Playing, sea.State);

            f.Press(Keys.Escape);
            f.Step(1);
            Assert.NotNull(f.Top<PauseScreen>());
            Assert.False(gp.IsUpdating);
            Assert.Equal(SoundState.Paused, sea.State);
            Assert.False(text.Enabled);
            // Stepping a second while paused must leave the camera where it was; after resuming, a
            // second's step moves it forward.
            float camera = gp.CameraPos.X;
            f.Step(1);
            Assert.Equal(camera, gp.CameraPos.X);

            f.Press(Keys.Enter);
            f.Step(1);
            Assert.Null(f.Top<PauseScreen>());
            Assert.Same(gp, f.Top<GameScreen>());
            Assert.True(gp.IsUpdating);
            Assert.Equal(SoundState.Playing, sea.State);
            Assert.True(text.Enabled);
            Assert.False(text.Visible);
            f.Step(1);
            Assert.True(gp.CameraPos.X > camera);
            // The component is removed because the game and its component list are shared with
            // later tests.
            f.Game.Components.Remove(text);
        }

        [Fact]
        public void OptionsFromThePauseMenuReturnToIt()
        {
            GameplayScreen gp = f.NewGame(1);
            f.Press(Keys.Escape);
            f.Step(1);
            // Options is the second pause entry; opening it replaces the pause screen, and Escape
            // from Options brings a pause screen back over the same gameplay.
            f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.NotNull(f.Top<OptionsScreen>());
            Assert.Null(f.Top<PauseScreen>());

            f.Press(Keys.Escape);
            f.Step(1);
            Assert.NotNull(f.Top<PauseScreen>());
            Assert.Same(gp, f.Manager.GetGameplayScreen());

            // A pause menu over a countdown keeps the countdown through Options and back.
            CountdownScreen countdown = new CountdownScreen();
            f.Manager.AddScreen(countdown);
            f.Manager.AddScreen(new PauseScreen(countdown));
            f.Step(1);
            f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(1);
            f.Press(Keys.Escape);
            f.Step(1);
            Assert.NotNull(f.Top<PauseScreen>());
            Assert.Contains(countdown, f.Manager.GetScreens());
            Assert.False(countdown.IsExiting);
        }

        [Fact]
        public void ExitToTheMenuSavesAGameThatResumeGameRestores()
        {
            GameplayScreen gp = f.NewGame(1);
            // Play runs until the first phase ends and its phase screen appears, within 30 seconds
            // of game time; Enter then dismisses it so one phase has passed.
            f.StepUntil(() => f.Top<PhaseScreen>() != null, 30);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.Equal(1, gp.GamePhasesPassed);
            EntryBonusTaken(gp);
            // Distinct values make each restored field checkable; the gun ports are cloned so the
            // later comparison is against a copy taken now.
            gp.Score = 1234;
            gp.Money = 567;
            gp.Lifes = 2;
            gp.PlayerComponent.Health = 61;
            int activeWeapons = gp.PlayerComponent.ActiveWeapons;
            int[] gunPortWeapons = (int[])gp.PlayerComponent.GunPortWeapons.Clone();

            f.Press(Keys.Escape);
            f.Step(1);
            // Two Downs reach the third pause entry, which leaves gameplay for the main menu and
            // saves the game.
            f.Press(Keys.Down);
            f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.Null(f.Manager.GetGameplayScreen());
            Assert.True(ResumeOffered());

            // Clearing the in-memory state before rebuilding the menu shows that the resume offer
            // is read back from storage.
            f.Game.State.Clear();
            f.ResetToMainMenu();
            Assert.True(ResumeOffered());
            // One Down reaches Resume game; after 0.1 s the loading screen is on top, and 1.9 s
            // more lets it finish.
            f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(0.1);
            LoadingScreen loading = f.Top<LoadingScreen>();
            f.Step(1.9);
            // busyTexture is private, so it is read by reflection; it must still be usable after
            // the main menu that came before it is gone.
            var busy = (Microsoft.Xna.Framework.Graphics.Texture2D)typeof(LoadingScreen).GetField("busyTexture", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(loading);
            Assert.False(busy.IsDisposed, "the loading picture outlasts the main menu");
            GameplayScreen resumed = f.Manager.GetGameplayScreen();
            // The restored screen is a new object whose fields match those set before leaving;
            // with one phase passed, the current phase is Phases[1].
            Assert.NotSame(gp, resumed);
            Assert.Equal(1, resumed.Difficulty);
            Assert.Equal(1, resumed.GamePhasesPassed);
            Assert.Same(resumed.Phases[1], resumed.CurrentPhase);
            Assert.Equal(2, resumed.Lifes);
            Assert.Equal(1234, resumed.Score);
            Assert.Equal(567, resumed.Money);
            Assert.Equal(61, resumed.PlayerComponent.Health);
            Assert.Equal(activeWeapons, resumed.PlayerComponent.ActiveWeapons);
            Assert.Equal(gunPortWeapons, resumed.PlayerComponent.GunPortWeapons);

            // After the restored phase screen is dismissed, the entry bonus checks must still
            // hold, with 30 rounds and no leftover bonus in play.
            f.Press(Keys.Enter);
            f.Step(0.2);
            EntryBonusTaken(resumed);
        }

        /// <summary>
        /// The second phase's entry bonus, DoubleCannon, is in the ship's hands and not in play.
        /// </summary>
        private static void EntryBonusTaken(GameplayScreen gp)
        {
            Assert.Equal(30, gp.PlayerComponent.GetNumberOfMunition("DoubleCannon"));
            Assert.Equal("DoubleCannon", gp.PlayerComponent.CurrentWeapon[8].Name);
            Assert.DoesNotContain(Collisions.StaticColliders, c => c is BonusComponent bonus && bonus.Sprite == null);
        }

        [Fact]
        public void ASaveChangedInOneByteIsDiscarded()
        {
            GameplayScreen gp = f.NewGame(1);
            gp.Score = 100;
            f.Game.UpdateGameState();
            f.Game.SaveGameState();
            using (IsolatedStorageFile store = geoGineLEGame.GetUserStore())
            using (IsolatedStorageFileStream file = store.OpenFile("GameState.dat", FileMode.Open))
            {
                // Flipping the low bit of the byte at offset 8, for example 0x41 to 0x40, changes
                // the file in one byte only.
                file.Position = 8;
                int b = file.ReadByte();
                file.Position = 8;
                file.WriteByte((byte)(b ^ 1));
            }

            // With the in-memory state cleared, the menu has to read the file, reject it, drop the
            // game-state key and delete the file.
            f.Game.State.Clear();
            f.ResetToMainMenu();
            Assert.False(ResumeOffered());
            Assert.False(f.Game.State.ContainsKey(geoGineLEGame.GameStateKey));
            using (IsolatedStorageFile store = geoGineLEGame.GetUserStore())
                Assert.False(store.FileExists("GameState.dat"));
        }

        [Fact]
        public void TheScreenStackIsSavedAndRebuiltAndADamagedOneIsDeleted()
        {
            // A stack of a main menu with an exit screen over it is built by hand and written to
            // storage.
            f.Manager.RemoveAllScreens();
            f.Manager.AddScreen(new MainMenuScreen());
            f.Manager.AddScreen(new ExitScreen());
            f.Manager.SerializeState();

            f.Manager.RemoveAllScreens();
            // Reading it back recreates both screens in their original order.
            Assert.True(f.Manager.DeserializeState());
            Assert.Equal(new[] { typeof(MainMenuScreen), typeof(ExitScreen) }, f.Manager.GetScreens().Select(s => s.GetType()));

            // The screen list is overwritten with a name matching no screen type; reading it then
            // fails and every file under ScreenManager is removed.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var writer = new BinaryWriter(store.CreateFile(Path.Combine("ScreenManager", "ScreenList.dat"))))
                writer.Write("NoSuchScreen");
            f.Manager.RemoveAllScreens();
            Assert.False(f.Manager.DeserializeState());
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                Assert.Empty(store.GetFileNames(Path.Combine("ScreenManager", "*")));
            // The fixture's main menu is restored for the tests that follow.
            f.ResetToMainMenu();
        }
    }
}
