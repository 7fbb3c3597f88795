/*
 * Holds shared constants: the HUD draw order, sprite layer depths and a tower iteration cap.
 * Depths run from 0 to 1, with debug, screen fade and text near 0 and sea, background and blank
 * near 1.
 */
using Microsoft.Xna.Framework;

namespace sydedor.geoGineLE {
    static class GameConstants {
        public const int HUDDrawOrder = 50;
        public const float DepthEntity = 0.5f;
        public const float DepthWaveSinking = 0.08f;
        public const float DepthShield = 0.09f;
        public const float DepthFloatingAnimal = 0.94f;
        public const float DepthWave = 0.95f;
        public const float DepthSea = 0.951f;
        public const float DepthBackground = 0.9999f;
        public const float DepthBlank = 1f;
        public const float DepthDebug = 0.0f;
        public const float DepthScreenFade = 0.01f;
        public const float DepthText = 0.02f;
        public const float DepthTextShadow = 0.03f;
        public const float DepthWeather = 0.04f;
        public const float DepthFlyingAnimal = 0.05f;
        public const float DepthBonusNotify = 0.06f;
        public const float DepthHit = 0.07f;

        public const int MaxTowerIterations = 10;
    }
}
