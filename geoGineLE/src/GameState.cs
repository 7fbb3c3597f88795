/*
 * Mutable value type grouping one game session's progress, resources and weapons.
 */
namespace sydedor.geoGineLE
{
    public struct GameState
    {
        public byte Difficulty;
        public int GamePhasesPassed;
        public float Score;
        public float Money;
        public int Lifes;
        public float Health;
        public int ActiveWeapons;
        /// <summary>
        /// Copies of this struct share the same array.
        /// </summary>
        public int[] GunPortWeapons;
    }
}
