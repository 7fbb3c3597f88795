/*
 * Keeps one shared audio manager that registers sound effects and songs by name, loads effect data
 * from the content pipeline on demand and tracks how many effects, and how much playing time, are
 * loaded. Initialize must run first. It creates the single instance and its two banks and adds it
 * to the game's components, and every static method goes through that instance. LoadSounds and
 * LoadSound only register descriptors, one per variation. Audio data arrives through AddRef or
 * lazily in PlaySound. It leaves through Release, the dispose flag of StopSound and StopSounds, or
 * Dispose, and each of these keeps the two loaded tallies in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

using welmeLor;

namespace sydedor.geoGineLE
{
    public class AudioManager : GameComponent
    {
        #region Static Fields

        /// <summary>
        /// The single instance that Instance returns. It stays null until Initialize runs, so any
        /// static call made earlier dereferences null.
        /// </summary>
        private static AudioManager audioManager = null;

        /// <summary>
        /// Game whose content manager, content mode and sound store name the static loaders use.
        /// </summary>
        private static geoGineLEGame game;
        /// <summary>
        /// Maps a sound name to one descriptor per variation path, in the order of Sound.Paths.
        /// </summary>
        private Dictionary<string, SoundInstanceDesc[]> soundBank;
        /// <summary>
        /// Maps an alias to a loaded song. The first song registered under an alias is the one
        /// kept.
        /// </summary>
        private Dictionary<string, Song> musicBank;

        /// <summary>
        /// Number of effects loaded right now across all variations. It rises on each load and
        /// falls on each disposal of an effect.
        /// </summary>
        private static int loadedSoundsCount;
        /// <summary>
        /// Sum of the Duration of the loaded effects, kept alongside the count. For example,
        /// loading effects of 1.5 s and 0.5 s gives 2 s, and disposing the first leaves 0.5 s.
        /// </summary>
        private static TimeSpan loadedDuration;
        #endregion  //static

        #region Constants

        /// <summary>
        /// Prefix joined to each sound path before it is loaded as content.
        /// </summary>
        private static readonly string soundAssetLocation = ""; 
        /// <summary>
        /// Prefix joined to each song content name before loading.
        /// </summary>
        private static readonly string musicAssetLocation = "";

        #endregion  //constants

        /// <summary>
        /// State of one variation of a sound. Its effect and playing instance are null until loaded
        /// and are set back to null when disposed.
        /// </summary>
        public class SoundInstanceDesc
        {
            public Microsoft.Xna.Framework.Audio.SoundEffectInstance SoundInstance;
            public Microsoft.Xna.Framework.Audio.SoundEffect SoundEffect;
            /// <summary>
            /// Count of AddRef calls not yet balanced by Release. Release frees the variation once
            /// the count falls to zero or below.
            /// </summary>
            public int NumReferences;

            public Sound Sound;
            public int Index;   //index of the sound file in the set of the possible sound variations
        }

        /// <summary>
        /// Null until Initialize has run.
        /// </summary>
        public static AudioManager Instance
        {
            get { return audioManager;}
        }

        /// <summary>
        /// Private, so Initialize is the only way to create the instance. Each construction resets
        /// the static tallies.
        /// </summary>
        private AudioManager(geoGineLEGame game) 
            : base(game)
        {
            AudioManager.game = game;

            loadedSoundsCount = 0;
            loadedDuration = TimeSpan.Zero;
        }
        /// <summary>
        /// Replaces any previous instance. Adding it to the game's components lets the game drive
        /// its Update.
        /// </summary>
        public static void Initialize(geoGineLEGame game)
        {
            audioManager = new AudioManager(game);

            audioManager.soundBank = new Dictionary<string, SoundInstanceDesc[]>();

            audioManager.musicBank = new Dictionary<string, Song>();
            
            game.Components.Add(audioManager);
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }

        #region Info

        /// <summary>
        /// Number of effects loaded right now, not the number of registered sounds.
        /// </summary>
        public static int GetLoadedCount()
        {
            return loadedSoundsCount;
        }
        /// <summary>
        /// Total duration of the loaded effects, in seconds.
        /// </summary>
        public static float GetLoadedDuration()
        {
            return (float)loadedDuration.TotalSeconds;
        }

        #endregion

        #region Sound

        /// <summary>
        /// Registers one descriptor per path of the sound, each with no audio loaded and a
        /// reference count of zero. A name already present is left untouched, so its earlier
        /// descriptors stay. Any failure is rethrown as a plain Exception that carries the sound
        /// name.
        /// </summary>
        public static void LoadSound(Sound sound)
        {
            try
            {
                if (!audioManager.soundBank.ContainsKey(sound.Name))
                {
                    SoundInstanceDesc[] soundInstanceDesc = new SoundInstanceDesc[sound.Paths.Length];
                    for (int i = 0; i < soundInstanceDesc.Length; i++)
                    {
                        soundInstanceDesc[i] = new SoundInstanceDesc();
                        soundInstanceDesc[i].NumReferences = 0;
                        soundInstanceDesc[i].Sound = sound;
                        soundInstanceDesc[i].Index = i;
                    }
                    audioManager.soundBank.Add(sound.Name, soundInstanceDesc);
                }
            }
            catch (Exception)
            {
                throw new Exception("Can't load sound " + sound.Name + " from " + sound.Paths);
            }
        }
        /// <summary>
        /// Each variation not loaded yet is loaded, so one AddRef loads all variations of the
        /// sound; one that PlaySound loaded on the fly is kept. Throws KeyNotFoundException if
        /// LoadSound has not run for the name.
        /// </summary>
        public static void AddRef(string soundName)
        {
            SoundInstanceDesc[] soundInstanceDescs = audioManager.soundBank[soundName];
            for (int index = 0; index < soundInstanceDescs.Length; index++)
            {
                if (soundInstanceDescs[index].SoundEffect == null)
                {
                    // The descriptor index and the path index coincide because LoadSound built
                    // descriptor i from Paths[i].
                    Microsoft.Xna.Framework.Audio.SoundEffect soundEffect = audioManager.Game.Content.Load<Microsoft.Xna.Framework.Audio.SoundEffect>(soundAssetLocation + soundInstanceDescs[index].Sound.Paths[index]);

                    loadedSoundsCount++;
                    loadedDuration += soundEffect.Duration;

                    soundInstanceDescs[index].SoundEffect = soundEffect;
                    soundInstanceDescs[index].SoundInstance = soundEffect.CreateInstance();
                }
                // Counted for every variation, whether loaded now or earlier, so one Release
                // balances one AddRef across all of them.
                soundInstanceDescs[index].NumReferences++;
            }
        }
        /// <summary>
        /// Undoes one AddRef on every variation of the sound. A variation whose count drops to zero
        /// or below stops and disposes its instance, disposes its effect and lowers the tallies.
        /// Throws KeyNotFoundException for a name that LoadSound never registered. Example: two
        /// AddRef calls followed by one Release leave each count at 1 and everything still loaded.
        /// </summary>
        public static void Release(string soundName)
        {
            SoundInstanceDesc[] soundInstanceDescs = audioManager.soundBank[soundName];
            for (int index = 0; index < soundInstanceDescs.Length; index++)
            {
                soundInstanceDescs[index].NumReferences--;

                if (soundInstanceDescs[index].NumReferences <= 0)
                {
                    // The instance is stopped and disposed before its effect, since the instance
                    // was created from that effect.
                    if(soundInstanceDescs[index].SoundInstance != null)
                    {
                        soundInstanceDescs[index].SoundInstance.Stop();
                        soundInstanceDescs[index].SoundInstance.Dispose();
                        soundInstanceDescs[index].SoundInstance = null;
                    }

                    if (soundInstanceDescs[index].SoundEffect != null)
                    {
                        loadedSoundsCount--;
                        loadedDuration -= soundInstanceDescs[index].SoundEffect.Duration;

                        soundInstanceDescs[index].SoundEffect.Dispose();
                        soundInstanceDescs[index].SoundEffect = null;
                    }

                    // Resets a negative count, for example one left by a Release with no prior
                    // AddRef, so the next AddRef starts at 1.
                    soundInstanceDescs[index].NumReferences = 0;
                }
            }
        }
        /// <summary>
        /// Loads the song even when the alias already exists, but keeps only the first song under
        /// an alias. Any failure is rethrown as a plain Exception naming the alias and the content
        /// name.
        /// </summary>
        public static void LoadSong(string contentName, string alias)
        {
            try
            {
                // In zip content mode the game is asked to copy a .wma file named after the
                // content before the song is loaded.
                if(game.ContentMode == geoGineLEGame.ContentModes.Zip)
                    game.TmpZipFileCopy(contentName + ".wma");

                Song song = audioManager.Game.Content.Load<Song>(musicAssetLocation + contentName);

                if (!audioManager.musicBank.ContainsKey(alias))
                {
                    audioManager.musicBank.Add(alias, song);
                }
            }
            catch (Exception)
            {
                throw new Exception("Can't load music " + alias + " from " + contentName);
            }
        }

        /// <summary>
        /// Loads the sound store asset named by game.Sounds. Sound entries are only registered,
        /// while each music entry loads a song from its first path, using the entry's own name as
        /// alias.
        /// </summary>
        public static void LoadSounds()
        {
            SoundStore soundStore = game.Content.Load<SoundStore>(game.Sounds);
            foreach (Sound sound in soundStore.Sounds)
            {
                LoadSound(sound);
            }
            foreach (Sound sound in soundStore.Musics)
            {
                LoadSong(sound.Paths[0], sound.Name);
            }
        }

        /// <summary>
        /// Returns one variation picked at random, or null for an unknown name. Repeated calls may
        /// return different variations.
        /// </summary>
        public SoundInstanceDesc this[string soundName]
        {
            get
            {
                if (audioManager.soundBank.ContainsKey(soundName))
                {
                    SoundInstanceDesc[] soundInstanceDescs = audioManager.soundBank[soundName];
                    return soundInstanceDescs[QMath.Random.Next(soundInstanceDescs.Length)];
                }

                return null;
            }
        }

        public static void PlaySound(string soundName)
        {
            PlaySound(soundName, false, 1.0f);
        }
        public static void PlaySound(string soundName, bool isLooped)
        {
            PlaySound(soundName, isLooped, 1.0f);
        }
        /// <summary>
        /// Plays one randomly chosen variation; an unknown name does nothing. A variation not yet
        /// loaded is loaded here and its reference count set to 0, so a following Release frees it.
        /// Only a stopped or missing instance is started. If the chosen variation is still playing
        /// the call has no effect, while another variation may play alongside it.
        /// </summary>
        public static void PlaySound(string soundName, bool isLooped, float volume)
        {
            if (audioManager.soundBank.ContainsKey(soundName))
            {
                SoundInstanceDesc soundInstanceDesc = audioManager[soundName];
                if (soundInstanceDesc.SoundEffect == null)
                {
                    Microsoft.Xna.Framework.Audio.SoundEffect soundEffect = audioManager.Game.Content.Load<Microsoft.Xna.Framework.Audio.SoundEffect>(soundAssetLocation + soundInstanceDesc.Sound.Paths[soundInstanceDesc.Index]);

                    loadedSoundsCount++;
                    loadedDuration += soundEffect.Duration;

                    soundInstanceDesc.NumReferences = 0;
                    soundInstanceDesc.SoundEffect = soundEffect;
                    soundInstanceDesc.SoundInstance = soundEffect.CreateInstance();
                }

                if (soundInstanceDesc.SoundInstance == null || soundInstanceDesc.SoundInstance.State == Microsoft.Xna.Framework.Audio.SoundState.Stopped)
                {
                    // The instance can be null while its effect remains loaded, for example after
                    // StopSounds found the instance already disposed. A new instance is then made
                    // from the loaded effect.
                    if (soundInstanceDesc.SoundInstance == null)
                    {
                        soundInstanceDesc.SoundInstance = soundInstanceDesc.SoundEffect.CreateInstance();
                    }

                    if (soundInstanceDesc.SoundInstance.IsLooped != isLooped)
                    {
                        soundInstanceDesc.SoundInstance.IsLooped = isLooped;
                    }
                    //To change the pitch and volume with variations
                    soundInstanceDesc.SoundInstance.Volume = QMath.Saturate((soundInstanceDesc.Sound.Volume.X + soundInstanceDesc.Sound.Volume.Y * (2.0f * (float)QMath.Random.NextDouble() - 1.0f)) * volume);
 
                    // Pitch varies like the volume above: base X plus Y times a random factor in
                    // [-1, 1), clamped to -1..1, so X 0 and Y 0.2 give a pitch in [-0.2, 0.2). For
                    // volume, X 0.8, Y 0.1, a factor of 0.5 and volume 1 give 0.85 before
                    // Saturate.
                    soundInstanceDesc.SoundInstance.Pitch = QMath.Clamp(soundInstanceDesc.Sound.Pitch.X + soundInstanceDesc.Sound.Pitch.Y * (2.0f * (float)QMath.Random.NextDouble() - 1.0f), -1.0f, 1.0f); 

                    soundInstanceDesc.SoundInstance.Play();
                }
            }
        }
        /// <summary>
        /// Stops every variation of the sound. With dispose it also frees instances and effects and
        /// lowers the tallies, but leaves reference counts as they are, so a later PlaySound or
        /// AddRef reloads the data. Unknown names are ignored.
        /// </summary>
        public static void StopSound(string soundName, bool dispose)
        {
            if (audioManager.soundBank.ContainsKey(soundName))
            {
                SoundInstanceDesc[] soundInstanceDescs = audioManager.soundBank[soundName];
                for (int i = 0; i < soundInstanceDescs.Length; i++)
                {
                    SoundInstanceDesc soundInstanceDesc = soundInstanceDescs[i];

                    if (soundInstanceDesc.SoundInstance != null)
                    {
                        soundInstanceDesc.SoundInstance.Stop();

                        if (dispose)
                        {
                            soundInstanceDesc.SoundInstance.Dispose();
                            soundInstanceDesc.SoundInstance = null;
                        }
                    }

                    if (dispose && soundInstanceDesc.SoundEffect != null)
                    {
                        loadedSoundsCount--;
                        loadedDuration -= soundInstanceDesc.SoundEffect.Duration;

                        soundInstanceDesc.SoundEffect.Dispose();
                        soundInstanceDesc.SoundEffect = null;
                    }
                }
            }
        }
        /// <summary>
        /// Does what StopSound does, for every registered sound. An instance found already disposed
        /// is only dropped and its effect is kept, and the stop call is skipped for instances
        /// already stopped.
        /// </summary>
        public static void StopSounds(bool dispose)
        {
            foreach (SoundInstanceDesc[] soundInstanceDescs in audioManager.soundBank.Values)
                foreach(SoundInstanceDesc soundInstanceDesc in soundInstanceDescs)
                {
                    if (soundInstanceDesc.SoundInstance != null)
                    {
                        if (soundInstanceDesc.SoundInstance.IsDisposed)
                        {
                            soundInstanceDesc.SoundInstance = null;
                        }
                        else
                        {
                            if (soundInstanceDesc.SoundInstance.State != Microsoft.Xna.Framework.Audio.SoundState.Stopped)
                            {
                                soundInstanceDesc.SoundInstance.Stop();
                            }

                            if (dispose)
                            {
                                soundInstanceDesc.SoundInstance.Dispose();
                                soundInstanceDesc.SoundInstance = null;
                            }
                        }
                    }

                    if (dispose && soundInstanceDesc.SoundEffect != null)
                    {
                        loadedSoundsCount--;
                        loadedDuration -= soundInstanceDesc.SoundEffect.Duration;

                        soundInstanceDesc.SoundEffect.Dispose();
                        soundInstanceDesc.SoundEffect = null;
                    }
                }
        }
        /// <summary>
        /// Pauses every playing instance, or, with resumeSounds, resumes every paused one. Because
        /// the state tested is the one the action applies to, a paused sound is never paused again
        /// and a stopped one is never resumed.
        /// </summary>
        public static void PauseResumeSounds(bool resumeSounds)
        {
            var state = resumeSounds ? Microsoft.Xna.Framework.Audio.SoundState.Paused : Microsoft.Xna.Framework.Audio.SoundState.Playing;
            foreach (SoundInstanceDesc[] soundInstanceDescs in audioManager.soundBank.Values)
                foreach (SoundInstanceDesc soundInstanceDesc in soundInstanceDescs)
                {
                    if(soundInstanceDesc.SoundInstance != null && soundInstanceDesc.SoundInstance.State == state)
                    {
                        if (resumeSounds)
                        {
                            soundInstanceDesc.SoundInstance.Resume();
                        }
                        else
                            soundInstanceDesc.SoundInstance.Pause();
                    }
                }
        }
        #endregion

        #region Music

        /// <summary>
        /// Stops the current song and plays the aliased one on repeat. It does nothing when the
        /// game lacks media player control or the alias is unknown, and swallows the two exceptions
        /// below.
        /// </summary>
        public static void PlayMusic(string musicSoundName)
        {
            if (!MediaPlayer.GameHasControl) { return; }    //only the game has the permission to control the media player      

            if (audioManager.musicBank.ContainsKey(musicSoundName))
            {
                var song = audioManager.musicBank[musicSoundName];
                
                MediaPlayer.Stop();

                try
                {
                    MediaPlayer.Play(song);
                    // Set after Play, so it is not set when Play throws.
                    MediaPlayer.IsRepeating = true;
                }
                catch (System.UnauthorizedAccessException)
                {
                    //ignore it. MediaPlayer question window can't be opened because of another media app is opened in the background or some other reason
                }
                catch (System.InvalidOperationException)
                {
                    //ignore it. MediaPlayer question window can't be opened because of another media app is opened in the background or some other reason
                }
            }
        }
        public static void StopMusic()
        {
            if (!MediaPlayer.GameHasControl) { return; }    //only the game has the permission to control the media player      
            MediaPlayer.Stop();
        }
        
        /// <summary>
        /// Passes straight through to the media player's global volume; nothing is stored here.
        /// </summary>
        public static float MusicVolume
        {
            get { return MediaPlayer.Volume; }
            set { MediaPlayer.Volume = value; }
        }
        /// <summary>
        /// Passes straight through to the master volume shared by all sound effects, which scales
        /// the volume of every instance.
        /// </summary>
        public static float SoundsVolume
        {
            get { return Microsoft.Xna.Framework.Audio.SoundEffect.MasterVolume; }
            set { Microsoft.Xna.Framework.Audio.SoundEffect.MasterVolume = value; }
        }
        #endregion

        #region Dispose

        /// <summary>
        /// With disposing true, frees every loaded instance and effect and lowers the tallies, then
        /// empties and drops the sound bank, so the sound methods can no longer be used on this
        /// instance. Songs in the music bank are not disposed here. The base disposal runs even if
        /// this code throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {    
                if (disposing)
                {
                    foreach (SoundInstanceDesc[] soundInstanceDescs in soundBank.Values)
                        foreach (SoundInstanceDesc soundInstanceDesc in soundInstanceDescs)
                        {
                            if (soundInstanceDesc.SoundInstance != null)
                            {
                                soundInstanceDesc.SoundInstance.Dispose();
                                soundInstanceDesc.SoundInstance = null;
                            }
                            if (soundInstanceDesc.SoundEffect != null)
                            {
                                loadedSoundsCount--;
                                loadedDuration -= soundInstanceDesc.SoundEffect.Duration;

                                soundInstanceDesc.SoundEffect.Dispose();
                                soundInstanceDesc.SoundEffect = null;
                            }
                        }
                    soundBank.Clear();
                    soundBank = null;
                }
            }
            finally
            {
                // Always call the base class method.
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
