using Microsoft.Xna.Framework;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// A drawable component of a geoGineLEGame that can put away its Enabled and Visible state and
    /// bring it back, as GameplayScreen does around a pause.
    /// </summary>
    public class RestorableStateComponent : DrawableGameComponent
    {
        private bool storedEnabled;
        private bool storedVisible;

        public new geoGineLEGame Game
        {
            get { return (geoGineLEGame)base.Game; }
        }

        public RestorableStateComponent(geoGineLEGame game)
            : base(game)
        {
        }

        public void StoreState()
        {
            storedEnabled = Enabled;
            storedVisible = Visible;
        }

        public void RestoreState()
        {
            Enabled = storedEnabled;
            Visible = storedVisible;
        }
    }
}
