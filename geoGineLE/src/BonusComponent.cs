/*
 * A level pickup that, when collected through Take, grants its configured weapon access,
 * ammunition or timed supply, health, shield, lives, score, money and an optional phase jump to
 * the collecting entity and the gameplay screen. It registers with the static collision set when
 * built and unregisters in the final removal pass. Update drops it once it lies too far left of
 * the camera and, when TimeOut is set, starts a countdown the first time it becomes visible.
 * Remove can run in two passes: a first call that starts a dissolve with the death sprite and
 * sound, and a later call that actually removes it.
 */
using System;
using System.Collections.Generic;
using welmeLor;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
    public class BonusComponent : LaunchedComponent
    {
        public Weapon Weapon;
        /// <summary>
        /// Shots added to the collector's ammunition for Weapon; zero adds none.
        /// </summary>
        public int WeaponCount;
        public float WeaponTimeLimit;

        /// <summary>
        /// Maximum number of gun ports the bonus weapon is enabled on; zero enables every eligible
        /// port, because the countdown in Take goes negative and never reaches zero.
        /// </summary>
        public int GunPorts;
        
        public int Lifes;
        public int Health;
        
        public int ShieldHealth;
        public float ShieldEfficiency;
        /// <summary>
        /// Seconds of shield granted; zero means unlimited, and a negative value leaves the
        /// collector's shield untouched.
        /// </summary>
        public float ShieldTimeLimit;
        public float ShieldShotPause;
        public Sprite ShieldSprite;

        public int Score;
        
        public int Money;

        /// <summary>
        /// An X greater than zero enables a jump; the target phase is drawn from X - 1 up to but
        /// not including Y.
        /// </summary>
        public Point PhaseJump;

        public bool IsAutoSelect;

        public Sprite NotifySprite;
        public string NotifySound;

        /// <summary>
        /// Seconds the bonus stays after first becoming visible; zero means it never expires by
        /// time.
        /// </summary>
        public float TimeOut;

        public Sprite DeathSprite;
        public string DeathSound;
        
        public Sprite.Effects DeathEffect;

        public BonusComponent(geoGineLEGame game, GameplayScreen gameScreen, Sprite sprite, Sprite notifySprite, string notifySound, Weapon weapon, int weaponCount, float weaponTimeLimit, int gunports, int lives, int health, int score, int money, int shieldHealth, float shieldEfficiency, float shieldTimeLimit, float shieldShotPause, Sprite shieldSprite, Point phaseJump, bool isAutoSelect, float timeOut, Sprite deathSprite, string deathSound, Sprite.Effects deathEffect)
            : base(game, gameScreen, sprite, SpriteEffects.None)
        {
            Weapon = weapon;
            WeaponCount = weaponCount;
            WeaponTimeLimit = weaponTimeLimit;

            GunPorts = gunports;

            Lifes = lives;
            Health = health;

            Score = score;

            Money = money;

            ShieldHealth = shieldHealth;
            ShieldEfficiency = shieldEfficiency;
            ShieldTimeLimit = shieldTimeLimit;
            ShieldShotPause = shieldShotPause;
            ShieldSprite = shieldSprite;

            PhaseJump = phaseJump;
            
            IsAutoSelect = isAutoSelect;

            NotifySprite = notifySprite;
            NotifySound = notifySound;

            TimeOut = timeOut;
            // A KillSelfTime of zero marks the countdown as not started; Update sets the real
            // deadline once the bonus is on screen, so the timeout is measured from first sight
            // rather than from spawn.
            if (TimeOut != 0)
                KillSelfTime = TimeSpan.Zero;

            DeathSprite = deathSprite;
            // The death sprite stays hidden until Remove switches it on.
            if (DeathSprite != null)
                DeathSprite.IsActive = false;
            DeathSound = deathSound;

            DeathEffect = deathEffect;

            Collisions.RegisterStatic(this);
        }

        ~BonusComponent()
        {
            Collisions.UnregisterStatic(this);
        }

        public override void Remove()
        {
            GameplayScreen gs = gameScreen as GameplayScreen;

            // First pass for a dissolving bonus, and a KillSelfTime of zero always passes this
            // time check. The dissolve starts, and DeathEffect and KillSelfTime are reset so the
            // next Remove call takes the else branch and finishes removal. The death sound plays
            // here, which is why the second pass skips it for a dissolving sprite.
            if (DeathEffect == Sprite.Effects.Dissolve && KillSelfTime <= gs.GameTime.TotalGameTime)
            {
                Sprite.Effect = Sprite.Effects.Dissolve;
                Sprite.FadeOut = 1;

                KillSelfTime = TimeSpan.Zero;
                DeathEffect = Sprite.Effects.None;
                if (DeathSprite != null)
                    DeathSprite.IsActive = true;
                if (DeathSound != null)
                    AudioManager.PlaySound(DeathSound);
            }
            else
            {
                // Final pass: the bonus leaves collision testing and the screen's bonus list, and
                // the death sprite is shown only if the kill time has been reached.
                Collisions.UnregisterStatic(this);
                gs.BonusComponents.Remove(this);

                if (KillSelfTime <= gs.GameTime.TotalGameTime)
                {
                    if (DeathSprite != null)
                        DeathSprite.IsActive = true;
                    if (DeathSound != null && Sprite.Effect != Sprite.Effects.Dissolve)
                        AudioManager.PlaySound(DeathSound);
                }

                base.Remove();
            }
        }

        public override void Update(GameTime gameTime)
        {
            GameplayScreen gs = gameScreen as GameplayScreen;

            // Bonuses that have scrolled left of the camera past the configured AI neighbourhood
            // are dropped without waiting for the timeout.
            if ((Position - gs.CameraPos).X < gs.Configuration.AINeighbourhoodMin.X)
            {
                Remove();
                return;
            }

            if (TimeOut != 0)
            {
                // Example: TimeOut 5 and first visible at 12 s of total game time gives a deadline
                // of 17 s.
                if (KillSelfTime == TimeSpan.Zero && IsVisible() == true)
                    KillSelfTime = TimeSpan.FromSeconds(TimeOut + gameTime.TotalGameTime.TotalSeconds);

                if (KillSelfTime != TimeSpan.Zero && KillSelfTime <= gameTime.TotalGameTime)
                    Remove();
            }

            // base.Update still runs in the frame in which the timeout calls Remove, as that path
            // has no early return.
            base.Update(gameTime);

            if (DeathSprite != null)
                DeathSprite.Update(gameTime);
        }

		public override void Draw(GameTime gameTime)
        {
            if (Sprite != null)
                base.Draw(gameTime);

            // The death sprite takes the bonus image's place once the sprite is gone or
            // dissolving, drawn at the bonus's screen position and layer depth 0.08.
            if (Sprite == null || Sprite.Effect == Sprite.Effects.Dissolve)
            {
                if (DeathSprite != null)
                {
                    GameplayScreen gs = gameScreen as GameplayScreen;
                    DeathSprite.Draw(spriteBatch, (Position - gs.CameraPos) * Game.PositionScale, Color.White, Rotation, DeathSprite.VisualCenter * Game.VisualCenterScale, Scale * Game.SpriteScale, SpriteEffects, 0.08f);
                }
            }
        }

        public void Take(geoGineLEGame game, GameplayScreen gs, SpriteStore spriteStore, EntityComponent ec)
        {
            // activate Weapon
            if (Weapon != null)
            {
                // Bit i in the weapon masks matches the index of the weapon's name in the entity's
                // weapon list; gun ports come from the entity's current behaviour.
                Entity.Behaviour behaviour = ec.Entity.Behaviours[ec.CurrentBehaviour];
                for (int i = 0; i < ec.Entity.Weapons.Length; i++)
                {
                    if (ec.Entity.Weapons[i] == Weapon.Name)
                    {
                        int ngp = GunPorts;

                        for (int j = 0; j < behaviour.GunPorts.Length; j++)
                        {
                            // Ports that already carry this weapon are skipped and not counted.
                            if ((ec.GunPortWeapons[j] & (1 << i)) != 0)
                                continue;

                            if (((behaviour.GunPorts[j].Weapons | behaviour.GunPorts[j].BonusWeapons) & (1 << i)) == 0)
                                continue;

                            // Only ports listing it as a regular weapon record it in
                            // GunPortWeapons; ports that allow it only as a bonus weapon just mark
                            // it active.
                            if ((behaviour.GunPorts[j].Weapons & (1 << i)) != 0)
                                ec.GunPortWeapons[j] |= (1 << i);

                            if (((behaviour.GunPorts[j].Weapons | behaviour.GunPorts[j].BonusWeapons) & (1 << i)) != 0)
                                ec.ActiveWeapons |= (1 << i);
                            
                            // Example: GunPorts 2 with three eligible ports enables the first two.
                            ngp--;
                            if (ngp == 0)
                                break;
                        }
                        // Only the first matching weapon name is handled.
                        break;
                    }
                }

                // activate Weapon Counter
                if (WeaponCount != 0)
                {
                    // find weapon index
                    int wi = -1;
                    // Munition is indexed in parallel with Entity.Weapons, so the index found by
                    // name selects the matching ammunition slot.
                    for (int i = 0; i < ec.Munition.Length; i++)
                    {
                        if (ec.Entity.Weapons[i] == Weapon.Name)
                        {
                            wi = i;
                            break;
                        }
                    }

                    if (wi >= 0)
                    {
                        ec.Munition[wi].NumShots += WeaponCount;
                        // Without a time limit the added shots never expire.
                        if (WeaponTimeLimit == 0)
                            ec.Munition[wi].TimeLimit = TimeSpan.MaxValue;

                        if (IsAutoSelect)
                        {
                            // The weapon's trigger slot is looked up so selection replaces the
                            // weapon on that trigger, and the bonus UI icon is refreshed to the
                            // newly selected weapon's icon when both exist.
                            byte trigger = ec.WeaponStore[ec.Entity.Weapons[wi]].Trigger;
                            ec.SelectWeapon(trigger, Weapon.Name, false, false);
                            if (gs.UIIconBonus != null && ec.CurrentWeapon[trigger].UIIcon != null)
                            {
                                gs.UIIconBonus.Sprite = spriteStore[ec.CurrentWeapon[trigger].UIIcon];
                                gs.UIIconBonus.ResetSprite();
                            }
                        }
                    }
                }

                // activate Weapon Supply Time
                if (WeaponTimeLimit != 0)
                {
                    // find weapon index
                    int wi = -1;
                    for (int i = 0; i < ec.Munition.Length; i++)
                    {
                        if (ec.Entity.Weapons[i] == Weapon.Name)
                        {
                            wi = i;
                            break;
                        }
                    }

                    if (wi >= 0)
                    {
                        // Example: WeaponTimeLimit 10 collected at 60 s sets the limit to 70 s.
                        // When WeaponCount is also set, this overwrites the unlimited value
                        // written above, and auto-select runs a second time.
                        ec.Munition[wi].TimeLimit = gs.GameTime.TotalGameTime + TimeSpan.FromSeconds(WeaponTimeLimit);
                        if (IsAutoSelect)
                        {
                            byte trigger = ec.WeaponStore[ec.Entity.Weapons[wi]].Trigger;
                            ec.SelectWeapon(trigger, Weapon.Name, false, false);
                            if (gs.UIIconBonus != null && ec.CurrentWeapon[trigger].UIIcon != null)
                            {
                                gs.UIIconBonus.Sprite = spriteStore[ec.CurrentWeapon[trigger].UIIcon];
                                gs.UIIconBonus.ResetSprite();
                            }
                        }
                    }
                }
            }

            // activate Health
            ec.Health += Health;
            // Health beyond the entity's maximum turns into extra lives: with a maximum of 100,
            // current 80 plus bonus 50 gives 130, so one life is added and health becomes 30.
            // Otherwise health is capped at the maximum.
            if (gs.Configuration.IsHealthToLife)
            {
                while (ec.Health > ec.Entity.Health)
                {
                    gs.Lifes++;
                    ec.Health -= ec.Entity.Health;
                }
            }
            else if (ec.Health > ec.Entity.Health)
                ec.Health = ec.Entity.Health;

            // activate shield
            if (ShieldTimeLimit >= 0)
            {
                // Shield health accumulates, while efficiency, shot pause and sprite replace the
                // collector's current values.
                if (ShieldTimeLimit > 0)
                    ec.ShieldTimeLimit = gs.GameTime.TotalGameTime + TimeSpan.FromSeconds(ShieldTimeLimit);
                else
                    ec.ShieldTimeLimit = TimeSpan.MaxValue;
                ec.ShieldHealth += ShieldHealth;
                ec.ShieldEfficiency = ShieldEfficiency;
                ec.ShieldShotPause = ShieldShotPause;
                ec.ShieldSprite = ShieldSprite;
            }

            // give lifes
            gs.Lifes += Lifes;

            // add score
            gs.Score += Score;

            // add money
            gs.Money += Money;

            // The screen keeps a single notification, so a new pickup replaces the previous one;
            // it moves with velocity (0, -10, 0) and expires two seconds after pickup.
            if (NotifySprite != null)
                gs.BonusNotify = new LaunchedComponent(Game, gs, NotifySprite, SpriteEffects.None) { Position = this.Position, Velocity = new Vector3(0, -10, 0), LayerDepth = GameConstants.DepthBonusNotify, KillSelfTime = new TimeSpan(0, 0, 2) + gs.GameTime.TotalGameTime };

            if(NotifySound != null)
                AudioManager.PlaySound(NotifySound);

            // phase jump
            if (PhaseJump.X > 0)
            {
                // Random.Next excludes the upper bound: with PhaseJump (3, 5) the phase is 2, 3 or
                // 4.
                int phase = QMath.Random.Next(PhaseJump.X - 1, PhaseJump.Y);
                gs.JumpToGamePhase(phase, false, true, null);
            }
        }
    }
}
