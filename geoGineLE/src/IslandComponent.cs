using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// This component represents an island.
    /// It is (in it's nature) lacking many features that a regular EntityComponent has.
    /// It cannot be launched on its own, it has no energy, hit points, regular ai or might be killed at all.
    /// Instead, it has different sprites in it's launcher (base sprite and waves) and it represents any island sprite that's ever used in FLaC.
    /// </summary>
    class IslandComponent : LaunchedComponent
    {

        private Sprite[] wavesSprites;
        private GamePhase.Island.Wave[] IslandWaves;

        public int CollisionDamage { get; private set; }

        public IslandComponent(geoGineLEGame game, GameplayScreen gameScreen, Sprite sprite, Sprite[] wavesSprites, GamePhase.Island.Wave[] islandWaves, int collisionDamage)
            : base(game, gameScreen, sprite, SpriteEffects.None)
        {
            this.CollisionDamage = collisionDamage;
            this.wavesSprites = wavesSprites;
            this.IslandWaves = islandWaves;

            if (sprite != null)
            {
                Vector3 size = sprite.Collision.Max - sprite.Collision.Min;
                // Registered as a static collider only when the product of the box's sides is
                // positive and Max.Z is above -500.
                if ((size.X) * (size.Y) * (size.Z) > 0 && sprite.Collision.Max.Z > -500)
                {
                    Collisions.RegisterStatic(this);
                }
            }
        }

        ~IslandComponent()
        {
            Collisions.UnregisterStatic(this);
        }

        public override void Remove()
        {
            Collisions.UnregisterStatic(this);
            if (wavesSprites != null)
                for (int i = 0; i < wavesSprites.Length; i++)
                    wavesSprites[i].Release();

            base.Remove();

        }

        public override void Update(GameTime gameTime)
        {
            // Wave animations advance even while the island is off screen, because culling happens
            // only in Draw. An island may have no waves, as Remove allows.
            if (wavesSprites != null)
                foreach (Sprite s in wavesSprites)
                {
                    s.Update(gameTime);
                }

            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            GameplayScreen gamePlayScreen = gameScreen as GameplayScreen;
            // Skipped when the island lies entirely left of the camera or starts at or past its
            // right edge, measured in unscaled units.
            if ((this.Position.X + this.Width - this.VisualCenter.X) < gamePlayScreen.CameraPos.X ||
                (this.Position.X - this.VisualCenter.X) >= (gamePlayScreen.CameraPos.X + this.gameScreen.ScreenManager.ScreenSizeUnscaled.X))
                return;

            // wavesSprites and IslandWaves are paired by index, so IslandWaves needs at least as
            // many entries.
            for (int i = 0; wavesSprites != null && i < wavesSprites.Length; i++)
            {
                wavesSprites[i].Draw(spriteBatch,
                    (this.Position + IslandWaves[i].Offset - gamePlayScreen.CameraPos) * Game.PositionScale, Color.White, IslandWaves[i].Rotation,
                    wavesSprites[i].VisualCenter * Game.VisualCenterScale, wavesSprites[i].Scale * Game.SpriteScale, IslandWaves[i].SpriteEffect, GameConstants.DepthWave);
            }

            base.Draw(gameTime);
        }

        public override void HandleCollision(Collisions.ICollider collider2)
        {
            // Shots are stopped with Hit(false, null) and the island takes no damage; other
            // colliders are ignored.
            if (collider2 is ShotComponent)
            {
                ShotComponent shot = collider2 as ShotComponent;
                shot.Hit(false, null);
            }
        }

    }
}
