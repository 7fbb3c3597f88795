/*
 * A sprite component whose removal first tells the gameplay screen to drop it as a hit, then
 * releases the sprite through the base class.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
	public class HitComponent: SpriteComponent
	{
		public HitComponent(geoGineLEGame game, GameScreen gameScreen, Sprite sprite, SpriteEffects spriteEffects) :
			base(game, gameScreen, sprite, spriteEffects)
		{
		}

		public override void Remove()
		{
			(gameScreen as GameplayScreen).RemoveHit(this);
			base.Remove();
		}
	}
}
