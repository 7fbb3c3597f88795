/*
 * Plays the shared game through the fixture's screen manager. Each test starts a fresh game with
 * NewGame and places enemies or bonuses near the player. It then presses or holds keys, advances
 * time, and checks the GameplayScreen's state, and in places the drawn pixels. Private members are
 * reached by reflection. Every test of the collection drives the same game and phase data, so
 * tests reset the key binding, bonus probability, explosion values and boss mode they change.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using sydedor.geoGineLE;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The collection hands this class the single GameFixture, and its tests run one after another.
    /// </summary>
    [Collection("Game")]
    public class GameplayTests
    {
        private readonly GameFixture f;
        /// <summary>
        /// Each test sets this from NewGame; Enemy and Touch read it.
        /// </summary>
        private GameplayScreen gp;

        public GameplayTests(GameFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// An enemy of the store, placed relative to the player and held still there.
        /// </summary>
        private EntityComponent Enemy(string name, float dx, float dy = 0)
        {
            // The enemy is made from the entity store by name, at an offset from the player.
            // Adding it to EnemyComponents puts it into play.
            EntityComponent enemy = gp.CreateEntity(name, gp.PlayerComponent.Position + new Vector3(dx, dy, 0));
            gp.EnemyComponents.Add(enemy);
            return enemy;
        }

        [Fact]
        public void TheChosenDifficultyReachesTheGameAndBackReturnsToTheMainMenu()
        {
            // NewGame(2) presses Down twice on the difficulty menu. The screen must then hold row
            // 2's EnemyDifficulty from the configuration.
            gp = f.NewGame(2);
            Assert.Equal(2, gp.Difficulty);
            Assert.Equal(f.Manager.Configuration.EnemyDifficulties[2].EntityMaxSpeed, gp.EnemyDifficulty.EntityMaxSpeed);

            f.ResetToMainMenu();
            f.Press(Keys.Enter);
            f.Step(1);
            // Three Downs select the row after the three difficulty rows, and Enter there must
            // lead back to the main menu.
            for (int i = 0; i < 3; i++)
                f.Press(Keys.Down);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.NotNull(f.Top<MainMenuScreen>());
            Assert.Null(f.Top<DifficultyScreen>());
        }

        [Fact]
        public void TheCameraScrollsAndTheShipMovesByTheBoundKeys()
        {
            gp = f.NewGame(0);
            float camera = gp.CameraPos.X;
            f.Step(1);
            // Within one second, the camera must scroll more than 50 units without input. The
            // failure message lists the screens and their states.
            Assert.True(gp.CameraPos.X > camera + 50, $"camera {camera} -> {gp.CameraPos.X}, screens " + string.Join(",", f.Manager.GetScreens().Select(x => x.GetType().Name + ":" + x.ScreenState)) + $" phase {gp.GamePhasesPassed}");

            // Positions are taken relative to the camera, so the scroll does not count as the
            // ship's own movement.
            Vector3 before = gp.PlayerComponent.Position - gp.CameraPos;
            f.Hold(0.5, Keys.Right, Keys.Down);
            Vector3 after = gp.PlayerComponent.Position - gp.CameraPos;
            Assert.True(after.X > before.X + 20, $"{before} -> {after} v {gp.PlayerComponent.Velocity} h {gp.PlayerComponent.Health} lifes {gp.Lifes}");
            Assert.True(after.Y > before.Y + 20);

            // Left is rebound to A, and A alone must move the ship left. The binding is set back
            // afterwards because the game is shared.
            f.Game.ControlKeyLeft = Keys.A;
            f.Hold(0.5, Keys.A);
            Assert.True((gp.PlayerComponent.Position - gp.CameraPos).X < after.X - 20);
            f.Game.ControlKeyLeft = Keys.Left;
        }

        [Fact]
        public void AFiredShotDestroysAnEnemyAndAddsItsScoreAndMoney()
        {
            gp = f.NewGame(0);
            EntityComponent frigate = Enemy("Frigate", 200);
            int cannon = gp.PlayerComponent.GetNumberOfMunition("Cannon");

            // StepUntil calls this every 0.1 s. Each call holds fire for 0.1 s and then tests the
            // frigate's health, and the test fails after 10 s with the diagnostic message.
            f.StepUntil(() => { f.Hold(0.1, Keys.Space); return frigate.Health <= 0; }, 10, () => $"frigate {frigate.Position - gp.PlayerComponent.Position} health {frigate.Health} cannon {gp.PlayerComponent.GetNumberOfMunition("Cannon")} weapon {gp.PlayerComponent.CurrentWeapon[8]?.Name} fire {f.Game.ControlKeyFire[0]} player {gp.PlayerComponent.Position - gp.CameraPos} v {frigate.Velocity}");

            Assert.True(gp.PlayerComponent.GetNumberOfMunition("Cannon") < cannon);
            // The score for a kill is the entity's score times the difficulty's multiplier. Score
            // and money only need to reach at least that.
            float kill = frigate.Entity.Score * gp.EnemyDifficulty.EntityScore;
            Assert.True(gp.Score >= kill, "score " + gp.Score);
            Assert.True(gp.Money >= frigate.Entity.Money * gp.EnemyDifficulty.EntityMoney);
            // The frigate is waited for, not expected to leave EnemyComponents in the frame its
            // health runs out.
            f.StepUntil(() => !gp.EnemyComponents.Contains(frigate));
        }

        [Fact]
        public void AnEnemyThatDropsABonusStillExplodes()
        {
            gp = f.NewGame(0);
            EntityComponent frigate = Enemy("Frigate", 40);
            int treasure = Array.FindIndex(gp.CurrentPhase.Bonuses, b => b.BonusName == "Treasure");
            float probability = gp.CurrentPhase.Bonuses[treasure].DeathProbability;
            int bonuses = gp.BonusComponents.Count;
            // A probability of 1 makes the treasure drop on death. Range 200, with the frigate 40
            // away, puts the player in the blast. The finally block resets these values even if
            // Destroy throws.
            gp.CurrentPhase.Bonuses[treasure].DeathProbability = 1;
            frigate.Entity.ExplosionRange = 200;
            frigate.Entity.ExplosionEnergy = 40;
            try
            {
                frigate.Destroy();
            }
            finally
            {
                gp.CurrentPhase.Bonuses[treasure].DeathProbability = probability;
                frigate.Entity.ExplosionRange = 0;
                frigate.Entity.ExplosionEnergy = 0;
            }
            // One more bonus and a damaged player show that the drop did not replace the
            // explosion.
            Assert.Equal(bonuses + 1, gp.BonusComponents.Count);
            Assert.True(gp.PlayerComponent.Health < gp.PlayerComponent.Entity.Health, "health " + gp.PlayerComponent.Health);
        }

        [Fact]
        public void TheWeaponSwitchKeyChangesTheWeaponAndFire2FiresItsOwn()
        {
            gp = f.NewGame(0);
            // The bonus is placed on the player, so it is picked up within 0.2 s. It must select
            // DoubleCannon with 30 shots.
            gp.AddBonus("DoubleCannon", gp.PlayerComponent.Position);
            f.Step(0.2);
            Assert.Equal("DoubleCannon", gp.PlayerComponent.CurrentWeapon[8].Name);
            Assert.Equal(30, gp.PlayerComponent.GetNumberOfMunition("DoubleCannon"));

            // Q is the weapon switch key under the current bindings, and it must go back to the
            // plain cannon.
            f.Hold(0.1, Keys.Q);
            Assert.Equal("Cannon", gp.PlayerComponent.CurrentWeapon[8].Name);

            int mortar = gp.PlayerComponent.GetNumberOfMunition("Mortar");
            // LeftControl fires the second weapon, which must use one mortar shot.
            f.Hold(0.1, Keys.LeftControl);
            Assert.Equal(mortar - 1, gp.PlayerComponent.GetNumberOfMunition("Mortar"));

            // The musket's aim cursor stays set without taking a texture reference each frame.
            var cursor = (SpriteComponent)typeof(GameplayScreen).GetField("UIAimCursor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gp);
            Sprite aim = cursor.Sprite;
            // The sheet's Tag holds its reference count as an int. If the count is unchanged after
            // half a second, the cursor took no new references while being updated.
            int references = (int)aim.SpriteSheet.Tag;
            f.Step(0.5);
            Assert.Same(aim, cursor.Sprite);
            Assert.Equal(references, (int)aim.SpriteSheet.Tag);

            // Another ship's entity brings its own weapons' munition.
            EntityComponent frigate = Enemy("Frigate", 600);
            gp.PlayerComponent.Entity = frigate.Entity;
            // The munition array is resized to the new entity's number of weapons.
            Assert.Equal(frigate.Entity.NumMunition.Length, gp.PlayerComponent.Munition.Length);
        }

        [Fact]
        public void BonusesPickedUpChangeLivesHealthScoreAndMoney()
        {
            gp = f.NewGame(0);
            int lifes = gp.Lifes;
            // Health starts at 40. After both pickups the test expects one more life, 90 health,
            // 100 score and 400 money.
            gp.PlayerComponent.Health = 40;
            gp.AddBonus("ExtraLife", gp.PlayerComponent.Position);
            gp.AddBonus("Treasure", gp.PlayerComponent.Position);
            f.Step(0.2);
            Assert.Equal(lifes + 1, gp.Lifes);
            Assert.Equal(90, gp.PlayerComponent.Health);
            Assert.Equal(100, gp.Score);
            Assert.Equal(400, gp.Money);
            // No bonus remains on the player's spot, so both were removed on pickup.
            Assert.DoesNotContain(gp.BonusComponents, b => b.Position == gp.PlayerComponent.Position);

            // A phase's bonuses are spread among themselves, leaving those already in play.
            var earlier = gp.BonusComponents.Select(b => b.Position).ToList();
            // CreateBonuses is private, so it is called three times through reflection. The
            // earlier bonuses must keep their places and positions at the front of the list.
            var createBonuses = typeof(GameplayScreen).GetMethod("CreateBonuses", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < 3; i++)
                createBonuses.Invoke(gp, null);
            Assert.Equal(earlier, gp.BonusComponents.Take(earlier.Count).Select(b => b.Position));
        }

        [Fact]
        public void TheHudTakesTouchesOnItsIconsAndShowsTheWeaponStrip()
        {
            gp = f.NewGame(0);
            var strip = (IconListComponent)gp.GameUIComponent.FindControl("ILWeapons");
            // Every icon is moved to a marker position first. Drawing must then lay out each
            // enabled icon again, away from the marker.
            foreach (SpriteComponent icon in strip.Icons)
                icon.Position = new Vector3(-1);
            f.Draw();
            Assert.All(strip.Icons.Where(i => i.Enabled), i => Assert.NotEqual(new Vector3(-1), i.Position));

            strip.SelectedIcon = 2;
            // A touch at (760, 720) must leave the selection at 2.
            Touch(new TouchLocation(5, TouchLocationState.Pressed, new Vector2(760, 720)));
            Assert.Equal(2, strip.SelectedIcon);

            // The touch pressed at (990, 24) is taken by the HUD and listed in UITouchIds.
            // Releasing it elsewhere drops it without pausing. Pressing and releasing at the same
            // point opens the PauseScreen after a step.
            Touch(new TouchLocation(6, TouchLocationState.Pressed, new Vector2(990, 24)));
            Assert.Contains(6, gp.UITouchIds);
            Touch(new TouchLocation(6, TouchLocationState.Released, new Vector2(500, 300)));
            Assert.DoesNotContain(6, gp.UITouchIds);
            Assert.Null(f.Top<PauseScreen>());
            Touch(new TouchLocation(7, TouchLocationState.Pressed, new Vector2(990, 24)));
            Assert.Contains(7, gp.UITouchIds);
            Touch(new TouchLocation(7, TouchLocationState.Released, new Vector2(990, 24)));
            f.Step(0.1);
            Assert.NotNull(f.Top<PauseScreen>());

            // The island is built with null arguments; Update and Remove must still run without
            // throwing.
            IslandComponent bare = new IslandComponent(f.Game, gp, null, null, null, 0);
            bare.Update(gp.GameTime);
            bare.Remove();
        }

        [Fact]
        public void SpritesShareTheirSheetWhenCopiedAndDrawAtTheirScale()
        {
            gp = f.NewGame(0);
            var store = (SpriteStore)typeof(GameplayScreen).GetField("spriteStore", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gp);
            Sprite cursor = store["cursor"];
            int references = (int)cursor.SpriteSheet.Tag;
            Sprite copy = new Sprite(cursor);
            Assert.Same(cursor.SpriteSheet, copy.SpriteSheet);
            // The copy constructor shares the sheet and adds exactly one reference.
            Assert.Equal(references + 1, (int)cursor.SpriteSheet.Tag);
            copy.Release();
            cursor.Release();
            cursor.Dispose();
            // Both references are released and the sprite disposed. A later lookup in the store
            // must still give a sheet that is not disposed.
            Assert.False(store["cursor"].SpriteSheet.IsDisposed, "a disposed sheet is read again");

            GraphicsDevice device = f.Game.GraphicsDevice;
            Texture2D white = new Texture2D(device, 4, 4);
            white.SetData(Enumerable.Repeat(Color.White, 16).ToArray());
            // This 4×4 white image is drawn at scale 2, so it should cover 8×8 = 64 pixels. On the
            // cleared 32×32 target, those 64 pixels are the only white ones.
            Sprite doubled = new Sprite(white, new Point(1, 1), Vector3.Zero, 0, 2, false, false, TimeSpan.Zero, new BoundingBox(), 0, 0, Sprite.Effects.None);
            using (RenderTarget2D target = new RenderTarget2D(device, 32, 32))
            {
                device.SetRenderTarget(target);
                device.Clear(Color.Black);
                f.Manager.SpriteBatch.Begin();
                doubled.Draw(f.Manager.SpriteBatch, new Vector3(4, 4, 0));
                f.Manager.SpriteBatch.End();
                device.SetRenderTarget(null);
                Color[] pixels = new Color[32 * 32];
                target.GetData(pixels);
                Assert.Equal(8 * 8, pixels.Count(p => p == Color.White));
            }
            white.Dispose();
        }

        /// <summary>
        /// One touch goes straight to the gameplay screen's HandleInput, with a fresh InputState,
        /// bypassing the screen manager.
        /// </summary>
        private void Touch(TouchLocation touch)
        {
            InputState input = new InputState();
            input.TouchState = new TouchCollection(new[] { touch });
            gp.HandleInput(input);
        }

        [Fact]
        public void ThePhaseEndsWithItsPhaseScreenAndTheNextPhaseContinues()
        {
            gp = f.NewGame(0);
            // The test waits up to 20 s for the first phase to end. While its phase screen shows,
            // no phase counts as passed and the gameplay screen stops updating.
            f.StepUntil(() => f.Top<PhaseScreen>() != null, 20);
            Assert.Equal(0, gp.GamePhasesPassed);
            Assert.False(gp.IsUpdating);
            f.Step(1);
            Color[] picture = f.Draw();
            // One pixel is compared with the expected colour: x 5, y 700 of the 1024-pixel-wide
            // picture, at index 1024 × 700 + 5.
            Assert.Equal(new Color(0x4d, 0x56, 0x56), picture[1024 * 700 + 5]);

            f.Press(Keys.Enter);
            f.Step(1);
            // Enter closes the phase screen. Play must resume in Phases[1], which has two bosses.
            Assert.Equal(1, gp.GamePhasesPassed);
            Assert.Same(gp.Phases[1], gp.CurrentPhase);
            Assert.True(gp.IsUpdating);
            Assert.Equal(2, gp.CurrentPhase.Bosses.Count);
        }

        [Fact]
        public void BossesInSequenceComeOneByOneTheirEndEndsThePhaseAndTheLastPhaseEndsWithTheOutro()
        {
            gp = f.NewGame(0);
            f.StepUntil(() => f.Top<PhaseScreen>() != null, 20);
            f.Press(Keys.Enter);
            f.Step(0.1);
            // In sequence mode only the first boss is in play. Its destruction makes CurrentBoss 1
            // and brings in the second boss at the first one's position.
            var bosses = gp.CurrentPhase.Bosses.Cast<EntityComponent>().ToList();
            Assert.Contains(bosses[0], gp.EnemyComponents);
            Assert.DoesNotContain(bosses[1], gp.EnemyComponents);

            bosses[0].Destroy();
            Assert.Equal(1, gp.CurrentBoss);
            Assert.Contains(bosses[1], gp.EnemyComponents);
            Assert.Equal(bosses[0].Position, bosses[1].Position);
            bosses[1].Destroy();
            Assert.Equal(2, gp.CurrentBoss);

            f.Step(1);
            // After the last boss, the phase screen does not appear at once, but it must appear
            // within 2 s.
            Assert.Null(f.Top<PhaseScreen>());
            f.StepUntil(() => f.Top<PhaseScreen>() != null, 2);
            f.Press(Keys.Enter);
            f.Step(0.1);
            Assert.Equal(2, gp.GamePhasesPassed);
            // The camera has passed both phase lengths added together, so the phases are laid out
            // one after another.
            Assert.True(gp.CameraPos.X >= gp.Phases[0].Length + gp.Phases[1].Length, "the second level starts after the first");

            // A score above first place means the end of the last phase must lead, through its
            // phase screen, to the high score screen.
            gp.Score = HighScoreScreen.highScore[0].Value + 1;
            f.StepUntil(() => f.Top<PhaseScreen>() != null, 30);
            Assert.True(gp.IsGameOver);
            f.Step(1);
            Assert.Equal(new Color(0x7e, 0x51, 0x09), f.Draw()[1024 * 700 + 5]);
            f.Press(Keys.Enter);
            f.Step(1);
            Assert.NotNull(f.Top<HighScoreScreen>());
        }

        [Fact]
        public void BossesInParallelAreAllInPlayAndEachEndCounts()
        {
            gp = f.NewGame(0);
            // Parallel mode is set on the second phase before it starts. The bosses are destroyed
            // in reverse order, and each still raises CurrentBoss by one. Sequence mode is put
            // back for the other tests.
            gp.Phases[1].BossMode = GamePhase.BossModes.Parallel;
            f.StepUntil(() => f.Top<PhaseScreen>() != null, 20);
            f.Press(Keys.Enter);
            f.Step(0.1);
            var bosses = gp.CurrentPhase.Bosses.Cast<EntityComponent>().ToList();
            Assert.All(bosses, b => Assert.Contains(b, gp.EnemyComponents));
            bosses[1].Destroy();
            Assert.Equal(1, gp.CurrentBoss);
            bosses[0].Destroy();
            Assert.Equal(2, gp.CurrentBoss);
            gp.Phases[1].BossMode = GamePhase.BossModes.Sequence;
        }

        [Fact]
        public void ShotsDamageThroughTheShieldAndNoHealthDestroys()
        {
            gp = f.NewGame(0);
            EntityComponent player = gp.PlayerComponent;
            EntityComponent frigate = Enemy("Frigate", 300);
            // A hit's damage is the weapon's shot energy times the difficulty multiplier. The
            // player starts at 100 health.
            float energy = frigate.WeaponStore["EnemyCannon"].ShotEnergy * gp.EnemyDifficulty.WeaponShotEnergy;

            f.StepUntil(() => player.Health < 100, 3);
            Assert.Equal(100 - energy, player.Health);

            frigate.OnlyRemove();
            frigate = Enemy("Frigate", 300);
            player.ShieldHealth = 100;
            player.ShieldEfficiency = 0.5f;
            player.ShieldTimeLimit = TimeSpan.MaxValue;
            f.StepUntil(() => player.Health < 100 - energy, 3);
            // With shield efficiency 0.5, the second hit takes half of its energy from health and
            // the other half, truncated to an int, from the shield. If energy were 10, health
            // would go from 90 to 85 and the shield to 95.
            Assert.Equal(100 - energy * 1.5f, player.Health);
            Assert.Equal(100 - (int)(energy * 0.5f), player.ShieldHealth);

            // With one health point left, a single shot must destroy the frigate and take it out
            // of play.
            frigate.Health = 1;
            f.StepUntil(() => { f.Hold(0.1, Keys.Space); return !gp.EnemyComponents.Contains(frigate); });
        }

        [Fact]
        public void ScoreAndMoneyBuyOneLifeForEachThresholdReached()
        {
            gp = f.NewGame(0);
            int lifes = gp.Lifes;
            gp.Score = 1999;
            Assert.Equal(lifes, gp.Lifes);
            // 1999 gives no life, and reaching 2000 gives one. Raising the score to 9000 gives one
            // more and sets the next threshold to 10000. Setting money to 1000 gives another.
            gp.Score = 2000;
            Assert.Equal(lifes + 1, gp.Lifes);
            gp.Score = 9000;
            Assert.Equal(lifes + 2, gp.Lifes);
            Assert.Equal(10000, gp.nextScoreToLife);
            gp.Money = 1000;
            Assert.Equal(lifes + 3, gp.Lifes);
        }

        [Fact]
        public void LosingTheLastLifeShowsGameOverAndEntersTheHighScores()
        {
            gp = f.NewGame(0);
            // The name set here must appear in the high score table together with the final score.
            f.Game.PlayerName = "Captain";
            int score = HighScoreScreen.highScore[0].Value + 1;
            gp.Score = score;
            gp.Lifes = 1;
            // With one life left, destroying the player must bring lives to 0, end the game and
            // show the "Game over" text.
            gp.PlayerComponent.Destroy();
            f.StepUntil(() => gp.IsGameOver, 3);
            Assert.Equal(0, gp.Lifes);
            Assert.Contains(f.Game.Components.OfType<TextDisplayComponent>(), t => t.Text == "Game over");

            f.Step(0.5);
            Assert.Contains(new System.Collections.Generic.KeyValuePair<string, int>("Captain", score), HighScoreScreen.highScore);
            f.StepUntil(() => f.Top<HighScoreScreen>() != null, 5);
            f.Step(1);
            // After the high score screen opens, the gameplay screen, its text displays and its
            // islands among the static colliders must all be gone.
            Assert.Null(f.Manager.GetGameplayScreen());
            Assert.Empty(f.Game.Components.OfType<TextDisplayComponent>());
            Assert.DoesNotContain(Collisions.StaticColliders, c => c is IslandComponent);
        }
    }
}
