/*
 * Draws an animated sprite at a camera-relative position and keeps a collision box built from the
 * sprite's collision area. Assigning Sprite refreshes the visual center, half frame size and
 * bounds. Update advances the animation once per frame. For fading or kill-self sprites it sets a
 * deadline in KillSelfTime and removes the component when that deadline passes, and Draw reads the
 * same deadline to fade or sink the sprite out.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using welmeLor;

namespace sydedor.geoGineLE
{
	public class SpriteComponent: TexturedDrawableGameComponent
	{
		private static Random random = new Random();
		protected Vector2 halfFrameSize;
		protected Sprite _sprite;
		/// <summary>
		/// Zero means a deadline is still to be set. MaxValue, set for sprites that are not
		/// kill-self at construction, means no deadline is ever set.
		/// </summary>
		public TimeSpan KillSelfTime;

		public virtual Sprite Sprite
		{
			get
			{
				return _sprite;
			}

			set
			{
				KillSelfTime = TimeSpan.Zero;

				// The same sprite is taken again when it has gone inactive, which restarts it from
				// frame 0.
				if ((_sprite != value) || (_sprite != null && !_sprite.IsActive))
				{
					if (value != null)
					{
						_sprite = value;
						VisualCenter = _sprite.VisualCenter;
						halfFrameSize = new Vector2(_sprite.FrameWidth, _sprite.FrameHeight) * 0.5f;

						if (!_sprite.IsActive)
						{
							ResetSprite();
						}
					}
					else
					{
						halfFrameSize = Vector2.Zero;
						VisualCenter = Vector3.Zero;
						_sprite = null;
					}
					UpdateBounds();
				}
			}
		}

		public override void UpdateBounds()
		{
			if (_sprite != null)
			{
				// The sprite's collision box is offset by Position. Without a sprite, the bounds
				// shrink to a point at Position.
				bounds = new BoundingBox(Position + _sprite.Collision.Min, Position + _sprite.Collision.Max);
			}
			else
			{
				bounds = new BoundingBox(Position, Position);
			}
		}

		public override float Width
		{
			get
			{				
				return Sprite != null ? Sprite.FrameWidth * Sprite.Scale * Scale : 0.0f; 
			}
		}

		public override float Height
		{
			get
			{
				return Sprite != null ? Sprite.FrameHeight * Sprite.Scale * Scale : 0.0f;
			}
		}

		public override Vector3 Center
		{
			get
			{
				// Uses the unscaled half frame size, unlike Width and Height, which multiply by
				// both the sprite's and the component's Scale.
				return Position + new Vector3(halfFrameSize, 0);
			}
		}

		public SpriteComponent(geoGineLEGame game, GameScreen gameScreen, Sprite sprite, SpriteEffects spriteEffects) :
			base(game, gameScreen, sprite != null ? sprite.SpriteSheet : null, spriteEffects)
		{
			if (sprite != null && sprite.FirstFrame != 0)
			{
				Sprite = sprite;
				if (Sprite.FirstFrame == -1)
				{
					Sprite.PlayFromFrameIndex(random.Next(Sprite.FrameCount));
				}
			}
			else
			{
				Sprite = sprite;
			}

			if (Sprite != null && Sprite.IsKillSelf)
			{
				KillSelfTime = TimeSpan.Zero;
			}
			else
			{
				KillSelfTime = TimeSpan.MaxValue;
			}

			UpdateBounds();
		}

		public SpriteComponent(geoGineLEGame game, GameScreen gameScreen, Texture2D texture, SpriteEffects spriteEffects) :
			this(game, gameScreen, new Sprite(texture, new Point(1, 1), new Vector3(texture.Width, texture.Height, 0) * 0.5f, 0, 1, false, false, TimeSpan.Zero, new BoundingBox(), 0, 0, Sprite.Effects.Translucenting), spriteEffects)
		{
		}

		public SpriteComponent(geoGineLEGame game, GameScreen gameScreen)
			: base(game, gameScreen)
		{
			KillSelfTime = TimeSpan.MaxValue;
			UpdateBounds();
		}

		public virtual void Remove()
		{
			if (Sprite != null)
			{
				Sprite.Release();
				Sprite = null;
			}
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			if (Sprite != null)
			{
				// Makes Sprite.Update run exactly once per frame, even when the sprite both fades
				// and kills itself.
				bool b_update = false;

				if (Sprite.FadeOut > 0.0f)
				{
					if (KillSelfTime == TimeSpan.Zero && IsVisible())
					{
						// The fade deadline starts when the component is first visible. Because it
						// is set here first, it also serves the kill-self branch below, which only
						// fills a Zero value.
						KillSelfTime = TimeSpan.FromSeconds(Sprite.FadeOut + gameTime.TotalGameTime.TotalSeconds);
					}
					Sprite.Update(gameTime);
					b_update = true;
				}

				if (Sprite.IsKillSelf)
				{
					if (KillSelfTime == TimeSpan.Zero && IsVisible())
					{
						// The deadline is the full animation length past now: 8 frames of 100 ms
						// first seen at 5.0 s end at 5.8 s.
						KillSelfTime = new TimeSpan(Sprite.FrameCount * Sprite.FrameInterval.Ticks + gameTime.TotalGameTime.Ticks);
					}
					if (!b_update)
					{
						Sprite.Update(gameTime);
						b_update = true;
					}
					if (KillSelfTime != TimeSpan.Zero && KillSelfTime <= gameTime.TotalGameTime)
					{
						Sprite.IsActive = false;
						Remove();
					}
				}

				if (!b_update)
				{
					Sprite.Update(gameTime);
				}
			}
		}

		public void ResetSprite()
		{
			Sprite.PlayFromFrameIndex(0);
		}

		public void Pause()
		{
			Sprite.IsActive = false;
		}

		public void Resume()
		{
			Sprite.IsActive = true;
		}

		public override void Draw(GameTime gameTime)
		{
			if (Sprite != null)
			{
				GameplayScreen gameplayScreen = gameScreen as GameplayScreen;
				// Screen position is the offset from the camera, scaled by Game.PositionScale.
				// Depth Z passes through unchanged.
				Vector3 position = new Vector3(
					(Position.X - gameplayScreen.CameraPos.X) * Game.PositionScale,
					(Position.Y - gameplayScreen.CameraPos.Y) * Game.PositionScale,
					Position.Z
				);

				// The origin is mirrored on flipped axes: a frame width of 64 and a scaled center
				// X of 20 give origin X 44 when flipped horizontally.
				Vector3 origin = new Vector3(
					(SpriteEffects & SpriteEffects.FlipHorizontally) == 0 ? VisualCenter.X * Game.VisualCenterScale : Sprite.FrameWidth - VisualCenter.X * Game.VisualCenterScale,
					(SpriteEffects & SpriteEffects.FlipVertically) == 0 ?  VisualCenter.Y * Game.VisualCenterScale : Sprite.FrameHeight - VisualCenter.Y * Game.VisualCenterScale,
					VisualCenter.Z);

				if (Sprite.FadeOut > 0.0f)
				{
					switch (Sprite.Effect)
					{
						case Sprite.Effects.Sinking:
							// Fraction of fade time left, clamped to [0,1]: FadeOut of 2 s with
							// 0.5 s left gives 0.25.
							float f_sinkRatio = QMath.Clamp((float)(KillSelfTime.TotalSeconds - gameTime.TotalGameTime.TotalSeconds) / Sprite.FadeOut, 0.0f, 1.0f);

							Sprite.DrawSinking(
							spriteBatch,
							position,
							Color.White * Alpha,
							Rotation,
							origin,
							Scale * Game.SpriteScale,
							SpriteEffects,
							LayerDepthCorrected,
							f_sinkRatio);

							return;
						case Sprite.Effects.Translucenting:
							// Alpha is scaled by the same fraction of fade time left before
							// clamping.
							float f_alpha = QMath.Clamp((Alpha) * ((float)(KillSelfTime.TotalSeconds - gameTime.TotalGameTime.TotalSeconds) / Sprite.FadeOut), 0.0f, 1.0f);

							Sprite.Draw(
								spriteBatch,
								position,
								Color.White * f_alpha,
								Rotation,
								origin,
								Scale * Game.SpriteScale,
								SpriteEffects,
								LayerDepthCorrected);

							return;
						// Any other effect with a positive FadeOut draws nothing.
						default:
							return;
					}
				}

				Sprite.Draw(
						spriteBatch,
						position,
						Color.White * Alpha,
						Rotation,
						origin,
						Scale * Game.SpriteScale,
						SpriteEffects,
						LayerDepthCorrected);
			}
		}
	}
}
