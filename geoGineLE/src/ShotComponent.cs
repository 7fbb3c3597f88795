/*
 * A projectile fired by an entity's weapon. The constructor fixes its range, copies the weapon's
 * penetration, and for ballistic weapons adds gravity and lifts the launch velocity so the arc
 * lands near the target. Each Update steers self-guided shots toward the player, moves the shot
 * and asks collision detection for a hit, which comes back through Hit; passing the range, the
 * target distance or the ground calls NoHit. Both end paths set isFinishing, swap in an end sprite
 * and apply area damage through Explosion, and Remove tells the firing entity.
 */
using System;
using System.Collections.Generic;
using welmeLor;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
    public class ShotComponent : LaunchedComponent
    {
        public EntityComponent ShotEntity { get; private set; }
        public Weapon Weapon { get; private set; }
        /// <summary>
        /// Energy, Score and Money are the weapon's base values scaled by the shooter's difficulty
        /// multipliers.
        /// </summary>
        public float Energy { get { return Weapon.ShotEnergy * ShotEntity.Difficulty.WeaponShotEnergy; } }
        public float Score { get { return Weapon.Score * ShotEntity.Difficulty.WeaponScore; } }
        public float Money { get { return Weapon.Money * ShotEntity.Difficulty.WeaponMoney; } }
        public float SpeedTrim { get { return Weapon.SpeedTrim.X; } }
        public float SpeedTrimExpiration { get { return Weapon.SpeedTrim.Y; } }
        public float SpeedTrimMin { get { return Weapon.SpeedTrim.Z; } }
        /// <summary>
        /// Remaining penetration; each penetrating hit subtracts Energy, and the first hit after it
        /// drops to zero or below ends the shot.
        /// </summary>
        public float Penetration { get; private set; }

        private float speed;
        private float maxDistance;
        private Vector3 startPosition;
        private Vector3 targetPosition;

        private SpriteStore spriteStore;
        private static Random random = new Random();

        /// <summary>
        /// Set once the shot has hit or run out; from then on it stops accelerating and is no
        /// longer tested for collisions or range.
        /// </summary>
        private bool isFinishing;

        public ShotComponent(geoGineLEGame game, GameplayScreen gameScreen, SpriteStore spriteStore, Sprite sprite, SpriteEffects spriteEffects, EntityComponent shotEntity, Weapon weapon, Vector3 startPosition, Vector3 targetPosition, Vector3 velocity)
            : base(game, gameScreen, sprite, spriteEffects)
        {
           this.ShotEntity = shotEntity;
            Weapon = weapon;
            Position = this.startPosition = startPosition;
            Velocity = velocity;

            Penetration = Weapon.Penetration;

            speed = Velocity.Length();
            // Range is a base plus a random extra: X 300, Y 100 and a draw of 0.5 at multiplier 1
            // give 350. Zero or less means no range limit in Update.
            maxDistance = (Weapon.MaxDistance.X + Weapon.MaxDistance.Y * (float)random.NextDouble()) * ShotEntity.Difficulty.WeaponMaxDistance;
            this.targetPosition = targetPosition;
            this.spriteStore = spriteStore;

            if (Weapon.Ballistics != 0)
            {
                // Gravity along -Z, scaled by the weapon's Ballistics factor.
                Acceleration = new Vector3(0, 0, -9.80665f * Weapon.Ballistics);
                float dist = (targetPosition - startPosition).Length();
                // trim approximates the launch slope for the target distance: distance 100, speed
                // 50 and Ballistics 1 give about 0.196, so Z is about 9.8 before the vector is
                // normalised and rescaled to keep the original speed.
                float trim = dist * 9.80665f * Weapon.Ballistics / QMath.Sqr(speed) * 0.5f;
                Velocity = Vector3.Normalize(new Vector3(velocity.X, velocity.Y, speed*trim)) * speed;
            }
            else
            {
                Weapon.Ballistics = Weapon.Ballistics;
            }
            isFinishing = false;
        }

        ~ShotComponent()
        {
        }

        public override void Remove()
        {
           // The firing entity drops this shot before the base removal.
           ShotEntity.RemoveShot(this);
            base.Remove();
        }

        public void Hit(EntityComponent target)
        {
           Hit(true, target);
        }

        public void Hit(bool isPenetration, EntityComponent target)
        {
            // A penetrating hit damages nearby entities and spawns a hit effect, but the shot
            // keeps flying; isPenetration false forces the final branch.
            if(Penetration > 0 && isPenetration != false)
            {
                Penetration -= Energy;
                Explosion(target);
                (gameScreen as GameplayScreen).AddHit(Weapon.Hits[random.Next(Weapon.Hits.Length)], Position);
                if (Weapon.HitSounds != null)
                        AudioManager.PlaySound(Weapon.HitSounds[random.Next(Weapon.HitSounds.Length)]);
            }
            else
            {
                isFinishing = true;
                // The end steps run only while the current sprite is not flagged IsKillSelf; the
                // shot then stops in place and shows a random hit sprite.
                if (Sprite.IsKillSelf == false)
                {
                    Explosion(target);
                    Sprite = spriteStore[Weapon.Hits[random.Next(Weapon.Hits.Length)]];
                    Rotation = 0;
                    Velocity = Vector3.Zero;
                    ResetSprite();

                    if (Weapon.HitSounds != null)
                        AudioManager.PlaySound(Weapon.HitSounds[random.Next(Weapon.HitSounds.Length)]);
                }
            }
        }

        public void NoHit()
        {
            isFinishing = true;

            // Leaving collision testing first keeps the spent shot from being hit or detected
            // again.
            Collisions.Unregister(this);

            if (Sprite.IsKillSelf == false)
            {
                Explosion(null);
                Sprite = spriteStore[Weapon.NoHits[random.Next(Weapon.NoHits.Length)]];
                Rotation = 0;
                Velocity = Vector3.Zero;
                ResetSprite();

                if (Weapon.NoHitSounds != null)
                    AudioManager.PlaySound(Weapon.NoHitSounds[random.Next(Weapon.NoHitSounds.Length)]);
            }
        }

        private void Explosion(EntityComponent target)
        {
            if (Weapon.ExplosionRange != 0)
            {
                // The blast box spans ExplosionRange around the shot in X and Y, and the sprite's
                // collision extent in Z.
                BoundingBox b = new BoundingBox(
                    new Vector3(Position.X - Weapon.ExplosionRange, Position.Y - Weapon.ExplosionRange, Position.Z + Sprite.Collision.Min.Z),
                    new Vector3(Position.X + Weapon.ExplosionRange, Position.Y + Weapon.ExplosionRange, Position.Z + Sprite.Collision.Max.Z)
                );

                Collisions.TestCollider c = new Collisions.TestCollider(b);
                List<Collisions.ICollider> rl = Collisions.EnumCollisions(c, this);
                foreach (Collisions.ICollider r in rl)
                {
                    if (r is EntityComponent)
                    {
                        EntityComponent ec = r as EntityComponent;
                        GameplayScreen gs = gameScreen as GameplayScreen;
                        // The shooter and the directly hit target are left out of the splash
                        // damage.
                        if (this.ShotEntity != ec && target != ec)
                        {
                            // Without friendly fire, only entities on a team other than the
                            // shooter's are damaged, and only when a shooter is set.
                            if (gs.Configuration.IsFriendlyFire || (this.ShotEntity != null && this.ShotEntity.Team != ec.Team))
                            {
                                float d = QMath.Point2BoxQuadDist(Position, ec.Bounds);
                                // d is a squared distance, so it is compared with the squared
                                // range: Energy 40, range 10 and a distance of 5 (d = 25) give 40
                                // × 0.75 = 30 points; at or beyond the range the damage is 0.
                                int pts = Math.Max(0, (int)(Energy * (1 - QMath.Saturate(d / QMath.Sqr(Weapon.ExplosionRange)))));
                                // The shield counts only after its shot pause has ended, before
                                // its time limit and while it has health. With efficiency 0.75 and
                                // 30 points, health loses 7 and the shield 22, both truncated.
                                bool bHasShield = ec.ShieldShotPauseTimeEnd < gs.GameTime.TotalGameTime && ec.ShieldTimeLimit >= gs.GameTime.TotalGameTime && ec.ShieldHealth > 0;
                                ec.Health -= bHasShield == true ? (int)(pts * (1f - ec.ShieldEfficiency)) : pts;
                                if (bHasShield == true)
                                {
                                    ec.ShieldHealth -= (int)(pts * ec.ShieldEfficiency);
                                    if (ec.ShieldHealth < 0)
                                        ec.ShieldHealth = 0;
                                }
                                if (ec.Health <= 0)
                                    ec.Destroy();
                            }
                        }
                    }
                }
            }
        }
        
        public override void Update(GameTime gameTime)
        {
            if (IsVisible() == false)
            {
                Remove();
                return;
            }
            if (isFinishing)
            {
                // Finished shots coast without gravity or steering while their end sprite plays.
                Acceleration = Vector3.Zero;
            }
            else if (Weapon.SelfGuided != 0)
            {
                GameplayScreen gs = gameScreen as GameplayScreen;
                // Self-guided shots accelerate toward the player with a magnitude of speed times
                // SelfGuided.
                Acceleration = Vector3.Normalize(gs.PlayerComponent.Position - Position) * speed * Weapon.SelfGuided;
            }
            base.Update(gameTime);

            if (isFinishing == false)
            {
                // Detection leaves out the shooter; the collider handles the hit, which reaches
                // this shot through Hit.
                Collisions.ICollider c = Collisions.DetectAICollision(this, this.ShotEntity);
                if (c != null)
                    c.HandleCollision(this);

                // The flight ends when the shot passes its random range or, for ballistic shots,
                // travels farther than the aimed target or drops below ground level.
                if ((maxDistance > 0 && (Position - startPosition).LengthSquared() > QMath.Sqr(maxDistance)) || (Weapon.Ballistics != 0 && ((Position - startPosition).LengthSquared() > (targetPosition - startPosition).LengthSquared() || Position.Z < 0)))
                {
                    NoHit();
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            float oldPositionY = Position.Y;
            // Ballistic height is shown by shifting the drawn Y by Z × sin 45°; Y is restored
            // after drawing so movement and collision keep the true position.
            if (Weapon.Ballistics != 0)
                PositionY -= PositionZ * QMath.Sin(MathHelper.PiOver4);

            base.Draw(gameTime);

            PositionY = oldPositionY;
        }
    }
}
