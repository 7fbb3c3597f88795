/*
 * Runs the game: it sets up graphics, content, audio and the screen manager, and drives each
 * frame's update and draw through the screen manager. It also persists two kinds of data in
 * per-user isolated storage. Options go to a text file: volumes, player name and key bindings. The
 * current game goes to a binary file, snapshotted from the gameplay screen into the State
 * dictionary. Saving needs UpdateGameState first; loading fills State only when the stored
 * checksum matches. Failures in every storage method are caught, and a failed save or load clears
 * the game state. Update also exits the game unless a sum over the entry assembly's name matches
 * one of two fixed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Reflection;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using welmeLor;

namespace sydedor.geoGineLE
{
  public class geoGineLEGame : Microsoft.Xna.Framework.Game
  {
    public enum ContentModes { Default, Zip };

    public Keys ControlKeyLeft { get; set; }
    public Keys ControlKeyRight { get; set; }
    public Keys ControlKeyUp { get; set; }
    public Keys ControlKeyDown{ get; set; }
    /// <summary>
    /// The array has four slots, all starting as Keys.None. SaveOptions and LoadOptions persist
    /// only the first two.
    /// </summary>
    public Keys[] ControlKeyFire { get; set; }
    public Keys[] ControlKeyWeaponSwitch { get; set; }
    internal string PlayerName { get; set; }

    protected GraphicsDeviceManager graphics;
    public GraphicsDevice GraphicsDevice { get; protected set; }
    public ContentModes ContentMode { get; protected set; }
    private ScreenManager screenManager;
    /// <summary>
    /// Holds the game-state snapshot under GameStateKey. GameState is a struct, so the dictionary
    /// keeps a boxed copy.
    /// </summary>
    public Dictionary<string, object> State;

    public Vector3 CameraStart { get; protected set; }
    /// <summary>
    /// Each scale setter recomputes VisualCenterScale as positionScale / spriteScale. With a
    /// position scale of 1 and a sprite scale of 2, it is 0.5.
    /// </summary>
    public float SpriteScale
    {
      get
      {
        return spriteScale;
      }
      protected set
      {
        spriteScale = value;
        visualCenterScale = positionScale / spriteScale;
      }
    }
    public float PositionScale
    {
      get
      {
        return positionScale;
      }
      protected set
      {
        positionScale = value;
        visualCenterScale = positionScale / spriteScale;
      }
    }
    public float TextScale { get; set; }
    internal float VisualCenterScale
    {
      get
      {
        return visualCenterScale;
      }
    }

    private const string OptionsFilename = "Options.dat";

    private const string GameStateFileName = "GameState.dat";
    public const string GameStateKey = "GameState";
    /// <summary>
    /// The starting key for the rolling XOR applied to each saved game-state value.
    /// </summary>
    private const uint GameStateCode = 118626694u;

    protected Color selectedColor, unselectedColor, shadowColor;

    public string Configuration { get; set; }
    public string GameUI { get; set; }
    public string Sprites { get; set; }
    public string Texts { get; set; }
    public string Entities { get; set; }
    public string Sounds { get; set; }
    private float spriteScale, positionScale, visualCenterScale;

    internal bool IsMediaPlayer { get; set; }

    private GameTime GameTime;

    /// <summary>
    /// Uses default content mode and no device, so Initialize takes the device from the
    /// GraphicsDeviceManager.
    /// </summary>
    public geoGineLEGame() : this(ContentModes.Default, 0, null) { }

    public geoGineLEGame(ContentModes contentMode, long contentCode) : this(ContentModes.Default, contentCode, null) { }

    public geoGineLEGame(ContentModes contentMode, long contentCode, GraphicsDevice graphicsDevice)
    {
      QMath.Init();

      // The operating-system user name is the default player name. LoadOptions replaces it when an
      // options file exists.
      PlayerName = Environment.UserName;
      graphics = new GraphicsDeviceManager(this);

      GraphicsDevice = graphicsDevice;

      ContentMode = contentMode;
      if (ContentMode == ContentModes.Zip)
      {
        Content = new DefaultContentManager(Content.ServiceProvider, "Content");
      }
      else
      {
        Content = new DefaultContentManager(Content.ServiceProvider, "Content");
      }
      CameraStart = Vector3.Zero;
      // SpriteScale is set first, while positionScale is still 0, giving a ratio of 0. Setting
      // PositionScale then makes it 1/1 = 1.
      SpriteScale = 1;
      PositionScale = 1;
      TextScale = 1;
      Configuration = "Configuration";
      GameUI = "GameUI";
      Sprites = "Sprites";
      Texts = "texts/texts";
      Entities = "Entities";
      Sounds = "Sounds";
      // 333333 ticks of 100 ns is about 33.3 ms, a fixed step of roughly 30 updates per second.
      TargetElapsedTime = TimeSpan.FromTicks(333333);
      ControlKeyLeft = Keys.None;
      ControlKeyRight = Keys.None;
      ControlKeyUp = Keys.None;
      ControlKeyDown = Keys.None;
      ControlKeyFire = new Keys[4];
      ControlKeyWeaponSwitch = new Keys[GameConfiguration.MaxTriggers];

      graphics.IsFullScreen = false;
      graphics.SupportedOrientations = DisplayOrientation.LandscapeRight;

      State = new Dictionary<string, object>();

      // The screen manager is created last, once the content manager and State exist.
      screenManager = new ScreenManager(this);
    }

    /// <summary>
    /// The device passed to the constructor takes precedence. Otherwise the one created by the
    /// GraphicsDeviceManager is used. Options are loaded after base.Initialize, whose LoadContent
    /// sets the configuration's keyboard defaults, so the saved bindings replace them. The audio
    /// volumes are still set before the menu music starts.
    /// </summary>
    protected override void Initialize()
    {
      if (GraphicsDevice == null)
      {
        GraphicsDevice = graphics.GraphicsDevice;
      }

      AudioManager.Initialize(this);

      base.Initialize();

      LoadOptions();

      AudioManager.PlayMusic("menumusic");

      screenManager.Initialize();
    }

    /// <summary>
    /// Returns a domain-scoped user store. Every caller disposes it in a using block.
    /// </summary>
    internal static IsolatedStorageFile GetUserStore()
    {
      return IsolatedStorageFile.GetUserStoreForDomain();
    }

    /// <summary>
    /// Removes the in-memory snapshot before deleting the file. Any exception from either step is
    /// ignored.
    /// </summary>
    public void CleanGameState()
    {
      try
      {
        if (State.ContainsKey(GameStateKey))
        {
          State.Remove(GameStateKey);
        }
        using (IsolatedStorageFile storage = GetUserStore())
        {
          storage.DeleteFile(GameStateFileName);
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Needs a gameplay screen and a snapshot stored by UpdateGameState. If the State lookup
    /// throws, the catch clears the saved state instead.
    /// </summary>
    public void SaveGameState()
    {
      GameplayScreen gameplayScreen = screenManager.GetGameplayScreen();
      if (gameplayScreen == null)
      {
        return;
      }

      try
      {
        GameState gameState = (GameState)State[GameStateKey];

        using (IsolatedStorageFile storage = GetUserStore())
        {
          using (IsolatedStorageFileStream stream = storage.CreateFile(GameStateFileName))
          {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
              int chksm = CalcChkSm(gameState);

              uint rol = GameStateCode;
              // The first word packs the difficulty into the low byte and the low 16 bits of the
              // checksum into bits 8 to 23, then XORs it with the key. For example, difficulty 2
              // and checksum 0x1234 give 0x123402 before the XOR.
              writer.Write((int)(((gameState.Difficulty) + ((chksm << 8) & 0xffffff)) ^ rol));
              // The key rotates left one bit after each value, so LoadGameState must read the
              // values in exactly this order.
              rol = QMath.RotateLeft(rol, 1);
              writer.Write((int)(gameState.GamePhasesPassed ^ rol));
              rol = QMath.RotateLeft(rol, 1);
              writer.Write((int)((int)gameState.Score ^ rol));
              rol = QMath.RotateLeft(rol, 1);
              writer.Write((int)((int)gameState.Money ^ rol));
              rol = QMath.RotateLeft(rol, 1);
              writer.Write((int)(gameState.Lifes ^ rol));
              rol = QMath.RotateLeft(rol, 1);
              writer.Write((int)((int)gameState.Health ^ rol));
              rol = QMath.RotateLeft(rol, 1);
              writer.Write((int)(gameState.ActiveWeapons ^ rol));
              rol = QMath.RotateLeft(rol, 1);
              // The array length is written before its elements, so the loader can size the array
              // before reading them.
              writer.Write((int)(gameState.GunPortWeapons.Length ^ rol));
              rol = QMath.RotateLeft(rol, 1);
              for (int i = 0; i < gameState.GunPortWeapons.Length; i++)
              {
                writer.Write((int)(gameState.GunPortWeapons[i] ^ rol));
                rol = QMath.RotateLeft(rol, 1);
              }
            }
          }
        }
      }
      catch (Exception) { CleanGameState(); }
    }

    /// <summary>
    /// Copies the gameplay screen's values into a new struct. The weapon array is copied element by
    /// element, so later changes to the player leave the snapshot unchanged. Nothing happens
    /// without a gameplay screen.
    /// </summary>
    public void UpdateGameState()
    {
      GameplayScreen gameplayScreen = screenManager.GetGameplayScreen();
      if (gameplayScreen != null)
      {
        GameState gameState;

        gameState.Difficulty = (byte)gameplayScreen.Difficulty;
        gameState.GamePhasesPassed = gameplayScreen.GamePhasesPassed;
        gameState.Score = gameplayScreen.Score;
        gameState.Money = gameplayScreen.Money;
        gameState.Lifes = gameplayScreen.Lifes;
        gameState.Health = gameplayScreen.PlayerComponent.Health;
        gameState.ActiveWeapons = gameplayScreen.PlayerComponent.ActiveWeapons;
        gameState.GunPortWeapons = new int[gameplayScreen.PlayerComponent.GunPortWeapons.Length];
        for (int i = 0; i < gameState.GunPortWeapons.Length; i++)
        {
          gameState.GunPortWeapons[i] = gameplayScreen.PlayerComponent.GunPortWeapons[i];
        }

        State[GameStateKey] = gameState;
      }
    }

    /// <summary>
    /// Adds every saved value, plus the weapon count, into one int, which may wrap. SaveGameState
    /// and LoadGameState use it to detect a file that does not match its own values.
    /// </summary>
    public int CalcChkSm(GameState gameState)
    {
      int chksm = gameState.Difficulty;
      chksm += gameState.GamePhasesPassed;
      chksm += (int)gameState.Score;
      chksm += (int)gameState.Money;
      chksm += gameState.Lifes;
      chksm += (int)gameState.Health;
      chksm += gameState.ActiveWeapons;
      chksm += gameState.GunPortWeapons.Length;
      for (int i = 0; i < gameState.GunPortWeapons.Length; i++)
      {
        chksm += gameState.GunPortWeapons[i];
      }
      return chksm;
    }

    public void LoadGameState()
    {
      try
      {
        using (IsolatedStorageFile storage = GetUserStore())
        {
          // Without a save file, the in-memory snapshot is cleared too, so no stale state
          // survives.
          if (!storage.FileExists(GameStateFileName))
          {
            CleanGameState();
            return;
          }
          using (IsolatedStorageFileStream stream = storage.OpenFile(GameStateFileName, FileMode.Open))
          {
            using (BinaryReader reader = new BinaryReader(stream))
            {
              GameState gameState;

              uint rol = GameStateCode;
              // The header word. Its low byte is the difficulty, and its upper bits carry the
              // stored checksum.
              int getByte = (int)(reader.ReadInt32() ^ rol);
              rol = QMath.RotateLeft(rol, 1);
              gameState.Difficulty = (byte)(getByte & 0xff);
              gameState.GamePhasesPassed = (int)(reader.ReadInt32() ^ rol);
              rol = QMath.RotateLeft(rol, 1);
              gameState.Score = (int)(reader.ReadInt32() ^ rol);
              rol = QMath.RotateLeft(rol, 1);
              gameState.Money = (int)(reader.ReadInt32() ^ rol);
              rol = QMath.RotateLeft(rol, 1);
              gameState.Lifes = (int)(reader.ReadInt32() ^ rol);
              rol = QMath.RotateLeft(rol, 1);
              gameState.Health = (int)(reader.ReadInt32() ^ rol);
              rol = QMath.RotateLeft(rol, 1);
              gameState.ActiveWeapons = (int)(reader.ReadInt32() ^ rol);
              rol = QMath.RotateLeft(rol, 1);
              // The array is sized by the count read from the file, before the elements are read.
              gameState.GunPortWeapons = new int[(int)(reader.ReadInt32() ^ rol)];
              rol = QMath.RotateLeft(rol, 1);
              for (int i = 0; i < gameState.GunPortWeapons.Length; i++)
              {
                gameState.GunPortWeapons[i] = (int)(reader.ReadInt32() ^ rol);
                rol = QMath.RotateLeft(rol, 1);
              }

              // The stored bits are compared with the low 16 bits of a fresh checksum. For
              // example, header 0x123402 gives 0x1234, and any mismatch discards the saved game.
              if ((getByte >> 8) != (CalcChkSm(gameState) & 0xffff))
              {
                CleanGameState();
                return;
              }

              // State is filled only after the checksum matches. Any exception during reading
              // clears the game state.
              State[GameStateKey] = gameState;
            }
          }
        }

      }
      catch { CleanGameState(); }
    }

    /// <summary>
    /// Copies the raw content of a zip entry to the same relative path under the zip content
    /// manager's TempPath, creating folders as needed. Returns false on any exception.
    /// </summary>
    public bool TmpZipFileCopy(string fileName)
    {
      try
      {
        ZipContentManager zipContentManager = Content as ZipContentManager;
        string fileNameTemp = zipContentManager.TempPath + fileName;

        string path = Path.GetDirectoryName(fileNameTemp);
        if (path != "")
        {
          Directory.CreateDirectory(path);
        }

        using (FileStream stream = File.Create(fileNameTemp))
        {
          using (Stream inputStream = zipContentManager.OpenStreamRaw(fileName))
          {
            int readBytes = 0;
            int offset = 0;
            byte[] buffer = new byte[512000];
            // Reads in chunks of up to 512000 bytes until Read returns 0, writing each chunk as it
            // arrives.
            while ((readBytes =
              inputStream.Read(buffer, offset, buffer.Length)) > 0)
            {
              stream.Write(buffer, 0, readBytes);
            }
          }
        }

        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Copies a content file into isolated storage under its own name plus extension, creating its
    /// folder first. In zip mode it reads the raw zip entry, otherwise the title container stream.
    /// Returns false on any exception.
    /// </summary>
    public bool ISZipFileCopy(string fileName, string ext)
    {
      try
      {
        using (IsolatedStorageFile storage = GetUserStore())
        {
          string path = Path.GetDirectoryName(fileName + ext);
          if (path != "")
          {
            storage.CreateDirectory(path);
          }
        
          using (IsolatedStorageFileStream stream = storage.CreateFile(fileName + ext))
          {
            using (Stream inputStream =
              ContentMode == ContentModes.Zip ? (Content as ZipContentManager).OpenStreamRaw(fileName + ext) :
                TitleContainer.OpenStream(fileName))
            {
              int readBytes = 0;
              int offset = 0;
              byte[] buffer = new byte[512000];
              while ((readBytes =
                inputStream.Read(buffer, offset, buffer.Length)) > 0)
              {
                stream.Write(buffer, 0, readBytes);
              }
            }
          }
        }

        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Writes nine lines, in the order LoadOptions reads them: sound volume, music volume, player
    /// name, then left, right, up, down and the two fire keys by name. Volumes use en-US
    /// formatting, so the decimal separator is a dot in any locale.
    /// </summary>
    public void SaveOptions()
    {
      try
      {
        using (IsolatedStorageFile storage = GetUserStore())
        {
          using (IsolatedStorageFileStream stream = storage.CreateFile(OptionsFilename))
          {
            using (StreamWriter writer = new StreamWriter(stream))
            {
              writer.WriteLine(AudioManager.SoundsVolume.ToString(new CultureInfo("en-US")));
              writer.WriteLine(AudioManager.MusicVolume.ToString(new CultureInfo("en-US")));
              writer.WriteLine(PlayerName);
              writer.WriteLine(Input.FindKey(ControlKeyLeft).Name);
              writer.WriteLine(Input.FindKey(ControlKeyRight).Name);
              writer.WriteLine(Input.FindKey(ControlKeyUp).Name);
              writer.WriteLine(Input.FindKey(ControlKeyDown).Name);
              writer.WriteLine(Input.FindKey(ControlKeyFire[0]).Name);
              writer.WriteLine(Input.FindKey(ControlKeyFire[1]).Name);
            }
          }
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Reads the nine lines SaveOptions writes. A key line whose name maps to Keys.None keeps the
    /// current binding, so default bindings survive unknown names. Any error leaves the remaining
    /// settings as they were.
    /// </summary>
    public void LoadOptions()
    {
      try
      {
        using (IsolatedStorageFile storage = geoGineLEGame.GetUserStore())
        {
          if (storage.FileExists(OptionsFilename))
          {
            using (IsolatedStorageFileStream stream = storage.OpenFile(OptionsFilename, FileMode.Open))
            {
              using (StreamReader reader = new StreamReader(stream))
              {
                // Each pass of the loop consumes one full group of nine lines.
                while (!reader.EndOfStream)
                {
                  AudioManager.SoundsVolume = QMath.Saturate(QMath.Float(reader.ReadLine()));
                  AudioManager.MusicVolume = QMath.Saturate(QMath.Float(reader.ReadLine()));
                  PlayerName = reader.ReadLine();
                  Keys key = Input.FindKey(reader.ReadLine()).Id;
                  if (key != Keys.None)
                  {
                    ControlKeyLeft = key;
                  }
                  key = Input.FindKey(reader.ReadLine()).Id;
                  if (key != Keys.None)
                  {
                    ControlKeyRight = key;
                  }
                  key = Input.FindKey(reader.ReadLine()).Id;
                  if (key != Keys.None)
                  {
                    ControlKeyUp = key;
                  }
                  key = Input.FindKey(reader.ReadLine()).Id;
                  if (key != Keys.None)
                  {
                    ControlKeyDown = key;
                  }
                  key = Input.FindKey(reader.ReadLine()).Id;
                  if (key != Keys.None)
                  {
                    ControlKeyFire[0] = key;
                  }
                  key = Input.FindKey(reader.ReadLine()).Id;
                  if (key != Keys.None)
                  {
                    ControlKeyFire[1] = key;
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception) { }
    }

    protected override void LoadContent()
    {
      screenManager.LoadContent();
    }

    protected override void UnloadContent()
    {
      screenManager.UnloadContent();
    }

    protected override void Update(GameTime gameTime)
    {
      // The profiler frame brackets the whole update.
      Profiler.BeginFrame();

      // Adds up the character codes of the entry assembly's full name. If the sum matches neither
      // fixed value, the profiler output is written and the game exits.
      String ane = Assembly.GetEntryAssembly().FullName;
      int cmp = 0;
      for (int n = 0; n < ane.Length; n++)
      {
        cmp += (int)ane[n];
      }
      if (cmp != 5093 && cmp != 1)
      {
        Profiler.ToDebugOutput();
        this.Exit();
      }

      GameTime = gameTime;

      base.Update(gameTime);

      screenManager.Update(gameTime);

      Profiler.EndFrame();
    }

    protected override void Draw(GameTime gameTime)
    {
      // Every screen draws into one shared batch, sorted back to front by layer depth with alpha
      // blending. Nothing but the clear happens until the screen manager has a batch.
      GraphicsDevice.Clear(Color.Black);

      SpriteBatch batch = screenManager.SpriteBatch;
      if (batch != null)
      {
        batch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);

        base.Draw(gameTime);
        screenManager.Draw(gameTime);

        batch.End();
      }
    }
  }
}
