/*
 * Moves a sprite by simple 2D physics. Launch sets position, velocity, rotation, acceleration and
 * spin, and each Update advances them by the elapsed time. The collision shape is the sprite's
 * collision box, taken relative to the visual center, mirrored for flips, rotated about Z by
 * Rotation and moved to Position. UpdateBounds wraps those corners in an axis-aligned box, and
 * GetEdges returns the outline of their front face as four lines.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using welmeLor;

namespace sydedor.geoGineLE
{
    //a sprite that is launched in a given direction with the initial speed. The movement is defined by 2d physics.

    public class LaunchedComponent : SpriteComponent
    {
        public float AngularVelocity; //Rotation around the Z axes [rad/sec]

        /// <summary>
        /// Change of Velocity per second, applied in Update.
        /// </summary>
        public Vector3 Acceleration;

        /// <summary>
        /// Units per second, added to Position in each Update after the acceleration has been
        /// applied.
        /// </summary>
        public virtual Vector3 Velocity
        {
            get;
            set;
        }

        /// <summary>
        /// Position itself serves as the center, matching the corners, which are placed around
        /// Position.
        /// </summary>
        public override Vector3 Center
        {
            get { return Position; }
        }

        /// <summary>
        /// Each constructor computes bounds at once from the current Sprite, Position and Rotation.
        /// </summary>
        public LaunchedComponent(geoGineLEGame game, GameplayScreen gameScreen, Texture2D texture, SpriteEffects spriteEffects)
            : base(game, gameScreen, texture, spriteEffects)
        {
            UpdateBounds();
        }
        public LaunchedComponent(geoGineLEGame game, GameplayScreen gameScreen, Sprite sprite, SpriteEffects spriteEffects)
            : base(game, gameScreen, sprite, spriteEffects)
        {
            UpdateBounds();
        }
        public LaunchedComponent(geoGineLEGame game, GameScreen gameScreen)
            : base(game, gameScreen)
        {
            UpdateBounds();
        }
        /// <summary>
        /// Velocity is updated before Position, so this frame's acceleration already moves the
        /// sprite. With velocity (5,0,0), acceleration (0,-10,0) and 0.1 s, velocity becomes
        /// (5,-1,0) and Position moves by (0.5,-0.1,0). The base update runs first and sees the
        /// previous state, and bounds are not recalculated here.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            Velocity += Acceleration * seconds;
            Position += Velocity * seconds;
            Rotation += AngularVelocity * seconds;
        }

        /// <summary>
        /// The box is axis-aligned around rotated corners, so it grows with rotation: a 10 by 10
        /// collision square turned 45 degrees gives a box about 14.1 wide.
        /// </summary>
        public override void UpdateBounds()
        {
            bounds = BoundingBox.CreateFromPoints(GetCurrentBoundCornerPositions());
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
        }

        /// <summary>
        /// Starts with a rotation of 0.
        /// </summary>
        public void Launch(Vector3 initialPosition, Vector3 initialVelocity, Vector3 acceleration, float angularVelocity)
        {
            Launch(initialPosition, initialVelocity, acceleration, 0.0f, angularVelocity);
        }
        /// <summary>
        /// Overwrites the whole motion state. Bounds are not updated here.
        /// </summary>
        public void Launch(Vector3 initialPosition, Vector3 initialVelocity, Vector3 acceleration, float initialRotation, float angularVelocity)
        {
            Position = initialPosition;
            Velocity = initialVelocity;
            Rotation = initialRotation;
            Acceleration = acceleration;
            AngularVelocity = angularVelocity;
        }

        /// <summary>
        /// Uses corners 0 to 3, the face at Collision.Min.Z, with Z dropped. The four lines run 3
        /// to 2 to 1 to 0 and back to 3, which closes the outline. With no sprite, every edge has
        /// zero length at Position.
        /// </summary>
        public Line[] GetEdges()
        {
            Vector2[] cornersPos = GetCurrentBoundCornerPositions2D();
            Line[] edges = new Line[4];
            edges[0] = new Line(cornersPos[3], cornersPos[2]);
            edges[1] = new Line(cornersPos[2], cornersPos[1]);
            edges[2] = new Line(cornersPos[1], cornersPos[0]);
            edges[3] = new Line(cornersPos[0], cornersPos[3]);

            return edges;
        }

        /// <summary>
        /// Returns eight world-space corners. Corners 0 to 3 lie on the Min.Z face and 4 to 7 on
        /// the Max.Z face, each face ordered min-X/max-Y, max-X/max-Y, max-X/min-Y, min-X/min-Y
        /// before mirroring. Without a sprite all eight equal Position.
        /// </summary>
        protected Vector3[] GetCurrentBoundCornerPositions()
        {
            Vector3[] corners = new Vector3[8];

            if (Sprite != null)
            {
                Vector3[] nonTransformedCorners = new Vector3[8];

                // A horizontal flip mirrors X about the visual center and swaps min and max, which
                // keeps the corner order. For collision X from 0 to 10 and VisualCenter.X of 4,
                // the result is -4 and 6 unflipped and -6 and 4 flipped. A vertical flip does the
                // same for Y. Any other SpriteEffects value matches no case and leaves all corners
                // at zero, so they end up at Position.
                switch (SpriteEffects)
                {
                    case SpriteEffects.None:
                        nonTransformedCorners[0] = new Vector3(Sprite.Collision.Min.X - VisualCenter.X, Sprite.Collision.Max.Y - VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[1] = new Vector3(Sprite.Collision.Max.X - VisualCenter.X, Sprite.Collision.Max.Y - VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[2] = new Vector3(Sprite.Collision.Max.X - VisualCenter.X, Sprite.Collision.Min.Y - VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[3] = new Vector3(Sprite.Collision.Min.X - VisualCenter.X, Sprite.Collision.Min.Y - VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);

                        nonTransformedCorners[4] = new Vector3(Sprite.Collision.Min.X - VisualCenter.X, Sprite.Collision.Max.Y - VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[5] = new Vector3(Sprite.Collision.Max.X - VisualCenter.X, Sprite.Collision.Max.Y - VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[6] = new Vector3(Sprite.Collision.Max.X - VisualCenter.X, Sprite.Collision.Min.Y - VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[7] = new Vector3(Sprite.Collision.Min.X - VisualCenter.X, Sprite.Collision.Min.Y - VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        break;
                    case SpriteEffects.FlipHorizontally:
                        nonTransformedCorners[0] = new Vector3(-Sprite.Collision.Max.X + VisualCenter.X, Sprite.Collision.Max.Y - VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[1] = new Vector3(-Sprite.Collision.Min.X + VisualCenter.X, Sprite.Collision.Max.Y - VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[2] = new Vector3(-Sprite.Collision.Min.X + VisualCenter.X, Sprite.Collision.Min.Y - VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[3] = new Vector3(-Sprite.Collision.Max.X + VisualCenter.X, Sprite.Collision.Min.Y - VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);

                        nonTransformedCorners[4] = new Vector3(-Sprite.Collision.Max.X + VisualCenter.X, Sprite.Collision.Max.Y - VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[5] = new Vector3(-Sprite.Collision.Min.X + VisualCenter.X, Sprite.Collision.Max.Y - VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[6] = new Vector3(-Sprite.Collision.Min.X + VisualCenter.X, Sprite.Collision.Min.Y - VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[7] = new Vector3(-Sprite.Collision.Max.X + VisualCenter.X, Sprite.Collision.Min.Y - VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        break;
                    case SpriteEffects.FlipVertically:
                        nonTransformedCorners[0] = new Vector3(Sprite.Collision.Min.X - VisualCenter.X, -Sprite.Collision.Min.Y + VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[1] = new Vector3(Sprite.Collision.Max.X - VisualCenter.X, -Sprite.Collision.Min.Y + VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[2] = new Vector3(Sprite.Collision.Max.X - VisualCenter.X, -Sprite.Collision.Max.Y + VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);
                        nonTransformedCorners[3] = new Vector3(Sprite.Collision.Min.X - VisualCenter.X, -Sprite.Collision.Max.Y + VisualCenter.Y, Sprite.Collision.Min.Z - VisualCenter.Z);

                        nonTransformedCorners[4] = new Vector3(Sprite.Collision.Min.X - VisualCenter.X, -Sprite.Collision.Min.Y + VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[5] = new Vector3(Sprite.Collision.Max.X - VisualCenter.X, -Sprite.Collision.Min.Y + VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[6] = new Vector3(Sprite.Collision.Max.X - VisualCenter.X, -Sprite.Collision.Max.Y + VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        nonTransformedCorners[7] = new Vector3(Sprite.Collision.Min.X - VisualCenter.X, -Sprite.Collision.Max.Y + VisualCenter.Y, Sprite.Collision.Max.Z - VisualCenter.Z);
                        break;
                }
                //rotate the corner positions
                Matrix RotationMatrix = Matrix.CreateRotationZ(Rotation);
                // Rotation comes before translation so the corners turn around the visual center.
                // The other order would swing them around the world origin.
                Vector3.Transform(nonTransformedCorners, 0, ref RotationMatrix, corners, 0, 8);

                //translate the corner positions
                Matrix translationMatrix = Matrix.CreateTranslation(Position);
                // Source and target are the same array here, so the corners are transformed in
                // place.
                Vector3.Transform(corners, 0, ref translationMatrix, corners, 0, 8);
            }
            else
            {
                corners[0] = corners[1] = corners[2] = corners[3] = corners[4] = corners[5] = corners[6] = corners[7] = Position;
            }

            return corners;
        }
        /// <summary>
        /// Returns the same eight corners in the same order, with Z dropped.
        /// </summary>
        protected Vector2[] GetCurrentBoundCornerPositions2D()
        {
            Vector3[] cornersPos = GetCurrentBoundCornerPositions();
            Vector2[] retCornersPos = new Vector2[cornersPos.Length];

            for (int i = 0; i < cornersPos.Length; i++)
            {
                retCornersPos[i] = new Vector2(cornersPos[i].X, cornersPos[i].Y);
            }

            return retCornersPos;
        }
    }
}
