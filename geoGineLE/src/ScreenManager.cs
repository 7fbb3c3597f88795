using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using System.IO.IsolatedStorage;

namespace sydedor.geoGineLE
{
    /// <summary>
    /// The screen manager is a component which manages one or more GameScreen
    /// instances. It maintains a stack of screens, calls their Update and Draw
    /// methods at the appropriate times, and automatically routes input to the
    /// topmost active screen.
    /// </summary>
    public class ScreenManager
    {
        /// <summary>
        /// Reference to the game object that this manager belongs to.
        /// </summary>
        public geoGineLEGame Game { get; protected set; }


        /// <summary>
        /// Reference to the graphics device.
        /// </summary>
        public GraphicsDevice GraphicsDevice { get { return Game.GraphicsDevice; } }

        /// <summary>
        /// Reference to the shared sprite batch.
        /// </summary>
        public SpriteBatch SpriteBatch { get { return spriteBatch; } }
        SpriteBatch spriteBatch;

        /// <summary>
        /// Reference to the standard font.
        /// </summary>
        public SpriteFont Font { get { return font; } }
        SpriteFont font;

        /// <summary>
        /// A default texture with a single opaque white pixel.
        /// </summary>
        public Texture2D BlankTexture { get; protected set; }

        /// <summary>
        /// Configuration of source positions for the different sprites (spaceship, waves, etc.)
        /// </summary>
        public GameConfiguration Configuration { get; protected set; }


        /// <summary>
        /// Screen used to spawn missiles
        /// </summary>
        public BoundingBox ScreenBoundingBox { get; set; }

        /// <summary>
        /// Viewport size divided by Game.PositionScale, which gives game units. For example, a
        /// 1600-wide viewport at scale 2 gives 800. Recomputed on every Update.
        /// </summary>
        public Vector2 ScreenSizeUnscaled { get; set; }

        private bool isInitialized;
        private bool traceEnabled;
        /// <summary>
        /// The end of the list is the top of the stack. Update walks it from the last entry down,
        /// and Draw paints from the first entry up.
        /// </summary>
        private List<GameScreen> screens = new List<GameScreen>();
        /// <summary>
        /// Working copy that is refilled each frame. RemoveScreen also takes screens out of it, so
        /// a screen removed during Update is not updated later in that frame.
        /// </summary>
        private List<GameScreen> screensToUpdate = new List<GameScreen>();
        private InputState input = new InputState();

        public bool TraceEnabled
        {
            get { return traceEnabled; }
            set { traceEnabled = value; }
        }

        /// <summary>
        /// Constructs a new screen manager component.
        /// </summary>
        public ScreenManager(geoGineLEGame game)
        {
            // Need to assign ASAP so that ScreenManager is valid before anything else
            this.Game = game;
        }

        /// <summary>
        /// Until this runs, AddScreen and RemoveScreen skip LoadContent and UnloadContent. The loop
        /// at the end of LoadContent loads every screen in the list at that point.
        /// </summary>
        public void Initialize()
        {
            ResetScreenBoundingBox();

            isInitialized = true;
        }

        public void ResetScreenBoundingBox()
        {
            ScreenSizeUnscaled = new Vector2(GraphicsDevice.Viewport.Width / Game.PositionScale,
                                             GraphicsDevice.Viewport.Height / Game.PositionScale);
            // Covers the screen in unscaled units from the origin, with a Z range of -100 to 100
            // around the 2D plane.
            ScreenBoundingBox = new BoundingBox(
                            new Vector3(0, 0, -100),
                            new Vector3(this.ScreenSizeUnscaled, 100));
        }

        /// <summary>
        /// Loads graphics content.
        /// </summary>
        public void LoadContent()
        {
            ContentManager content = Game.Content;

            spriteBatch = new SpriteBatch(Game.GraphicsDevice);

            Game.Services.AddService(typeof(SpriteBatch), spriteBatch);

            Texts.Load(content, Game.Texts);

            // Keyboard defaults are optional: only keys present in the configuration replace the
            // game's bindings. Fire and weapon-switch entries are numbered from 1, so "Fire1" sets
            // ControlKeyFire[0]. Entries beyond the array length are ignored.
            Configuration = content.Load<GameConfiguration>(Game.Configuration);
            if (Configuration.KeyboardDefaults.ContainsKey("Left"))
                Game.ControlKeyLeft = (Keys)Configuration.KeyboardDefaults["Left"];
            if (Configuration.KeyboardDefaults.ContainsKey("Right"))
                Game.ControlKeyRight = (Keys)Configuration.KeyboardDefaults["Right"];
            if (Configuration.KeyboardDefaults.ContainsKey("Up"))
                Game.ControlKeyUp = (Keys)Configuration.KeyboardDefaults["Up"];
            if (Configuration.KeyboardDefaults.ContainsKey("Down"))
                Game.ControlKeyDown = (Keys)Configuration.KeyboardDefaults["Down"];
            for( int i = 0 ; i < Game.ControlKeyFire.Length ; i++ )
            {
                if (Configuration.KeyboardDefaults.ContainsKey("Fire" + (i + 1)))
                    Game.ControlKeyFire[i] = (Keys)Configuration.KeyboardDefaults["Fire" + (i + 1)];
            }
            for (int i = 0; i < Game.ControlKeyWeaponSwitch.Length; i++)
            {
                if (Configuration.KeyboardDefaults.ContainsKey("WeaponSwitch" + (i + 1)))
                    Game.ControlKeyWeaponSwitch[i] = (Keys)Configuration.KeyboardDefaults["WeaponSwitch" + (i + 1)];
            }

            // Load assets
            font = content.Load<SpriteFont>(Texts.T("MenuFont"));

            BlankTexture = content.Load<Texture2D>("textures/ui/blank");

            // When an intro video is configured, the phase screen showing it is the only screen
            // pushed. Otherwise play starts on the main menu over its background.
            if (Configuration.IntroVideoName != null)
            {
                AddScreen(new PhaseScreen(null, -1, false, false, Configuration.IntroVideoName, null, null, false, true), null);
            }
            else
            {
                AddScreen(new BackgroundScreen(Texts.T("MainMenuBackground")), null);
                AddScreen(new MainMenuScreen(), null);
            }

            //Now load content on all screens currently added
            //This code is needed if content is added from another screen
            foreach (GameScreen screen in screens)
            {
                screen.LoadContent();
            }
        }


        /// <summary>
        /// Unload your graphics content.
        /// </summary>
        public void UnloadContent()
        {
            foreach (GameScreen screen in screens)
            {
                screen.UnloadContent();
            }
        }


        /// <summary>
        /// Allows each screen to run logic.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Read the keyboard and gamepad.
            ResetScreenBoundingBox();

            input.Update();


            // Make a copy of the master screen list, to avoid confusion if
            // the process of updating one screen adds or removes others.
            screensToUpdate.Clear();
            foreach (GameScreen screen in screens)
                screensToUpdate.Add(screen);

            bool otherScreenHasFocus = false;
            bool coveredByOtherScreen = false;
            
            // Loop as long as there are screens waiting to be updated.
            while (screensToUpdate.Count > 0)
            {
                // Pop the topmost screen off the waiting list.
                GameScreen screen = screensToUpdate[screensToUpdate.Count - 1];

                screensToUpdate.RemoveAt(screensToUpdate.Count - 1);

                // Update the screen.
                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

                // Only screens that are transitioning on or active take input or cover the screens
                // below; screens transitioning off or hidden do neither. A GameplayScreen is
                // handed input even when a higher screen already took focus. The focus and covered
                // flags then reach every lower screen's Update.
                if (screen.ScreenState == ScreenState.TransitionOn ||
                    screen.ScreenState == ScreenState.Active)
                {
                    // If this is the first active screen we came across,
                    // give it a chance to handle input.
                    if (!otherScreenHasFocus || screen is GameplayScreen)
                    {
                        screen.HandleInput(input);

                        otherScreenHasFocus = true;    
                    }

                    // If this is an active non-popup, inform any subsequent
                    // screens that they are covered by it.
                    if (!screen.IsPopup)
                        coveredByOtherScreen = true;
                }
            }

            // Print debug trace?
            if (traceEnabled)
                TraceScreens();

        }


        /// <summary>
        /// Collects the names of all the screens, for debugging.
        /// </summary>
        void TraceScreens()
        {
            List<string> screenNames = new List<string>();

            foreach (GameScreen screen in screens)
                screenNames.Add(screen.GetType().Name);

        }

        /// <summary>
        /// Tells each screen to draw itself.
        /// </summary>
        public void Draw(GameTime gameTime)
        {

            // Hidden screens are skipped. When a Draw call changes the number of screens, i is not
            // advanced, so the screen now at index i is drawn next. After a removal, that is the
            // screen that moved down into the slot.
            for (int i = 0; i < screens.Count; )
            {
                int oldCount = screens.Count;
                if (screens[i].ScreenState == ScreenState.Hidden)
                {
                    i++;
                    continue;
                }
                screens[i].Draw(gameTime);
                
                if (oldCount == screens.Count)
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Adds a new screen to the screen manager.
        /// </summary>
        public void AddScreen(GameScreen screen, PlayerIndex? controllingPlayer = null)
        {
            // Resets IsExiting, so a screen object that was exiting starts fresh when it is added
            // again.
            screen.ControllingPlayer = controllingPlayer;
            screen.ScreenManager = this;
            screen.IsExiting = false;

            // If we have a graphics device, tell the screen to load content.
            if (isInitialized)
            {
                // Content is loaded before the screen joins the list, so the screen is never
                // updated or drawn without it.
                screen.LoadContent();
            }

            screens.Add(screen);

        }

        /// <summary>
        /// Removes a screen from the screen manager. You should normally
        /// use GameScreen.ExitScreen instead of calling this directly, so
        /// the screen can gradually transition off rather than just being
        /// instantly removed.
        /// </summary>
        public void RemoveScreen(GameScreen screen)
        {
            // If we have a graphics device, tell the screen to unload content.
            if (isInitialized)
            {
                screen.UnloadContent();
            }

            screens.Remove(screen);
            screensToUpdate.Remove(screen);
        }


        /// <summary>
        /// Removes all of the screens managed by the screen manager. 
        /// </summary>
        public void RemoveAllScreens()
        {
            // If we have a graphics device, tell the screen to unload content.
            if (isInitialized)
            {
                foreach (GameScreen screen in screens)
                {
                    screen.UnloadContent();
                }
            }

            // Clear the lists
            screens.Clear();
            screensToUpdate.Clear();
        }

        /// <summary>
        /// Expose an array holding all the screens. We return a copy rather
        /// than the real master list, because screens should only ever be added
        /// or removed using the AddScreen and RemoveScreen methods.
        /// </summary>
        public GameScreen[] GetScreens()
        {
            return screens.ToArray();
        }


        /// <summary>
        /// Helper draws a translucent black fullscreen sprite, used for fading
        /// screens in and out, and for darkening the background behind popups.
        /// </summary>
        public void FadeBackBufferToBlack(float alpha)
        {
            // Multiplying black by alpha scales all four channels. Under XNA's premultiplied
            // blending this darkens the back buffer by that fraction; 0.5 halves the brightness.
            Viewport viewport = GraphicsDevice.Viewport;

            spriteBatch.Draw(BlankTexture,
                             new Rectangle(0, 0, viewport.Width, viewport.Height),
                             Color.Black * alpha);
        }

        const string directoryName = "ScreenManager";
        const string ScreenStackFileName = "ScreenList.dat";

        /// <summary>
        /// Serializes the current state of the screen manager and
        /// all included screens.
        /// </summary>
        public void SerializeState()
        {
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Old files are deleted rather than overwritten, so no Screen{n}.dat left over
                // from a larger stack remains.
                if (storage.DirectoryExists(directoryName))
                {
                    DeleteState(storage);
                }
                else
                {
                    storage.CreateDirectory(directoryName);
                }

                // create a file we'll use to store the list of screens in the stack
                using (IsolatedStorageFileStream stream =
                     storage.CreateFile(Path.Combine(directoryName, ScreenStackFileName)))
                {
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        // write out the full name of all the screens
                        foreach (GameScreen screen in screens)
                        {
                            // check if the screen is serializable
                            if (screen.IsSerializable)
                            {
                                // ScreenList.dat holds the type names of the serializable screens
                                // in stack order. Each name is length-prefixed by
                                // BinaryWriter.Write(string).
                                writer.Write(screen.GetType().AssemblyQualifiedName);
                            }
                        }

                    }
                }
                // i counts only serializable screens, so Screen{n}.dat is the data for the n-th
                // name in ScreenList.dat.
                int i = 0;
                foreach (GameScreen screen in screens)
                {
                    if (screen.IsSerializable)
                    {
                        string fileName = string.Format("Screen{0}.dat", i);

                        // open up the stream and let the screen serialize whatever data it wants
                        using (IsolatedStorageFileStream stream =
                            storage.CreateFile(Path.Combine(directoryName, fileName)))
                        {
                            screen.Serialize(stream);
                        }
                        i++;
                    }
                }

                
            }

        }

        /// <summary>
        /// Deserializes the current state of the screen manager and
        /// all included screens.
        /// </summary>
        public bool DeserializeState()
        {
            // open up isolated storage
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // see if we have any saved state
                if (storage.DirectoryExists(directoryName))
                {
                    try
                    {
                        // see if we have a screen stack
                        if (storage.FileExists(Path.Combine(directoryName, ScreenStackFileName)))
                        {
                            // load all of our saved screens
                            using (IsolatedStorageFileStream stream =
                                       storage.OpenFile(Path.Combine(directoryName, ScreenStackFileName),
                                                         FileMode.Open, FileAccess.Read))
                            {
                                using (BinaryReader reader = new BinaryReader(stream))
                                {
                                    // Names are read until the end of the stream. Each screen is
                                    // rebuilt with its parameterless constructor and given
                                    // PlayerIndex.One.
                                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                                    {
                                        // read the type of this screen
                                        string typeName = reader.ReadString();

                                        if (!string.IsNullOrEmpty(typeName))
                                        {
                                            // create an instance of it
                                            Type screenType = Type.GetType(typeName);
                                            GameScreen screen = Activator.CreateInstance(screenType) as GameScreen;

                                            // add it to the screen manager
                                            AddScreen(screen, PlayerIndex.One);
                                        }
                                    }
                                }
                            }
                        }

                        // go through and deserialize each screen we just loaded
                        for (int i = 0; i < screens.Count; ++i)
                        {
                            // find the screen's file
                            string screenFile = string.Format("Screen{0}.dat", i);

                            // open up the stream and let the screen deserialize whatever it stored
                            using (IsolatedStorageFileStream stream =
                                       storage.OpenFile(Path.Combine(directoryName, screenFile),
                                                         FileMode.Open, FileAccess.Read))
                            {
                                // i runs over every screen in the manager and is matched to
                                // Screen{i}.dat. This agrees with the save only when the manager
                                // held no screens before the restore.
                                screens[i].Deserialize(stream);
                            }
                        }

                        // Returns true even without ScreenList.dat, as long as the directory
                        // exists and every screen already present has a data file.
                        return true;

                    }
                    catch (Exception)
                    {
                        // if an exception was thrown while reading, odds are we cannot recover
                        // from the saved state, so we will delete it so the game can correctly
                        // launch.
                        DeleteState(storage);
                    }
                }
            }
            // Returns false when no saved directory exists or when reading failed. After a failure
            // the saved files are gone, but any screens already added stay in the manager.
            return false;
        }

        /// <summary>
        /// Deletes the serialization state.
        /// </summary>
        /// <param name="storage">Isolated storage to use.</param>
        private void DeleteState(IsolatedStorageFile storage)
        {
            // get the list of files
            string[] files = storage.GetFileNames(Path.Combine(directoryName, "*"));
            // Deletes only the files directly in the directory; the directory itself remains.
            foreach (string file in files)
            {
                // delete the file
                storage.DeleteFile(Path.Combine(directoryName, file));
            }
        }


        /// <summary>
        /// Returns the GameplayScreen nearest the bottom of the stack, or null when there is none.
        /// </summary>
        public GameplayScreen GetGameplayScreen()
        {
            GameScreen[] scrs = GetScreens();
            foreach (GameScreen gs in scrs)
            {
                if (gs is GameplayScreen)
                    return gs as GameplayScreen;
            }
            return null;
        }


        /// <summary>
        /// Draws a background according to set transition texture.
        /// </summary>
        public void DrawBackground(Rectangle viewport, Texture2D background, float transitionAlpha)
        {
            // A disposed texture is skipped, and a null background draws nothing.
            if (background != null && background.IsDisposed)
                return;

            if (background != null)
            {

                // Compares aspect ratios by cross-multiplying, and scales the image so all of it
                // stays visible, centred with bars. For an 800x480 viewport and a 1024x768 image,
                // 614400 > 491520, so width = 1024 * 480 / 768 = 640, placed at x 80.
                if (viewport.Width * background.Height > background.Width * viewport.Height)
                {
                    // Background is too high, let's scale it by Y to fit
                    int width = background.Width * viewport.Height / background.Height;
                    Rectangle dest = new Rectangle((viewport.Width - width) / 2, 0, width, viewport.Height);

                    this.spriteBatch.Draw(background, dest, null, Color.White * transitionAlpha, 0, Vector2.Zero, SpriteEffects.None, GameConstants.DepthBackground);
                }
                else if (viewport.Width * background.Height < background.Width * viewport.Height)
                {
                    // Background is too wide, let's scale it by X to fit
                    int height = background.Height * viewport.Width / background.Width;
                    Rectangle dest = new Rectangle(0, (viewport.Height - height) / 2, viewport.Width, height);
                    this.spriteBatch.Draw(background, dest, null, Color.White * transitionAlpha, 0, Vector2.Zero, SpriteEffects.None, GameConstants.DepthBackground);
                }
                else
                {
                    // Aspect ratios match, just paint and everything's fine
                    this.spriteBatch.Draw(background, viewport, null, Color.White * transitionAlpha, 0, Vector2.Zero, SpriteEffects.None, GameConstants.DepthBackground);
                }
            }
        }

    }
}
