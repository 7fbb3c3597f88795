using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// A drawable thing placed in the world of a screen: it has a position, a look (rotation,
    /// scale, alpha, depth, flips) and bounds, through which it takes part in the collisions.
    /// </summary>
    public class TexturedDrawableGameComponent : RestorableStateComponent, Collisions.ICollider
    {
        protected GameScreen gameScreen;
        protected SpriteBatch spriteBatch;
        protected Texture2D texture;
        protected BoundingBox bounds;

        private Vector3 position;
        private Vector3 visualCenter;
        private float rotation;
        private SpriteEffects spriteEffects;

        public float Scale = 1f;
        public float Alpha = 1f;
        public float LayerDepth;

        public BoundingBox Bounds
        {
            get { return bounds; }
        }

        public Vector3 Position
        {
            get { return position; }
            set { position = value; UpdateBounds(); }
        }

        public float PositionX
        {
            get { return position.X; }
            set { position.X = value; UpdateBounds(); }
        }

        public float PositionY
        {
            get { return position.Y; }
            set { position.Y = value; UpdateBounds(); }
        }

        public float PositionZ
        {
            get { return position.Z; }
            set { position.Z = value; UpdateBounds(); }
        }

        /// <summary>
        /// The pivot, in pixels of the image, that the position refers to.
        /// </summary>
        public Vector3 VisualCenter
        {
            get { return visualCenter; }
            set { visualCenter = value; UpdateBounds(); }
        }

        public float Rotation
        {
            get { return rotation; }
            set { rotation = value; UpdateBounds(); }
        }

        public SpriteEffects SpriteEffects
        {
            get { return spriteEffects; }
            set { spriteEffects = value; UpdateBounds(); }
        }

        /// <summary>
        /// LayerDepth held within the 0..1 range that the sprite batch sorts by.
        /// </summary>
        public float LayerDepthCorrected
        {
            get { return MathHelper.Clamp(LayerDepth, 0f, 1f); }
        }

        public virtual float Width
        {
            get { return texture != null ? texture.Width * Scale : 0f; }
        }

        public virtual float Height
        {
            get { return texture != null ? texture.Height * Scale : 0f; }
        }

        public virtual Vector3 Center
        {
            get { return Position + new Vector3(Width, Height, 0) * 0.5f; }
        }

        public TexturedDrawableGameComponent(geoGineLEGame game, GameScreen gameScreen)
            : base(game)
        {
            this.gameScreen = gameScreen;
            spriteBatch = (SpriteBatch)game.Services.GetService(typeof(SpriteBatch));
        }

        public TexturedDrawableGameComponent(geoGineLEGame game, GameScreen gameScreen, Texture2D texture, SpriteEffects spriteEffects)
            : this(game, gameScreen)
        {
            this.texture = texture;
            SpriteEffects = spriteEffects;
        }

        public virtual void UpdateBounds()
        {
            bounds = new BoundingBox(Position, Position + new Vector3(Width, Height, 0));
        }

        /// <summary>
        /// Whether the component lies on the screen, taken relative to the screen's camera.
        /// </summary>
        public bool IsVisible()
        {
            BoundingBox screen = gameScreen.ScreenManager.ScreenBoundingBox;
            Vector3 corner = new Vector3(screen.Min.X, screen.Min.Y, 0);
            return IsVisible(new BoundingBox(screen.Min - corner, screen.Max - corner));
        }

        /// <summary>
        /// Whether the component meets the box, which is given relative to the screen's camera.
        /// </summary>
        public bool IsVisible(BoundingBox box)
        {
            return new BoundingBox(bounds.Min - gameScreen.CameraPos, bounds.Max - gameScreen.CameraPos).Intersects(box);
        }

        public virtual bool IsCollision(Collisions.ICollider second)
        {
            return bounds.Intersects(second.Bounds);
        }

        /// <summary>
        /// Only what is on the screen starts collision checks of its own.
        /// </summary>
        public virtual bool IsCollisionVisible()
        {
            return IsVisible();
        }

        public virtual void HandleCollision(Collisions.ICollider second)
        {
        }
    }
}
