using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using static sydedor.geoGineLE.Entity;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// Sprite image and behaviour (several effects).
    /// </summary>
    [Serializable]
    public class Sprite
    {
        /// <summary>
        /// Sprite effect.
        /// </summary>
        public enum Effects
        {
            None,
            Sinking,
            Translucenting,
            Fade,
            Direct,
            Dissolve
        }

        /// <summary>
        /// Static members are shared by every sprite; Init must run before any sheet is loaded, or
        /// LoadSheet finds them null.
        /// </summary>
        private static ContentManager ContentManager;                       // save this once and use it only in this class

        /// <summary>
        /// Keyed by sheet path. Each cached texture keeps its reference count as an int in
        /// Texture2D.Tag.
        /// </summary>
        private static Dictionary<string, Texture2D> textures;              // textures already loaded

        /// <summary>
        /// Counts width * height * 4 bytes per cached texture, so a 256 x 128 sheet adds 131072.
        /// This assumes four bytes per pixel whatever the real format is.
        /// </summary>
        private static int                memorySize;                       // size of memory used by all the sprites

        [ContentSerializer]
        public string                     SpriteSheetPath;                  // IMAGE path
        [ContentSerializer]
        private Point                     rowAndColumnAmount;               // multisprite arrangement
        [NonSerialized]
        private Point                     currentFrame;                     // DYNAMIC index of the multisprite
        [ContentSerializer]
        private Point                     frameSize;                        // size of every and each frame
        [ContentSerializer]
        public BoundingBox                Collision;                        // box for collision, worldspace size
        [ContentSerializer]
        public bool                       IsCyclic;                         // once started, the animation will never end
        [ContentSerializer]
        public bool                       IsKillSelf;                       // when the animation once ends, the sprite will delete itself
        [NonSerialized]
        [ContentSerializerIgnoreAttribute]
        public Texture2D                  SpriteSheet;                      // DEVICE memory pixel color
        [ContentSerializer]
        public int                        FrameCount;                       // total number of frames not greater than rows*columns
        [ContentSerializer]
        public int                        FirstFrame;                       // index of the first frame (usually 0)
        [ContentSerializer]
        public Vector3                    VisualCenter;                     // from here the pivot rotates and other pivot points are calculated
        [ContentSerializer]
        public float                      Rotation;                         // in a static state of the sprite
        [ContentSerializer]
        public float                      Scale;                            // in relation to the sprite sheet texture size
        [ContentSerializer]
        public float                      FadeOut;                          // alpha value for "death" sprite
        [ContentSerializer]
        public TimeSpan                   FrameInterval = TimeSpan.Zero;    // time between switching them to the next frame
        [NonSerialized]
        private TimeSpan                  frameChangeTimer = TimeSpan.Zero; // time that remained to the next frame
        [ContentSerializer]
        public Effects                    Effect;                           // graphical effect on the sprite, if any
        public bool                       IsActive;                         // false if we don't want the sprite currently displayed

        [ContentSerializerIgnoreAttribute]
        public int                        FrameWidth                        // size of the current frame
        {
            get { return frameSize.X; }
        }
        [ContentSerializerIgnoreAttribute]
        public int                        FrameHeight                       // size of the current frame
        {
            get { return frameSize.Y; }
        }

        [ContentSerializerIgnoreAttribute]
        public int                        FrameIndex                        // number of the current frame                       
        {
            get
            {
                // Frames are numbered row by row: in a sheet four frames wide, column 1 of row 2
                // is 2 * 4 + 1 = 9.
                return currentFrame.Y * rowAndColumnAmount.X + currentFrame.X;
            }
            set
            {
                // Integer division and remainder reverse the getter; index 9 with four columns
                // gives row 2, column 1. A column count of zero throws here.
                currentFrame.Y = value / rowAndColumnAmount.X;
                currentFrame.X = value % rowAndColumnAmount.X;
            }
        }

        public static int GetLoadedCount()
        {
            return Sprite.textures.Count;
        }

        public static int GetLoadedMemorySize()
        {
            return Sprite.memorySize;
        }

        /// <summary>
        /// Sets up the shared content manager and empties the texture cache.
        /// </summary>
        /// <param name="contentManager">Content manager used to load the sprite sheets.</param>
        internal static void Init(ContentManager contentManager)
        {
            Sprite.ContentManager = contentManager;
            // Replacing the dictionary forgets every cached texture without disposing it.
            Sprite.textures = new Dictionary<string, Texture2D>();
            Sprite.memorySize = 0;
        }


        private Sprite()                                    // default values
        {
            IsActive = true;
        }

        public Sprite(Point rowAndColumnAmount, Vector3 visualCenter, float rotation, float scale, bool isCyclic,
            bool isKillSelf, TimeSpan frameInterval, BoundingBox collision, int firstFrame, float fadeOut, Effects effect)
            : this()
        {
            this.VisualCenter = visualCenter;
            this.Rotation = rotation;
            this.Scale = scale;
            this.rowAndColumnAmount = rowAndColumnAmount;
            // The frame count starts at the full grid; set FrameCount lower afterwards if the last
            // cells are empty.
            this.FrameCount = rowAndColumnAmount.X * rowAndColumnAmount.Y;
            this.IsCyclic = isCyclic;
            this.IsKillSelf = isKillSelf;
            this.FrameInterval = frameInterval;
            this.Collision = collision;
            this.FirstFrame = firstFrame;
            this.FadeOut = fadeOut;
            this.Effect = effect;
        }

        /// <summary>
        /// Instantiates a new sprite from an image file.
        /// </summary>
        /// <param name="spriteSheetPath">Image file name.</param>
        /// <param name="rowAndColumnAmount">Fragments in each row and column.</param>
        /// <param name="visualCenter">Vertex bump of the "rotate" fragment.</param>
        /// <param name="rotation">Rotation in a static state of the sprite.</param>
        /// <param name="scale">Zoom the image to the specified output size.</param>
        /// <param name="isCyclic">True - when the animation starts, it loops forewer; else single shot.</param>
        /// <param name="isKillSelf">True - object will be deleted when the animation extinguishes; else it will wait for Killing.</param>
        /// <param name="frameInterval"> Time between showing of the next fragment.</param>
        /// <param name="collision">Empty or containig size of the chape of the collision box.</param>
        /// <param name="firstFrame">Animation start framem usually the first one.</param>
        /// <param name="fadeOut">Alpha value for the "death" sprite.</param>
        /// <param name="effect">Sprite transformation effect.</param>
        public Sprite(string spriteSheetPath, Point rowAndColumnAmount, Vector3 visualCenter, float rotation, float scale, bool isCyclic,
            bool isKillSelf, TimeSpan frameInterval, BoundingBox collision, int firstFrame, float fadeOut, Effects effect)
            : this(rowAndColumnAmount, visualCenter, rotation, scale, isCyclic, isKillSelf, frameInterval, collision, firstFrame, fadeOut, effect)
        {
            this.SpriteSheetPath = spriteSheetPath;
        }

        /// <summary>
        /// Instantiates a new sprite from a texture.
        /// </summary>
        /// <param name="spriteSheet">Texture of the sprite sheet.</param>
        /// <param name="rowAndColumnAmount">Fragments in each row and column.</param>
        /// <param name="visualCenter">Vertex bump of the "rotate" fragment.</param>
        /// <param name="rotation">Rotation in a static state of the sprite.</param>
        /// <param name="scale">Zoom the image to the specified output size.</param>
        /// <param name="isCyclic">True - when the animation starts, it loops forewer; else single shot.</param>
        /// <param name="isKillSelf">True - object will be deleted when the animation extinguishes; else it will wait for Killing.</param>
        /// <param name="frameInterval"> Time between showing of the next fragment.</param>
        /// <param name="collisions">Empty or containig size of the chape of the collision box.</param>
        /// <param name="firstFrame">Animation start framem usually the first one.</param>
        /// <param name="fadeOut">Alpha value for the "death" sprite.</param>
        /// <param name="effect">Sprite transformation effect.</param>
        public Sprite(Texture2D spriteSheet, Point rowAndColumnAmount, Vector3 visualCenter, float rotation, float scale, bool isCyclic,
            bool isKillSelf, TimeSpan frameInterval, BoundingBox collisions, int firstFrame, float fadeOut, Effects effect)
            : this(string.Empty, rowAndColumnAmount, visualCenter, rotation, scale, isCyclic, isKillSelf, frameInterval, collisions, firstFrame, fadeOut, effect)
        {
            this.SpriteSheet = spriteSheet;
            // The frame size is the sheet split evenly: a 512 x 256 sheet in a 4 x 2 grid gives
            // 128 x 128 frames, with any remainder pixels ignored.
            this.frameSize = new Point(this.SpriteSheet.Width / rowAndColumnAmount.X, this.SpriteSheet.Height / rowAndColumnAmount.Y);
        }

        /// <summary>
        /// Instantiates a new Sprite from an instance of existed one.
        /// </summary>
        /// <param name="sourceSprite">The whole "instance" to be copied or instantiated from.</param>
        public Sprite(Sprite sourceSprite)
            : this(sourceSprite.rowAndColumnAmount, sourceSprite.VisualCenter, sourceSprite.Rotation,
            sourceSprite.Scale, sourceSprite.IsCyclic, sourceSprite.IsKillSelf, sourceSprite.FrameInterval,
            sourceSprite.Collision, sourceSprite.FirstFrame, sourceSprite.FadeOut, sourceSprite.Effect)
        {
            // The path is copied so AddRef can load the sheet or reuse it from the cache, counting
            // the reference. A source built from a Texture2D has only an empty path, so its copy
            // shares the source's instance.
            this.SpriteSheetPath = sourceSprite.SpriteSheetPath;
            if (String.IsNullOrEmpty(this.SpriteSheetPath))
            {
                this.SpriteSheet = sourceSprite.SpriteSheet;
            }
            else
            {
                this.AddRef();
            }
            // This line needs SpriteSheet to be set, which AddRef guarantees or it throws.
            this.frameSize = new Point(this.SpriteSheet.Width / rowAndColumnAmount.X, this.SpriteSheet.Height / rowAndColumnAmount.Y);
        }

        public void LoadSheet()
        {
            // Sprites built directly from a texture have an empty path and cannot be reloaded
            // through the cache.
            if (String.IsNullOrEmpty(SpriteSheetPath))
                throw new System.ArgumentException("Cannot load the sprite sheet from a null or empty path. Did you supply the sprite sheet directly and call this method unintentionally?");
            try
            {
                // A sprite that already holds a sheet is left alone, so calling this twice does
                // not add a second reference.
                if (SpriteSheet == null)
                {
                    if (textures.ContainsKey(SpriteSheetPath))
                    {
                        SpriteSheet = textures[SpriteSheetPath];
                        // A cache hit adds one to the shared count in Tag.
                        SpriteSheet.Tag = (int)SpriteSheet.Tag + 1;
                    }
                    else
                    {
                        SpriteSheet = ContentManager.Load<Texture2D>(SpriteSheetPath);
                        // Memory is counted only when the texture is first loaded, not on each
                        // cache hit.
                        memorySize += SpriteSheet.Width * SpriteSheet.Height * 4;
                        // A fresh load starts with a count of one for this sprite. Name stores the
                        // cache key so Dispose and DisposeReleased can remove the entry.
                        SpriteSheet.Tag = 1;
                        SpriteSheet.Name = SpriteSheetPath;
                        textures.Add(SpriteSheetPath, SpriteSheet);
                    }
                    this.frameSize = new Point(this.SpriteSheet.Width / rowAndColumnAmount.X, this.SpriteSheet.Height / rowAndColumnAmount.Y);
                }
            }
            catch (Exception exc)
            {
                // Any failure, including a missing Init or a bad path, is rethrown with the path
                // and the inner exception text.
                throw new Exception("Can't load texture " + SpriteSheetPath + "\n" + exc.ToString());
            }
        }

        /// <summary>
        /// Disposes the texture and removes it from the cache no matter what the reference count
        /// is, so other sprites that share it are left holding a disposed texture. A texture that
        /// was handed in, not loaded by path, was never counted or cached.
        /// </summary>
        public void Dispose()
        {
            if (SpriteSheet != null)
            {
                if (!String.IsNullOrEmpty(SpriteSheetPath))
                {
                    memorySize -= SpriteSheet.Width * SpriteSheet.Height * 4;
                    textures.Remove(SpriteSheet.Name);
                }
                SpriteSheet.Dispose();
                SpriteSheet = null;
            }
        }

        /// <summary>
        /// Call after the screen change - delete all the unused textures.
        /// Do not create new sprites (they can be delated too, single ones or in a store) before calling this method.
        /// It does not consider any references to the sprite, so it can delete the object which is in use as well!
        /// </summary>
        public static void DisposeReleased()
        {
            List<Texture2D> texturesToDelete = new List<Texture2D>();
            foreach (Texture2D texture in textures.Values)
            {
                // Only textures whose count has dropped to zero are collected; they go in a
                // separate list first because the dictionary cannot be changed while it is being
                // enumerated.
                if ((int)texture.Tag == 0)
                {
                    texturesToDelete.Add(texture);
                }
            }
            foreach (Texture2D texture in texturesToDelete)
            {
                Sprite.memorySize -= texture.Width * texture.Height * 4;
                Sprite.textures.Remove(texture.Name);
                texture.Dispose();
            }
        }

        public void AddRef()
        {
            LoadSheet();
        }

        public void Release()
        {
            if (SpriteSheet != null)
            {
                // The count never goes below zero, and a texture whose Tag is not set is skipped.
                // The texture stays cached until DisposeReleased runs.
                if (SpriteSheet.Tag != null && (int)SpriteSheet.Tag > 0)
                {
                    SpriteSheet.Tag = (int)SpriteSheet.Tag - 1;
                }
            }
        }

        /// <summary>
        /// Switch sprite frame taking into accound the frame's pause.
        /// </summary>
        /// <param name="gameTime">How much time passed between the previous update and the new one.</param>
        public void Update(GameTime gameTime)
        {
            if (IsActive)
            {
                // The timer holds an absolute game time for the next frame change, not the time
                // that is left.
                if (frameChangeTimer <= gameTime.TotalGameTime)
                {
                    // If the game has fallen a whole interval or more behind, the schedule
                    // restarts from now so skipped frames are not played in a burst. Otherwise the
                    // timer steps by one interval so the frame rate does not drift.
                    if (frameChangeTimer + FrameInterval <= gameTime.TotalGameTime)
                    {
                        frameChangeTimer = gameTime.TotalGameTime + FrameInterval;
                    }
                    else
                    {
                        frameChangeTimer += FrameInterval;
                    }
                    // put the frame to the next position
                    currentFrame.X++;
                    if (currentFrame.X >= rowAndColumnAmount.X)
                    {
                        currentFrame.X = 0;
                        currentFrame.Y++;
                    }
                    // FrameIndex is worked out from the row and column, so FrameCount values below
                    // the grid size stop the animation early.
                    if (FrameIndex >= FrameCount)        // if no frames left...
                    {
                        if (IsCyclic)                    // start over and replay again
                        {
                            FrameIndex = 0;
                        }
                        else
                        {
                            if (IsKillSelf)
                            {
                                IsActive = false;
                            }
                            // A non-cyclic sprite holds its last frame; with IsKillSelf it also
                            // becomes inactive, so Update stops changing frames.
                            FrameIndex = FrameCount - 1; // stop at the last frame
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draw the sprite on the screen.
        /// </summary>
        /// <param name="spriteBatch">Multisprite helper object.</param>
        /// <param name="position">2D screen position.</param>
        public void Draw(SpriteBatch spriteBatch, Vector3 position)
        {
            // The origin is VisualCenter; the overload below applies Scale, so no more is passed.
            this.Draw(spriteBatch, position, Color.White, 0, this.VisualCenter, 1.0f, SpriteEffects.None, 0.0f);
        }
        /// <summary>
        /// Draw the sprite on the screen.
        /// </summary>
        /// <param name="spriteBatch">Multisprite helper object.</param>
        /// <param name="position">2D screen position.</param>
        /// <param name="layerDepth">Depth of the object on the screen (pixel or Vector3.Z).</param>
        public void Draw(SpriteBatch spriteBatch, Vector3 position, float layerDepth)
        {
            this.Draw(spriteBatch, position, Color.White, 0.0f, VisualCenter, 1.0f, SpriteEffects.None, layerDepth);
        }

        /// <summary>
        /// Draw the sprite on the screen.
        /// </summary>
        /// <param name="spriteBatch">Multisprite helper object.</param>
        /// <param name="position">2D screen position.</param>
        /// <param name="color">Sprite color (alpha for fade).</param>
        /// <param name="rotation">Rotation angle.</param>
        /// <param name="origin">To rotate the image around the center.</param>
        /// <param name="scale">Scaling factor.</param>
        /// <param name="spriteEffect">Invert the image horizontally or vertically.</param>
        /// <param name="layerDepth">Depth of the object on the screen (pixel or Vector3.Z).</param>
        public void Draw(SpriteBatch spriteBatch, Vector3 position, Color color, float rotation, Vector3 origin, float scale, SpriteEffects spriteEffect, float layerDepth)
        {
            // Only X and Y of the position and origin are used; Z is dropped. The source rectangle
            // picks the current frame from the sheet grid.
            spriteBatch.Draw(
                this.SpriteSheet,
                new Vector2(position.X, position.Y),
                new Rectangle(frameSize.X * currentFrame.X, frameSize.Y * currentFrame.Y, frameSize.X, frameSize.Y),
                color,
                rotation + this.Rotation,
                new Vector2(origin.X, origin.Y),
                scale * this.Scale,
                spriteEffect,
                layerDepth);
        }

        /// <summary>
        /// Draw partially the the sprite on the screen.
        /// </summary>
        /// <param name="spriteBatch">Multisprite helper object.</param>
        /// <param name="position">2D screen position.</param>
        /// <param name="color">Sprite color (alpha for fade).</param>
        /// <param name="rotation">Rotation angle.</param>
        /// <param name="origin">To rotate the image around the center.</param>
        /// <param name="scale">Scaling factor.</param>
        /// <param name="spriteEffect">Invert the image horizontally or vertically.</param>
        /// <param name="layerDepth">Depth of the object on the screen (pixel or Vector3.Z).</param>
        /// <param name="sinking">Percentage of the picture left to be displayed.</param>
        public void DrawSinking(SpriteBatch spriteBatch, Vector3 position, Color color, float rotation, Vector3 origin, float scale, SpriteEffects spriteEffect, float layerDepth, float sinking)
        {
            spriteBatch.Draw(
                this.SpriteSheet,
                new Vector2(position.X, position.Y + frameSize.Y * (1 - sinking) * scale * this.Scale),
                new Rectangle(frameSize.X * currentFrame.X, frameSize.Y * currentFrame.Y, frameSize.X, (int)(frameSize.Y * sinking)),
                color,
                rotation + this.Rotation,
                new Vector2(origin.X, origin.Y),
                scale * this.Scale,
                spriteEffect,
                layerDepth);
        }

        /// <summary>
        /// Sets the frame index and activates the sprite.
        /// </summary>
        /// <param name="frameIndex">Frame number.</param>
        public void PlayFromFrameIndex(int frameIndex)
        {
            // For an animated sheet the index is moved back by one, so the next Update steps onto
            // frameIndex itself. A single-frame sprite always shows frame 0.
            this.FrameIndex = rowAndColumnAmount.X > 1 || rowAndColumnAmount.Y > 1 ? frameIndex - 1 : 0;
            this.IsActive = true;
        }

        /// <summary>
        /// Used for external setting.
        /// </summary>
        /// <param name="interval">The frame interval to be set to.</param>
        public void SetFrameInterval(TimeSpan interval)
        {
            this.FrameInterval = interval;
        }
    }

    /// <summary>
    /// Stores a batch of sprites.
    /// </summary>
    [Serializable]
    public class SpriteStore
    {
        [ContentSerializerAttribute]
        private Dictionary<string, Sprite> Sprites;     // array of sprites

        /// <summary>
        /// Indexer for spriteAlias.
        /// </summary>
        public Sprite this[string spriteAlias]
        {
            get
            {
                try
                {
                    // Each lookup returns a new copy, which adds one to the shared texture count;
                    // callers are expected to Release it when done.
                    return new Sprite(Sprites[spriteAlias]);
                }
                catch (Exception exc)
                {
                    // A missing alias and a failed texture load both end up here.
                    throw new Exception("Sprite " + spriteAlias + " not found!\n\n" + exc.ToString());
                }
            }
        }

        public SpriteStore()
        {
        }

        public SpriteStore(Dictionary<string, Sprite> sprites)
            : this()
        {
            this.Sprites = sprites;
        }

        public void Clear()
        {
            this.Sprites.Clear();
        }

        /// <summary>
        /// Appends the records from the given store.
        /// A record whose key already exists is skipped; this store's record stays.
        /// </summary>
        /// <param name="spriteStore">SpriteStore to append.</param>
        public void Add(SpriteStore spriteStore)
        {
            try
            {
                foreach (KeyValuePair<string, Sprite> kvp in spriteStore.Sprites)
                {
                    if (!this.Sprites.ContainsKey(kvp.Key))
                    {
                        this.Sprites.Add(kvp.Key, kvp.Value);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Initialize(ContentManager contentManager)
        {
            Sprite.Init(contentManager);
        }

        public void Dispose()
        {
            // Each texture is disposed without regard to its reference count, including textures
            // that copies handed out by the indexer still use.
            foreach (Sprite sprite in Sprites.Values)
            {
                sprite.Dispose();
            }
        }
    }
}
