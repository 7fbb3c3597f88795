using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;

using static sydedor.geoGineLE.Entity;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// Can be given to (taken by) a player or have other effects.
    /// </summary>
    [Serializable]
    public class Bonus
    {
        public Bonus()
            : base()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public Bonus(Bonus sourceBonus)
            : this()
        {
            Name = sourceBonus.Name;
            SpriteName = sourceBonus.SpriteName;
            NotifySpriteName = sourceBonus.NotifySpriteName;
            NotifySoundName = sourceBonus.NotifySoundName;
            TimeOut = sourceBonus.TimeOut;
            Deaths = sourceBonus.Deaths;
            DeathSounds = sourceBonus.DeathSounds;
            DeathEffect = sourceBonus.DeathEffect;
            WeaponName = sourceBonus.WeaponName;
            ShotCount = sourceBonus.ShotCount;
            WeaponTimeLimit = sourceBonus.WeaponTimeLimit;
            Lifes = sourceBonus.Lifes;
            Health = sourceBonus.Health;
            Money = sourceBonus.Money;
            Score = sourceBonus.Score;
            GunPorts = sourceBonus.GunPorts;
            ShieldHealth = sourceBonus.ShieldHealth;
            ShieldEfficiency = sourceBonus.ShieldEfficiency;
            ShieldTimeLimit = sourceBonus.ShieldTimeLimit;
            ShieldShotPause = sourceBonus.ShieldShotPause;
            ShieldSpriteName = sourceBonus.ShieldSpriteName;
            PhaseJump = sourceBonus.PhaseJump;
            IsAutoSelect = sourceBonus.IsAutoSelect;
        }

        [ContentSerializer]
        public string                             Name;                     // bonus name
        [ContentSerializer]
        public string                             SpriteName;               // bonus sprite
        [ContentSerializer]
        public string                             NotifySpriteName;         // "you have taken a bonus" sprite
        [ContentSerializer]
        public string                             NotifySoundName;          // notification sound
        [ContentSerializer]
        public float                              TimeOut;                  // after the timeout - the bonus dies. If 0 - immortal.
        [ContentSerializer]
        public string[]                           Deaths;                   // random choice from this pool slides out at the end of the bonus life period
        [ContentSerializer]
        public string[]                           DeathSounds;              // death sounds pool
        [ContentSerializer]
        public Sprite.Effects                     DeathEffect;              // graphical effect for the death animation
        [ContentSerializer]
        public string                             WeaponName;               // new weapon to be instantiated (if not - leave null)
        [ContentSerializer]
        public int                                ShotCount;                // give or take away at WeaponName == null
        [ContentSerializer]
        public float                              WeaponTimeLimit;          // timed bonus
        [ContentSerializer]
        public int                                Lifes;                    // give or take away lifes
        [ContentSerializer]
        public int                                Health;                   // give or take away ship's health
        [ContentSerializer]
        public int                                Score;                    // give or take away score
        [ContentSerializer]
        public int                                Money;                    // give or take away money
        [ContentSerializer]
        public int                                GunPorts;                 // number of additional gun ports to be switched to the true state at taking
        [ContentSerializer]
        public int                                ShieldHealth;             // health of the shield. Removes it (0) if not presented at the second taking.
        /// <summary>
        /// Example: ShieldHealth 100 with efficiency 0.5 gives 50.
        /// </summary>
        [ContentSerializer]
        public float                              ShieldEfficiency;         // from 0 to 1, ShipHealth = ShieldHealth * ShieldEfficiency
        [ContentSerializer]
        public float                              ShieldTimeLimit;          // time that shield protects player's ship
        [ContentSerializer]
        public float                              ShieldShotPause;          // time that shield regenerates between the shots
        [ContentSerializer]
        public string                             ShieldSpriteName;         // sprite to be shown around the player's ship
        /// <summary>
        /// Point carries two numbers; what X and Y mean is up to the code that reads it.
        /// </summary>
        [ContentSerializer]
        public Point                              PhaseJump;                // skip some Phases of the game
        [ContentSerializer]
        public bool                               IsAutoSelect;             // gets taken without a player choice!
    }

    /// <summary>
    /// Store for Bonuses.
    /// </summary>
    [Serializable]
    public class BonusStore
    {
        /// <summary>
        /// Bonuses applicable in this particular game phase.
        /// </summary>
        [ContentSerializer]
        public Dictionary<string, Bonus> Bonuses;

        /// <summary>
        /// Indexer storing all the bonuses used within a game phase.
        /// Names must be unique!
        /// </summary>
        /// <param name="bonusName">Bonus name attribute.</param>
        /// <returns>Bonus instance defind with this name.</returns>
        public Bonus this[string bonusName]
        {
            get
            {
                // Any lookup failure, including a null dictionary, becomes a generic exception
                // that names the bonus and drops the original error.
                try
                {
                    return Bonuses[bonusName];
                }
                catch (Exception)
                {
                    throw new Exception("Bonus " + bonusName + " not found!");
                }
            }
        }
    }
}
