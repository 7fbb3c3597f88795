namespace sydedor.geoGineLE
{
    /// <summary>
    /// A screen that counts down before play goes on. The pause menu hands control back to it.
    /// </summary>
    internal class CountdownScreen : GameScreen
    {
        /// <summary>
        /// Goes on after the pause menu, with the sounds the pause held.
        /// </summary>
        public void ResumeCountdown()
        {
            AudioManager.PauseResumeSounds(true);
        }
    }
}
