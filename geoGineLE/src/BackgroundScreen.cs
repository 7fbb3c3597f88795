using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
	/// <summary>
	/// Full-viewport image that fades in and out over Configuration.ScreenFadeTime.
	/// </summary>
	internal class BackgroundScreen : GameScreen
	{
		Texture2D background;
		string backgroundName;

		Rectangle viewport;

		public BackgroundScreen(string backgroundName)
		{
			this.backgroundName = backgroundName;
		}

		public override void LoadContent()
		{
			TransitionOnTime = TimeSpan.FromSeconds(this.ScreenManager.Configuration.ScreenFadeTime);
			TransitionOffTime = TimeSpan.FromSeconds(this.ScreenManager.Configuration.ScreenFadeTime);

			background = this.ScreenManager.Game.Content.Load<Texture2D>(backgroundName);
			// The bounds are read once at load time and not re-read later.
			viewport = this.ScreenManager.GraphicsDevice.Viewport.Bounds;

			base.LoadContent();
		}

		public override void Dispose()
		{
			base.Dispose();

			// The texture belongs to the game's content manager, which caches it by name for every
			// screen that loads it, so it is let go here, not disposed.
			background = null;
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			// Passing false for coveredByOtherScreen keeps the background from fading out under
			// the menu above it. It fades only on ExitScreen.
			base.Update(gameTime, otherScreenHasFocus, false);
		}

		public override void Draw(GameTime gameTime)
		{
			this.ScreenManager.DrawBackground(viewport, background, TransitionAlpha);
		}
	}
}
