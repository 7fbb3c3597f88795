using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using welmeLor;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// A progress bar that can be change its sprite depending on the progress
    /// </summary>
    public class ProgressBarComponent : SpriteComponent
    {
        public enum ProgressBarTypes
        {
            Filled, //When the progress is changed a fixed number of sprites are filled
            Sign //The same sprite is moved
        }

        public float Size;
        public float Progress;

        struct BarItemTypes
        {
            public Sprite Sprite;
            public int ProgressLimit;
        }
        private BarItemTypes[] barItemTypes;
        private ProgressBarTypes Type;

        //let number1,number2,number3 as ProgressLimit of sprite1,sprite2,sprite3,
        //sprite1 is displayed if the progress is equal or less than number1,
        //sprite2 is displayed if the progress is greater than number1 and equal or less than number2,
        //sprite3 is displayed if the progress is greater than number2
        //number3 is ignored
        public ProgressBarComponent(geoGineLEGame game, GameScreen gameScreen, SpriteStore spriteStore, string sprites, float size, ProgressBarTypes type, SpriteEffects spriteEffects) 
            : base(game, gameScreen, (Sprite)null, spriteEffects)
        {
            Size = size;
            Type = type;
            string[] temp = sprites.Split(new char[]{',',';',':'});
            barItemTypes = new BarItemTypes[(temp.Length + 1) / 2];
            for (int i = 0; i < barItemTypes.Length - 1; i++)
            {
                barItemTypes[i].Sprite = spriteStore[temp[i * 2]];
                barItemTypes[i].ProgressLimit = int.Parse(temp[i * 2 + 1]);
            }
            barItemTypes[barItemTypes.Length - 1].Sprite = spriteStore[temp[(barItemTypes.Length - 1) * 2]];
        }

        public override void Draw(GameTime gameTime)
        {
            // Picks the first item whose limit exceeds Progress*100, or the last sprite otherwise.
            // For example Progress 0.5 with limits 30,70 gives the second sprite. An exact match
            // keeps the sprite of that limit.
            Sprite = barItemTypes[barItemTypes.Length - 1].Sprite;
            for (int i = 0; i < barItemTypes.Length - 1; i++)
            {
                if (Progress * 100 <= barItemTypes[i].ProgressLimit)
                {
                    Sprite = barItemTypes[i].Sprite;
                    break;
                }
            }
            // Position is moved temporarily for each draw and restored at the end, so Draw leaves
            // the component where it was.
            Vector3 currentPosition = Position;
            switch (Type)
            {
                case ProgressBarTypes.Filled:
                    // Filled draws floor(Progress*Size/Width) copies, each shifted one Width to
                    // the right, starting one Width past Position; for example 0.5*200/20 gives 5
                    // copies.
                    int numberOfframes = (int)(Progress * Size / Width);
                    Vector3 position = Position;
                    for (int i = 0; i < numberOfframes; i++)
                    {
                        position.X += Width;
                        Position = position;
                        base.Draw(gameTime);
                    }
                    break;
                case ProgressBarTypes.Sign:
                    Vector3 newPosition = Position;
                    // Sign draws one copy moved left by Progress*Size.
                    newPosition.X -= Progress * Size;
                    Position = newPosition;
                    base.Draw(gameTime);
                    break;
            }
            Position = currentPosition;
        }
    }
}
