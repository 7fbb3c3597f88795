/*
 * Checks engine rules that need no running game. For the collisions, it checks in which order and
 * for which pairs Collisions.Solve reports overlaps, and what DetectAICollision and EnumCollisions
 * skip. It also checks the high score table's entry rules and its storage, and MenuEntry's caret
 * and key capture. Probe is a collider that records each HandleCollision call and can run a
 * handler in the middle of Solve. ProbeEntity is an EntityComponent made without running a
 * constructor, so no game is needed. Collisions holds static lists, so each CollisionsTests
 * instance resets them before its test.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using sydedor.geoGineLE;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Records what it was asked; stands for any collider the engine registers.
    /// </summary>
    class Probe : Collisions.ICollider
    {
        public BoundingBox Bounds { get; set; }
        public bool Visible = true;
        public List<Collisions.ICollider> Hits = new List<Collisions.ICollider>();
        public System.Action<Collisions.ICollider> OnHit;
        /// <summary>
        /// The box is 10 units wide from x, so probes less than 10 apart overlap: Probe(0) spans
        /// 0..10 and Probe(5) spans 5..15. Probe(100) and Probe(1000) meet none of the others.
        /// </summary>
        public Probe(float x) { Bounds = new BoundingBox(new Vector3(x, 0, 0), new Vector3(x + 10, 10, 10)); }
        public bool IsCollision(Collisions.ICollider second) { return Bounds.Intersects(second.Bounds); }
        public bool IsCollisionVisible() { return Visible; }
        /// <summary>
        /// OnHit runs after the hit is recorded, which lets a test register new colliders while
        /// Solve is still looping.
        /// </summary>
        public void HandleCollision(Collisions.ICollider second) { Hits.Add(second); OnHit?.Invoke(second); }
    }

    /// <summary>
    /// An EntityComponent as the collisions see it, made without a game behind it.
    /// </summary>
    class ProbeEntity : EntityComponent
    {
        public List<Collisions.ICollider> Hits;
        /// <summary>
        /// This constructor is never run; Create uses GetUninitializedObject instead, because the
        /// base constructor would need a game and a screen.
        /// </summary>
        ProbeEntity() : base(null, null, null, default, null, null, 0) { }
        public static ProbeEntity Create()
        {
            // GetUninitializedObject runs no constructor and no field initialiser, so Hits must be
            // set by hand on the next line.
            var e = (ProbeEntity)RuntimeHelpers.GetUninitializedObject(typeof(ProbeEntity));
            e.Hits = new List<Collisions.ICollider>();
            return e;
        }
        /// <summary>
        /// All three overrides answer yes and record, so only Solve's own rules decide which pairs
        /// reach HandleCollision.
        /// </summary>
        public override bool IsCollision(Collisions.ICollider second) { return true; }
        public override bool IsCollisionVisible() { return true; }
        public override void HandleCollision(Collisions.ICollider second) { Hits.Add(second); }
    }

    public class CollisionsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this reset runs before every test.
        /// </summary>
        public CollisionsTests()
        {
            Collisions.Init();
            // The static list is emptied as well, so that no static collider from an earlier test
            // takes part.
            Collisions.StaticColliders.Clear();
        }

        [Fact]
        public void SolveTestsDynamicPairsOnceAndDynamicAgainstStaticButNotStaticPairs()
        {
            // Every probe lies between x 0 and 15, so all pairs overlap. The only difference is
            // that hidden answers false to IsCollisionVisible.
            Probe a = new Probe(0), b = new Probe(5), s1 = new Probe(2), s2 = new Probe(3), hidden = new Probe(4) { Visible = false };
            Collisions.Register(a);
            Collisions.Register(b);
            Collisions.Register(hidden);
            Collisions.RegisterStatic(s1);
            Collisions.RegisterStatic(s2);

            Collisions.Solve();

            // a is told of b and hidden, which were registered after it, and then of the statics
            // in their order. b gets no report of a, because each dynamic pair is reported once,
            // from its earlier member. hidden starts no checks of its own, and the statics never
            // start any.
            Assert.Equal(new Collisions.ICollider[] { b, hidden, s1, s2 }, a.Hits);
            Assert.Equal(new Collisions.ICollider[] { hidden, s1, s2 }, b.Hits);
            Assert.Empty(hidden.Hits);
            Assert.Empty(s1.Hits);
            Assert.Empty(s2.Hits);
        }

        [Fact]
        public void AColliderRegisteredByAHandlerLeavesEachPairHandledOnce()
        {
            Probe a = new Probe(0), b = new Probe(5), s = new Probe(3);
            // The handler registers one extra collider per hit, a dynamic one for b and a static
            // one otherwise. The count guard stops it from adding more without end. The expected
            // list shows that the pairs are still each handled once, with no repeat of b or s.
            a.OnHit = second =>
            {
                if (a.Hits.Count > 4) return;
                if (second == b) Collisions.Register(new Probe(1000));
                else Collisions.RegisterStatic(new Probe(1000));
            };
            Collisions.Register(a);
            Collisions.Register(b);
            Collisions.RegisterStatic(s);

            Collisions.Solve();

            Assert.Equal(new Collisions.ICollider[] { b, s }, a.Hits);
        }

        [Fact]
        public void SecondPartyIsNotifiedOnlyWhenExactlyOneIsAnEntity()
        {
            ProbeEntity e1 = ProbeEntity.Create(), e2 = ProbeEntity.Create();
            Probe p = new Probe(0);
            Collisions.Register(e1);
            Collisions.Register(e2);
            Collisions.Register(p);

            Collisions.Solve();

            // The e1–e2 pair reaches only e1, because both members are entities. p is the second
            // party of both of its pairs with an entity, so it is told of e1 and e2. p registered
            // last, so it starts no checks against them itself.
            Assert.Equal(new Collisions.ICollider[] { e2, p }, e1.Hits);
            Assert.Equal(new Collisions.ICollider[] { p }, e2.Hits);
            Assert.Equal(new Collisions.ICollider[] { e1, e2 }, p.Hits);
        }

        [Fact]
        public void DetectAndEnumSkipTheExceptedSelfBonusesAndShots()
        {
            Probe self = new Probe(0), except = new Probe(1), other = new Probe(2), stat = new Probe(3);
            // The bonus and the shot are made without constructors. They are added straight to
            // Colliders below, bypassing Register.
            var bonus = (BonusComponent)RuntimeHelpers.GetUninitializedObject(typeof(BonusComponent));
            var shot = (ShotComponent)RuntimeHelpers.GetUninitializedObject(typeof(ShotComponent));
            Collisions.Colliders.AddRange(new Collisions.ICollider[] { self, except, bonus, shot, other });
            Collisions.RegisterStatic(stat);

            // DetectAICollision passes over self, the excepted probe and the bonus, and the test
            // expects it to return the shot, the next entry in list order. EnumCollisions also
            // drops the shot, which leaves other and then the static probe.
            Assert.Same(shot, Collisions.DetectAICollision(self, except));
            Assert.Equal(new Collisions.ICollider[] { other, stat }, Collisions.EnumCollisions(self, except));
            // A probe at 100 meets nothing, and a null exception is accepted; the expected answer
            // is null.
            Assert.Null(Collisions.DetectAICollision(new Probe(100), null));
        }
    }

    public class HighScoreTableTests
    {
        [Fact]
        public void ScoresMustBeatLastPlaceAndStayInDescendingOrderThroughTheUserStore()
        {
            HighScoreScreen.LoadHighscores();
            // The table is read at index 9, the last of the ten places this test checks.
            int last = HighScoreScreen.highScore[9].Value;
            // A score equal to last place does not qualify; a score one point higher does.
            Assert.False(HighScoreScreen.IsInHighscores(last));
            Assert.True(HighScoreScreen.IsInHighscores(last + 1));

            int top = HighScoreScreen.highScore[0].Value;
            HighScoreScreen.PutHighScore("Tester", top + 1);
            // A score that only equals last place must not enter the table.
            HighScoreScreen.PutHighScore("Nobody", last);

            Assert.Equal(new KeyValuePair<string, int>("Tester", top + 1), HighScoreScreen.highScore[0]);
            Assert.DoesNotContain(HighScoreScreen.highScore, p => p.Key == "Nobody");
            for (int i = 1; i < 10; i++)
                Assert.True(HighScoreScreen.highScore[i - 1].Value >= HighScoreScreen.highScore[i].Value);

            // The table is copied and then spoiled in memory. Reloading must bring back the copy,
            // so the earlier PutHighScore calls must have reached the user store.
            var saved = new List<KeyValuePair<string, int>>(HighScoreScreen.highScore);
            HighScoreScreen.highScore[0] = new KeyValuePair<string, int>("changed", 0);
            HighScoreScreen.LoadHighscores();
            Assert.Equal(saved, HighScoreScreen.highScore);
            Assert.True(HighScoreScreen.HighscoreLoaded);
        }

        [Fact]
        public void ADamagedScoreFileKeepsThePairsBeforeTheDamageAndTheTableOpens()
        {
            // The file holds one good name and score pair, then a pair whose score is not a
            // number.
            using (var store = geoGineLEGame.GetUserStore())
            using (var writer = new System.IO.StreamWriter(store.CreateFile("highscores.txt")))
                writer.Write("Ann\n99999\nBob\nlots\n");
            // The flag is cleared through reflection, so the assert below shows that
            // LoadHighscores sets it again despite the damaged pair.
            typeof(HighScoreScreen).GetProperty("HighscoreLoaded").SetValue(null, false);

            HighScoreScreen.LoadHighscores();

            Assert.True(HighScoreScreen.HighscoreLoaded);
            Assert.Equal(new KeyValuePair<string, int>("Ann", 99999), HighScoreScreen.highScore[0]);
            Assert.DoesNotContain(HighScoreScreen.highScore, p => p.Key == "Bob");
            new HighScoreScreen();
            HighScoreScreen.SaveHighscore();
        }
    }

    public class MenuEntryTests
    {
        [Fact]
        public void EditLineInsertsDeletesAndMovesTheCaretOnlyAfterTheLabel()
        {
            // The Vector2 handed to OnSelectEntry works as follows. X moves the caret by one. Y
            // inserts that character, or deletes with -1. The label "Name: " is 6 characters long
            // and cannot be edited.
            MenuEntry entry = new MenuEntry(MenuEntry.Types.EditLine, "Name: Bo");
            string reported = null;
            entry.SelectedString += (s, e) => reported = e.Value;

            // The caret has not been placed after the label here, so the insertion is refused and
            // nothing is reported.
            entry.OnSelectEntry(null, PlayerIndex.One, new Vector2(0, 'b'));
            Assert.Null(reported);

            // The caret is at 8, the end of the text. Inserting 'b' gives "Name: Bob", and the
            // event reports only the part after the label.
            entry.Cursor = entry.Text.Length;
            entry.OnSelectEntry(null, PlayerIndex.One, new Vector2(0, 'b'));
            Assert.Equal("Name: Bob", entry.Text);
            Assert.Equal("Bob", reported);

            entry.OnSelectEntry(null, PlayerIndex.One, new Vector2(1, 0));
            // One step right from 8 gives 9, the end of "Name: Bob". The five deletions then
            // remove "Bob" and stop at the label, leaving the caret at 6. A step left cannot enter
            // the label.
            Assert.Equal(9, entry.Cursor);
            for (int i = 0; i < 5; i++)
                entry.OnSelectEntry(null, PlayerIndex.One, new Vector2(0, -1));
            Assert.Equal("Name: ", entry.Text);
            Assert.Equal(6, entry.Cursor);
            entry.OnSelectEntry(null, PlayerIndex.One, new Vector2(-1, 0));
            Assert.Equal(6, entry.Cursor);
            Assert.Equal("", reported);
        }

        [Fact]
        public void KeyCaptureCarriesTheKey()
        {
            MenuEntry entry = new MenuEntry("Left: ", Keys.Left);
            Keys captured = Keys.None;
            entry.SelectedKey += (s, e) => captured = e.Value;

            // For a key capture entry, Y carries the key code. The event passes on that key, and
            // Value holds it as a float.
            entry.OnSelectEntry(null, PlayerIndex.One, new Vector2(0, (int)Keys.A));

            Assert.Equal(Keys.A, captured);
            Assert.Equal((float)Keys.A, entry.Value);
        }
    }
}
