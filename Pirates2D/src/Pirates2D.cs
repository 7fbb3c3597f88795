#region Using Statements

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using sydedor.geoGineLE;

#if WINDOWS
using System.Windows.Forms;
#endif

#endregion

namespace sydedor.Pirates2D {
    public class Pirates2DGame : geoGineLEGame {

        public Pirates2DGame()
            : base(ContentModes.Default,
            1335844834531486486
                  ) {
            graphics.IsFullScreen = false;

            graphics.PreferredBackBufferWidth = 1024;
            graphics.PreferredBackBufferHeight = 768;

            CameraStart = new Vector3(0, -4, 0);

            PositionScale =
            SpriteScale = 1f;
            TextScale = PositionScale;

            IsMouseVisible = true;
        }
    }
#if WINDOWS || XBOX || LINUX
    static class Program {

        static void Main(string[] args) {
            using (Pirates2DGame game = new Pirates2DGame()) {
#if WINDOWS
                Form appForm = (Form)
                Control.FromHandle(game.Window.Handle);
                appForm.ControlBox = false;
#endif

                game.Run();
            }
        }
    }
#endif
}
