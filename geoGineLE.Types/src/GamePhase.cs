using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// Represents a single game phase.
    /// </summary>
    [Serializable]
    public class GamePhase
    {
        /// <summary>
        /// Different enemy waves behaviour.
        /// </summary>
        public enum BossModes
        {
            /// <summary>
            /// Sequence and Parallel only name the modes; how each triggers the bosses is decided
            /// by the code that reads BossMode.
            /// </summary>
            Sequence,
            Parallel
        }

        /// <summary>
        /// Plain serializable data describing one phase; the pools below are filled from content
        /// and read by the spawning code, so field names and types are part of the stored format.
        /// </summary>
        public string                        PlayersEntity;                // entity of the player's class
        public string                        LevelProgressSprite;          // sprite level point
        /// <summary>
        /// Zero is a special value here, not a zero-length phase.
        /// </summary>
        public float                         Length;                       // 0 = looong phase, no levels available
        public string                        AmbientSound;                 // ambient sound of the game phase
        public string                        Music;                        // background music of the level
        public string                        IntroVideoName;               // video played as a preface of the level
        public string                        IntroBackgroundTextureName;   // texture (picture) that is drawn behind the video
        public string                        IntroTextName;                // words spelled out as a preface of the game phase
        public bool                          IsIntroWaitsForUser;          // the intro will wait for a user command
        public float                         ScrollSpeed;                  // speed of the background sprite level scroll
        public SeaData                       Sea;                          // sea and waves data
        public WeatherData                   Weather;                      // weather (eg. snow, sleet, rain)

        public Animal[]                      Animals;                      // pool of the animals that will be generated

        public Island[]                      Islands;                      // pool of the islands that will be generated

        public Enemy[]                       Enemies;                      // pool of the enemies that will be generated

        /// <summary>
        /// Zero means no extra time is added after the last bosses.
        /// </summary>
        public float                         TimeAfterBosses;              // time after the last band of bosses (or no time, if 0)
        public BossModes                     BossMode;                     // in what manner the bosses are triggered
        public Bonus[]                       Bonuses;                      // pool of bonuses
        public string                        EntryBonusName;               // the entry bonus given to the player at the begianning of the game phase

        [Serializable]
        public struct Island
        {
            public string                         SpriteName;              // name of the island's background sprite
            [Serializable]
            public struct Wave
            {
                public string                     SpriteName;              // name of the wave sprite
                public Vector3                    Offset;                  // wave offset from the island center
                public float                      Rotation;                // wave rotation
                /// <summary>
                /// The enum is stored as an int field so the value survives serialization as a
                /// plain number; the property only casts on the way in and out.
                /// </summary>
                private int                       spriteEffect;            // graphical effect on the wave sprite
                public SpriteEffects              SpriteEffect             // graphical effect on the wave sprite
                    {
                        get { return (SpriteEffects)spriteEffect; }
                        set { spriteEffect = (int)value; }
                    }
            }
            public int                            CollisionDamage;         // damage if the island is hit
            public int                            Count;                   // island count
            public Vector3[]                      Positions;               // spawn points of the island
            public Wave[]                         Waves;                   // wave behind the island
        }

        [Serializable]
        public struct Animal
        {
            public string                         SpriteName;              // sprite of the animal
            public int                            Count;                   // animal count
            public Vector3                        Velocity;                // speed and direction of the animal
            public bool                           IsFlying;                // true if the animal is flying, false if it is swimming/running
            public Vector3[]                      Positions;               // spawn points of the animal
        }

        [Serializable]
        public struct Bonus
        {
            public string                         BonusName;               // name of the bonus
            public int                            Count;                   // how many replications of the bonus
            public float                          DeathProbability;        // by this value multiplied probability of the bonus disppearing while swimming
            public Vector3[]                      Positions;               // spawn points of the bonus
        }

        [Serializable]
        public struct Enemy
        {
            public string[]                       EntityNames;             // random choice from this enemy class pool
            /// <summary>
            /// Index i of this array weights EntityNames[i]; arrays of different length break that
            /// pairing.
            /// </summary>
            public float[]                        EntityProbabilities;     // probabilities of pool elements being selected (SAME length as EntityNames!)
            public bool                           IsBoss;                  // true/false = GroundZero/BossMode
            public int                            Count;                   // number of enemy ships
            public Vector3[]                      Positions;               // random choice from this position pool
            public TrajectoryPoint[]              Trajectory;              // behaviour timeline

            [Serializable]
            public struct TrajectoryPoint
            {
                public Vector3                    Position;                // behaviour points
                public int                        Behaviour;               // number of behaviours: attack, flee or ignore the player
            };
        }

        [Serializable]
        public struct SeaData
        {
            public string                         SpriteName;              // sea background sprite
            public string[]                       WaveNames;               // wave sprites pool
            public int                            WavesPerScreen;          // number of waves per screen
        }

        [Serializable]
        public struct WeatherData
        {
            public string[]                       SpriteNames;             // weather sprites pool
            public int                            Count;                   // startup count of the weather sprites
            public Vector2                        Velocity;                // weather sprites speed (fall speed and slide for e.g. while and rain)
        }

        /// <summary>
        /// Excluded from serialization, so a deserialized phase always starts with this list null
        /// and it has to be built before use.
        /// </summary>
        [NonSerialized]
        public List<object> Bosses; // all bosses of the game phase GroundZero and BossMode separately. null at initializing.
    }
}
