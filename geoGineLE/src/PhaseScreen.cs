/*
 * Shows a full-screen interlude that either plays a video or draws a background, with optional
 * centred text, and then hands control to the next screen. The constructor stores the routing
 * flags and creates a video player only when a video is named. LoadContent loads either the video
 * or the background texture. HandleInput starts playback on its first call and pauses or resumes
 * it as the window loses or regains focus. It also calls Exit when playback ends, when the screen
 * need not wait for the user, or on a key, click or touch. Exit runs once and picks the following
 * screen from the type of the screen to restore and from nextGamePhasesPassed.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

namespace sydedor.geoGineLE
{
  public class PhaseScreen : GameScreen
  {
    /// <summary>
    /// Zero or more means play continues and this value goes to the gameplay screen. A negative
    /// value means the game is over, and Exit routes to the high score table or the main menu.
    /// </summary>
    private int nextGamePhasesPassed;
    /// <summary>
    /// Passed on unchanged, with isPhaseScreen, to GameplayScreen.NextGamePhaseFinish when play
    /// continues.
    /// </summary>
    private bool isClearPrevious;
    private bool isPhaseScreen;
    /// <summary>
    /// When false, HandleInput leaves the screen by itself: at the end of the video, or as soon as
    /// a screen without video becomes Active.
    /// </summary>
    private bool isWaitForUser;
    private bool isCancelable;

    private string backgroundTextureName, videoName, textName;
    private Texture2D backgroundTexture;
    private Video video;
    private VideoPlayer videoPlayer;

    private Vector2 titlePosition, textShadowVector;
    private Rectangle viewport;

    /// <summary>
    /// videoPlayerPaused records only pauses made because the game lost focus. isExited makes Exit
    /// take effect once. isMousePressed remembers a left-button press until its release.
    /// </summary>
    private bool videoPlayerPaused, isVideoStarted, isMousePressed, isExited;

    /// <summary>
    /// Its runtime type decides where Exit goes. Only a GameplayScreen can continue the game; any
    /// other type leads to the main menu.
    /// </summary>
    private GameScreen screenToRestore;

    public PhaseScreen(GameScreen returnToScreen, int nextGamePhasesPassed, bool isClearPrevious,
      bool isPhaseScreen, string videoName, string backgroundTextureName, string textName,
      bool isWaitForUser, bool isCancelable)
    {
      screenToRestore = returnToScreen;
      this.nextGamePhasesPassed = nextGamePhasesPassed;
      this.isClearPrevious = isClearPrevious;
      this.isPhaseScreen = isPhaseScreen;
      this.isWaitForUser = isWaitForUser;
      this.isCancelable = isCancelable;

      this.backgroundTextureName = backgroundTextureName;
      this.videoName = videoName;
      this.textName = textName;

      // Only a screen with a video owns a player. Later video steps check videoPlayer or videoName
      // for null, so a screen without video skips them.
      if (videoName != null)
      {
        videoPlayer = new VideoPlayer();
        videoPlayer.IsLooped = false;
      }
    }

    public override void LoadContent()
    {
      // Fading in and out both use the configured screen fade time.
      TransitionOnTime = TimeSpan.FromSeconds(ScreenManager.Configuration.ScreenFadeTime);
      TransitionOffTime = TimeSpan.FromSeconds(ScreenManager.Configuration.ScreenFadeTime);

      // A named video takes precedence and no texture is loaded. Without a video, the named
      // texture is used, or the black UI texture when none is named.
      if (videoName != null)
        video = Load<Video>(videoName);
      else
      {
        if (backgroundTextureName != null)
          backgroundTexture = Load<Texture2D>(backgroundTextureName);
        else
          backgroundTexture = Load<Texture2D>("textures/ui/black");
      }

      textShadowVector = ScreenManager.Configuration.TextShadowVector;
      // Captured once at load. Both the video frame and the background are stretched to these
      // bounds.
      viewport = ScreenManager.GraphicsDevice.Viewport.Bounds;
      titlePosition = ScreenManager.Configuration.HighScoreTitlePosition;

      base.LoadContent();
    }

    public override void Dispose()
    {
      // The player is disposed. The video and the texture belong to the game's content manager,
      // which caches them by name for every screen that loads them, so neither is disposed.
      base.Dispose();

      if (videoPlayer != null)
        videoPlayer.Dispose();

      backgroundTexture = null;
    }

    public override void HandleInput(InputState input)
    {
      // While the game is inactive a started video is paused once and the method returns, so no
      // input or automatic exit is handled until focus comes back.
      if (videoPlayer != null && isVideoStarted)
      {
        if (!ScreenManager.Game.IsActive)
        {
          if (!videoPlayerPaused)
          {
            videoPlayer.Pause();
            videoPlayerPaused = true;
          }
          return;
        }
        else
        {
          if (videoPlayerPaused)
          {
            videoPlayer.Resume();
            videoPlayerPaused = false;
          }
        }
      }

      // Playback starts on the first HandleInput call after loading, and isVideoStarted keeps it
      // from starting twice. In zip content mode the .wmv file is copied out to a temporary file
      // first.
      if (!isVideoStarted && videoName != null)
      {
        if (ScreenManager.Game.ContentMode == geoGineLEGame.ContentModes.Zip)
          ScreenManager.Game.TmpZipFileCopy(videoName + ".wmv");
        if (videoPlayer != null)
        {
          videoPlayer.Play(video);
          isVideoStarted = true;
        }
      }

      if (!isWaitForUser)
      {
        if (videoPlayer != null)
        {
          // With a video, leaving waits for the player to report Stopped while the game has focus.
          if (ScreenManager.Game.IsActive && videoPlayer.State == MediaState.Stopped)
            Exit();
        }
        else
        {
          // Without a video, the screen leaves as soon as it reaches the Active state, so it shows
          // only for its fade-in.
          if (ScreenState == ScreenState.Active)
            Exit();
        }
      }

      // The null check comes after the automatic exits, so those still run with a null input.
      if (input == null)
        throw new ArgumentNullException("input");

      PlayerIndex playerIndex;
      // Passing null accepts pause or menu-select from any player.
      if (input.IsPauseGame(null) || input.IsMenuSelect(null, out playerIndex))
      {
        Exit();
      }
      MouseState mouseState = Mouse.GetState();
      // A click counts on release: the button must first be seen pressed by this screen, then
      // released.
      if (mouseState.LeftButton == ButtonState.Pressed)
      {
        isMousePressed = true;
      }
      else if (mouseState.LeftButton == ButtonState.Released && isMousePressed)
      {
        Exit();
        isMousePressed = false;
      }
      foreach (TouchLocation touch in input.TouchState)
      {
        // One released touch is enough, so the loop stops at the first.
        if (touch.State == TouchLocationState.Released)
        {
          Exit();
          break;
        }
      }
    }

    /// <summary>
    /// Exit can be reached more than once in a frame, for example through both the key and the
    /// touch paths; only the first carries it out.
    /// </summary>
    private void Exit()
    {
      // Exit can be reached several times in one frame or across frames; the flag makes later
      // calls return at once.
      if (isExited)
        return;
      isExited = true;
      // The player is stopped only while it is actually playing and the game has focus.
      if (ScreenManager.Game.IsActive && isVideoStarted &&
        videoPlayer.State == MediaState.Playing)
      {
        videoPlayer.Stop();
      }
      AudioManager.PauseResumeSounds(true);

      if (screenToRestore is GameplayScreen)
      {
        // Play continues. The gameplay screen resumes updating and is told to finish the phase
        // with the stored count and flags.
        if (nextGamePhasesPassed >= 0)
        {
          GameplayScreen gameplayScreen = screenToRestore as GameplayScreen;
          gameplayScreen.IsUpdating = true;
          gameplayScreen.NextGamePhaseFinish(nextGamePhasesPassed, isClearPrevious, isPhaseScreen, 0);
          ExitScreen();
        }
        else
        {
          // Game over. The stored and saved game state is cleared first, so the finished game
          // cannot be loaded again.
          ScreenManager.Game.CleanGameState();
          ExitScreen();

          GameplayScreen gameplayScreen = screenToRestore as GameplayScreen;
          // The score is cast to int before the high-score check. A qualifying score adds the
          // player under the stored player name and opens the table.
          if (HighScoreScreen.IsInHighscores((int)gameplayScreen.Score))
          {
            AudioManager.PlaySound("HighScore");
            gameplayScreen.AddPlayerToHighScore(ScreenManager.Game.PlayerName);
            ScreenManager.AddScreen(new HighScoreScreen());
            AudioManager.PlayMusic("menumusic");
          }
          else
          {
            ScreenManager.AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")));
            ScreenManager.AddScreen(new MainMenuScreen());
            AudioManager.PlayMusic("menumusic");
          }
        }
      }
      else
      {
        // Any other screen to restore leads back to the main menu over its background. Menu music
        // starts unless that screen was already a MainMenuScreen.
        ExitScreen();

        ScreenManager.AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")));
        ScreenManager.AddScreen(new MainMenuScreen());

        if (!(screenToRestore is MainMenuScreen))
          AudioManager.PlayMusic("menumusic");
      }
    }

    public override void Draw(GameTime gameTime)
    {
      // The video frame is drawn only while the game has focus and the player has not stopped.
      // Otherwise the background is drawn.
      if (ScreenManager.Game.IsActive && videoPlayer != null && videoPlayer.State != MediaState.Stopped)
      {
        try
        {
          Texture2D videoTexture = videoPlayer.GetTexture();
          if (videoTexture != null)
            ScreenManager.SpriteBatch.Draw(videoTexture, viewport, Color.White);
        }
        catch (Exception)
        {
          // If fetching or drawing the frame throws, this frame falls back to the faded
          // background.
          base.Draw(gameTime);
          ScreenManager.DrawBackground(viewport, backgroundTexture, TransitionAlpha);
        }
      }
      else
      {
        base.Draw(gameTime);
        ScreenManager.DrawBackground(viewport, backgroundTexture, TransitionAlpha);
      }

      // The text is centred on the title position, over its shadow.
      if (textName != null)
      {
        SpriteFont font = ScreenManager.Font;
        string text = Texts.T(textName);
        // The text starts half its measured width left of the title position. For example, a title
        // X of 400 and a text width of 200 start it at 300. Both draws then scale the position by
        // PositionScale.
        Vector2 position = new Vector2(titlePosition.X - font.MeasureString(text).X * 0.5f, titlePosition.Y);
        // The shadow is drawn first, offset by the shadow vector, at the shadow depth. Both
        // colours fade with TransitionAlpha.
        ScreenManager.SpriteBatch.DrawString(font, text, (position + textShadowVector) * ScreenManager.Game.PositionScale,
          ScreenManager.Configuration.MenuShadowColor * TransitionAlpha, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthTextShadow);
        ScreenManager.SpriteBatch.DrawString(font, text, position * ScreenManager.Game.PositionScale,
          ScreenManager.Configuration.MenuUnselectedColor * TransitionAlpha, 0, Vector2.Zero, ScreenManager.Game.TextScale, SpriteEffects.None, GameConstants.DepthText);
      }
    }
  }
}
