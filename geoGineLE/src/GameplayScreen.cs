/*
 * Runs one play session of a side-scrolling game as a screen. LoadAssets loads the sprite, bonus,
 * weapon and entity stores, joins every level's phases into one Phases list with per-level
 * extents, and enters the first or a saved phase before creating the player. Each Update advances
 * a private clock, scrolls CameraPos.X by the phase's ScrollSpeed, updates scenery, bonuses, hits,
 * player and enemies, then solves collisions and refreshes the HUD. Phase content is placed
 * relative to phaseStart. ManageGamePhase moves on through NextGamePhase and NextGamePhaseFinish,
 * and passing the last phase or losing all lifes leads via MarkGameOver and EndGame to the high
 * score screen.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using welmeLor;

namespace sydedor.geoGineLE
{
	public class GameplayScreen : GameScreen
	{
		/// <summary>
		/// Screen area in unscaled world units, set in LoadAssets as the graphics viewport divided
		/// by Game.PositionScale; e.g. a 1600x960 viewport at scale 2 gives 800x480.
		/// </summary>
		public Rectangle Viewport
		{
			get;
			protected set;
		}
		
		/// <summary>
		/// Both difficulty properties index the configuration's arrays by the Difficulty field,
		/// which a restored save may overwrite in LoadAssets.
		/// </summary>
		public GameConfiguration.Difficulty PlayerDifficulty
		{
			get { return Configuration.PlayerDifficulties[Difficulty]; }
		}
		
		public GameConfiguration.Difficulty EnemyDifficulty
		{
			get { return Configuration.EnemyDifficulties[Difficulty]; }
		}

		/// <summary>
		/// Private clock for this screen. It advances only in Update passes where no other screen
		/// has focus, and every timer below is compared against it through GameTime.
		/// </summary>
		private TimeSpan time = TimeSpan.Zero;
		private TimeSpan frameTime = TimeSpan.Zero;
		
		/// <summary>
		/// Built anew on each read from the private clock, so components receive the screen's own
		/// time rather than the framework's.
		/// </summary>
		public GameTime GameTime
		{
			get { return new GameTime(time, frameTime); }
		}
		
		public bool IsGameOver = false;
		/// <summary>
		/// When false, Update stops before the game-over check and phase management; PauseGame and
		/// BeginPhaseScreen clear it, ResumeGame and LoadAssets set it.
		/// </summary>
		public bool IsUpdating = false;
		/// <summary>
		/// Centred in the viewport by LoadContent from the measured game-over text.
		/// </summary>
		private Vector2 gameOverTextPosition;
		
		private Random random;
		
		private SpriteFont scoreFont;
		
		private SpriteStore spriteStore;
		private BonusStore bonusStore;
		private WeaponStore weaponStore;
		private EntityStore entityStore;
		/// <summary>
		/// Snapshot of the screen manager's screens, each told to exit before the high score screen
		/// is added.
		/// </summary>
		private GameScreen[] screensToRemove;
		
		public int Difficulty;
		public GameUIStore GameUIStore
		{
			get;
			protected set;
		}
				
		public List<GamePhase> Phases { get; set; }
		public int GamePhasesPassed { get; private set; }
		public GamePhase CurrentPhase;
		/// <summary>
		/// World position where the current phase begins; NextGamePhase adds each finished phase's
		/// Length to X, and fixed spawn positions in phase data are offsets from it.
		/// </summary>
		private Vector3 phaseStart;
		/// <summary>
		/// Compared in ManageGamePhase with the count of the current or previous phase's Bosses
		/// list; reset to 0 on entering a stopped phase with bosses and on each new level.
		/// </summary>
		public int CurrentBoss;
		/// <summary>
		/// Time at which Update leaves for the high score screen; TimeSpan.Zero means no move is
		/// scheduled.
		/// </summary>
		private TimeSpan moveToHighScore = TimeSpan.Zero;
		/// <summary>
		/// Deadline that starts once all bosses are counted down; TimeSpan.Zero means none is
		/// running.
		/// </summary>
		private TimeSpan timeAfterBosses = TimeSpan.Zero;
		
		/// <summary>
		/// True until the first Update has had the chance to show the entered phase's intro; while
		/// it is true NextGamePhase shows no phase screen.
		/// </summary>
		private bool isFirstPhaseVideo = true;
		
		/// <summary>
		/// One entry per configured level name, filled in LoadAssets. currentLevel indexes it,
		/// moves forward in NextGamePhaseFinish when GamePhasesPassed reaches a level's EndPhase,
		/// and is reset to 0 by backward jumps.
		/// </summary>
		private LevelDescription[] levelDescriptions;
		
		private int currentLevel;
		
		/// <summary>
		/// Stores positional information about a level as a funtion of phase number
		/// </summary>
		private struct LevelDescription
		{
			/// <summary>
			/// Number of phases in this and all earlier levels, which is the Phases index of the
			/// next level's first phase.
			/// </summary>
			public int EndPhase;
			/// <summary>
			/// Sum of the lengths of all phases in earlier levels, the world X where this level's
			/// first phase begins.
			/// </summary>
			public float Start;
			/// <summary>
			/// Sum of this level's phase lengths minus the viewport width; e.g. phases of 1000 and
			/// 2000 with an 800-wide viewport give 2200, the scroll until the camera's right edge
			/// reaches the level end.
			/// </summary>
			public float Length;
		}
		
		private Vector3 PlayerAcceleration = Vector3.Zero;
		
		private bool isGameOverMousePressed = false;
		
		/// <summary>
		/// Kept between frames: HandleInput overwrites both axes on every call, with full speed or
		/// a braking value, and PauseGame and LoadAssets clear it.
		/// </summary>
		private Vector3 KeyboardAcceleration = Vector3.Zero;		
		private Vector2 TouchJoystickAcceleration = Vector2.Zero;		
		
		/// <summary>
		/// Id of the touch currently tracked for tap firing; 0 means none is tracked.
		/// </summary>
		private int TapFireTouchId = 0;
		private TimeSpan TapFireStartTime = TimeSpan.Zero;

		/// <summary>
		/// Touches whose ids are in this list are never picked up for tap firing.
		/// </summary>
		internal List<int> UITouchIds;
	
		public int Lifes = 0;
		private float score;
		/// <summary>
		/// Score at which the next extra life is granted; starts at Configuration.ScoreToLife.
		/// </summary>
		public float nextScoreToLife;
		private float money;
		public float nextMoneyToLife;
		
		/// <summary>
		/// Assigning a score grants at most one life, even when several thresholds are crossed at
		/// once, then moves the threshold to the next multiple of ScoreToLife strictly above the
		/// score. E.g. with ScoreToLife 1000, setting 2500 grants one life and the next threshold
		/// is Ceiling(2501/1000)*1000 = 3000. A ScoreToLife of 0 disables this. LoadAssets writes
		/// the field directly when restoring, which grants nothing.
		/// </summary>
		public float Score 
		{
			get { return score; }
			set { 
				score = value; 
				if (Configuration.ScoreToLife != 0 && nextScoreToLife <= score)
				{
					Lifes++;
					nextScoreToLife = welmeLor.QMath.Ceiling((score+1f)/Configuration.ScoreToLife)*Configuration.ScoreToLife;
				}
			}
		}
		/// <summary>
		/// Same rule as Score, driven by MoneyToLife; e.g. with MoneyToLife 50, reaching exactly 50
		/// gives one life and sets the next threshold to Ceiling(51/50)*50 = 100.
		/// </summary>
		public float Money 
		{
			get { return money; }
			set { 
				money = value; 
				if (Configuration.MoneyToLife != 0 && nextMoneyToLife <= money)
				{
					Lifes++;
					nextMoneyToLife = welmeLor.QMath.Ceiling((money+1f)/Configuration.MoneyToLife)*Configuration.MoneyToLife;
				}
			}
		}
		
		public GameUIComponent GameUIComponent;
		
		public SeaComponent SeaComponent = null;
		public WeatherComponent WeatherComponent = null;
		
		public EntityComponent PlayerComponent = null;
		
		/// <summary>
		/// Taken from the latest entered phase that sets PlayersEntity; CreatePlayer looks it up,
		/// so a phase has to be entered before the player is created.
		/// </summary>
		private string playersEntityName = null;
		
		public IconComponent UIIconBonus { get; private set; }
		public IconComponent[] UIIconWeapons { get; private set; }
		private IconListComponent UIIconListWeapons = null;
		private string[] UIIconWeaponNames = null;
		private TextDisplayComponent[] UITMunitions = null;
		private ProgressBarComponent UILevelProgress = null;
		private TouchJoystickComponent TouchJoystickMove = null;
		private IconComponent[] UIIconWeaponSwitchs = null;
		
		private SpriteComponent UIAimCursor = null;
		private string UIAimCursorName = null;
		
		// AI
		public List<EntityComponent> EnemyComponents;
		
		// Bonuses
		public List<BonusComponent> BonusComponents = null;
		
		// Hits
		public List<HitComponent> HitComponents = null;
		public LaunchedComponent BonusNotify = null;
		
		// Islands
		private List<IslandComponent> islands = null;
		private List<LaunchedComponent> animals = null;
		
		// Level-Phases
		private bool isAlreadyPausedForLevel = false;

		// Game over screen interactions
		private bool isAlreadyOutroScreen = false;
		/// <summary>
		/// Together with isAlreadyOutroScreen this steps the game-over sequence in HandleInput.
		/// </summary>
		private bool isAlreadyEndGame = false;

		public geoGineLEGame Game
		{ get { return ScreenManager.Game; } }

		public GameConfiguration Configuration
		{ get { return ScreenManager.Configuration; } }

		/// <summary>
		/// Only stores the difficulty and creates the random generator and touch list; stores,
		/// phases and the player come from LoadAssets.
		/// </summary>
		public GameplayScreen(int difficulty)
		{
			this.Difficulty = difficulty;
			random = new Random();
			UITouchIds = new List<int>();
		}

		/// <summary>
		/// Reads scoreFont and Viewport, which only LoadAssets assigns, so LoadAssets has to run
		/// first. Fade time in both directions comes from the configuration.
		/// </summary>
		public override void LoadContent()
		{	
			TransitionOnTime = TimeSpan.FromSeconds(ScreenManager.Configuration.ScreenFadeTime);
			TransitionOffTime = TimeSpan.FromSeconds(ScreenManager.Configuration.ScreenFadeTime);
			
			base.LoadContent();
			
			Vector2 size = scoreFont.MeasureString(Texts.T("GameOver"));
			gameOverTextPosition = new Vector2(Viewport.Center.X - size.X / 2, 
			                                   Viewport.Center.Y - size.Y / 2);
		}
		
		/// <summary>
		/// Loads everything a session needs and enters the first or the saved phase. The order
		/// matters: stores first, because phases, player and UI look up sprites, weapons and
		/// entities by name; the phase list before any phase is entered; and the entered phase
		/// before CreatePlayer, which needs the player entity name that the phase sets.
		/// </summary>
		public void LoadAssets()
		{
			// NOT FOR ITEM
			KeyboardAcceleration = Vector3.Zero;
			
			Collisions.Init();
			
			Viewport = new Rectangle((int)(ScreenManager.GraphicsDevice.Viewport.Bounds.X/Game.PositionScale),
			                         (int)(ScreenManager.GraphicsDevice.Viewport.Bounds.Y/Game.PositionScale),
			                         (int)(ScreenManager.GraphicsDevice.Viewport.Bounds.Width/Game.PositionScale),
			                         (int)(ScreenManager.GraphicsDevice.Viewport.Bounds.Height/Game.PositionScale));
			
			scoreFont = ScreenManager.Game.Content.Load<SpriteFont>(Texts.T("GameFont"));
			LoadTextures();
			
			// Game.Sprites is a comma-separated list of store assets: the first is loaded as the
			// main store, each further one is merged into it with Add, and only then is Initialize
			// called.
			spriteStore = ScreenManager.Game.Content.Load<SpriteStore>(ScreenManager.Game.Sprites.Split(',')[0]);
			for(int index=1;index<ScreenManager.Game.Sprites.Split(',').Length;index++)
			{
				spriteStore.Add(ScreenManager.Game.Content.Load<SpriteStore>(ScreenManager.Game.Sprites.Split(',')[index]));
			}
			spriteStore.Initialize(ScreenManager.Game.Content);
			
			this.GameUIStore = ScreenManager.Game.Content.Load<GameUIStore>(ScreenManager.Game.GameUI);

			bonusStore = ScreenManager.Game.Content.Load<BonusStore>("Bonuses");
			// AddRef is called once for every sprite and sound any defined bonus or weapon may
			// use, whether or not a phase uses it.
			foreach(Bonus bonus in bonusStore.Bonuses.Values)
			{
				if (bonus.Deaths != null)
				{
					foreach(string death in bonus.Deaths)
					{
						spriteStore[death].AddRef();
					}
				}
				if (bonus.SpriteName != null)
					spriteStore[bonus.SpriteName].AddRef();
				if (bonus.DeathSounds != null)
				{
					foreach(string deathSound in bonus.DeathSounds)
					{
						AudioManager.AddRef(deathSound);
					}
				}
				if (bonus.NotifySoundName != null)
				{
					AudioManager.AddRef(bonus.NotifySoundName);
				}
			}
			
			weaponStore = ScreenManager.Game.Content.Load<WeaponStore>("Weapons");
			foreach(Weapon weapon in weaponStore.Weapons.Values)
			{
				if (weapon.Discharges != null)
				{
					foreach(string discharge in weapon.Discharges)
					{
						spriteStore[discharge].AddRef();
					}
				}
				if (weapon.Hits != null)
				{
					foreach(string hit in weapon.Hits)
					{
						spriteStore[hit].AddRef();
					}
				}
				if (weapon.NoHits != null)
				{
					foreach(string nohit in weapon.NoHits)
					{
						spriteStore[nohit].AddRef();
					}
				}
				if (weapon.Shots != null)
				{
					foreach(string shot in weapon.Shots)
					{
						spriteStore[shot].AddRef();
					}
				}
				if (weapon.UIIcon != null)
				{
					spriteStore[weapon.UIIcon].AddRef();
				}
				if (weapon.DischargeSounds != null)
				{
					foreach(string dischargeSound in weapon.DischargeSounds)
					{
						AudioManager.AddRef(dischargeSound);
					}
				}
				if (weapon.HitSounds != null)
				{
					foreach(string hitSound in weapon.HitSounds)
					{
						AudioManager.AddRef(hitSound);
					}
				}
				if (weapon.NoHitSounds != null)
				{
					foreach(string noHitSound in weapon.NoHitSounds)
					{
						AudioManager.AddRef(noHitSound);
					}
				}
			}
			
			entityStore = ScreenManager.Game.Content.Load<EntityStore>(ScreenManager.Game.Entities);
			
			Phases = new List<GamePhase>();
			// Phases of all levels are appended in order while start accumulates the total length
			// so far, so each level's Start is the world X where its first phase begins.
			levelDescriptions = new LevelDescription[Configuration.LevelsNames.Length];
			int levelDescriptionIdx = 0;
			int phasesIdx = 0;
			// Keep track of how far level starts
			float start = 0;
			// Parse the phases;
			foreach(string levelName in Configuration.LevelsNames)
			{
				// Any failure loading or reading a level surfaces as a new exception naming that
				// level; the inner exception is not kept.
				try
				{
					GamePhase[] phases = ScreenManager.Game.Content.Load<GamePhase[]>(levelName);
					levelDescriptions[levelDescriptionIdx].Start = start;
					levelDescriptions[levelDescriptionIdx].Length = 0;
					foreach(GamePhase phase in phases)
					{
						Phases.Add(phase);
						// Advance screen peek position
						start += phase.Length;
						// Advance level end
						levelDescriptions[levelDescriptionIdx].Length += phase.Length;
						// Count # of phases so far
						phasesIdx++;
					}
					// Movie starts at same point as start point!
					levelDescriptions[levelDescriptionIdx].Length -= Viewport.Width;
					// Record level transition point
					levelDescriptions[levelDescriptionIdx].EndPhase = phasesIdx;
					levelDescriptionIdx++;
				}
				catch(Exception)
				{
					throw new Exception("Can't load level "+levelName);
				}
			}
			// update level start directly!
			currentLevel = 0;
		
			// Fresh-game defaults; a saved GameState below overwrites lifes, score, money and
			// difficulty.
			Lifes = Configuration.PlayerLifes;
			nextScoreToLife = Configuration.ScoreToLife;
			nextMoneyToLife = Configuration.MoneyToLife;
			CameraPos = Game.CameraStart;
			
			// Prepare first start...
			GamePhasesPassed = -1;
			// With GamePhasesPassed at -1 and no current phase, the first NextGamePhase or
			// JumpToGamePhase call enters phase 0 without advancing phaseStart.
			CurrentPhase = null; 
			
			GameUIComponent = new GameUIComponent(ScreenManager.Game, this, GameUIStore, spriteStore, scoreFont);
			// A saved state resumes at its phase, but a phase that does not scroll is replaced by
			// the one before it, never below 0; e.g. a save at stopped phase 5 resumes at phase 4.
			// The player's health and weapons are copied from the save after the player is
			// created.
			if (Game.State.ContainsKey("GameState"))
			{
				GameState gameState = (GameState)Game.State["GameState"];
				Difficulty = gameState.Difficulty;
				Lifes = gameState.Lifes;
				score = gameState.Score;
				money = gameState.Money;
				if (Phases[gameState.GamePhasesPassed].ScrollSpeed == 0)
				{
					gameState.GamePhasesPassed = System.Math.Max(0, gameState.GamePhasesPassed-1);
				}
				JumpToGamePhase(gameState.GamePhasesPassed, false, true, null);
				CreatePlayer();
				PlayerComponent.Health = gameState.Health;
				PlayerComponent.ActiveWeapons = gameState.ActiveWeapons;
				for(int index=0;index<PlayerComponent.GunPortWeapons.Length;index++)
				{
					PlayerComponent.GunPortWeapons[index] = gameState.GunPortWeapons[index];
				}
				// A save with fewer than zero lifes starts directly in the game-over state.
				if (Lifes < 0)
				{
					MarkGameOver();
				}
			}
			else
			{
				// New game: isFirstPhaseVideo is still true, so phase 0 is entered without a phase
				// screen and its intro is left to the first Update.
				NextGamePhase(false, true, 0);
				CreatePlayer();
			}
			
			// Setting isFirstPhaseVideo again lets the first Update show the entered phase's
			// intro, also after a restore.
			IsUpdating = true;
			isFirstPhaseVideo = true;
		}

		/// <summary>
		/// Builds the player from the entity named by the last entered phase, with that entity's
		/// Team negated, placed 20% across and halfway down the visible screen at the entity's
		/// altitude. HUD controls are then looked up by name and their events wired; a missing
		/// control yields null, which later code checks before use.
		/// </summary>
		public void CreatePlayer()
		{
			Entity playerEntity = entityStore[playersEntityName];
			PlayerComponent = new EntityComponent(ScreenManager.Game, this, spriteStore, SpriteEffects.None, weaponStore, playerEntity, -playerEntity.Team);
			PlayerComponent.Position = new Vector3(CameraPos.X+Viewport.Width*0.2f, CameraPos.Y+Viewport.Height*0.5f, CameraPos.Z+playerEntity.Altitude);
			PlayerComponent.LayerDepth = GameConstants.DepthEntity;
			ResetPlayerPos();
			// Respawn rectangle: starts 20% into the screen plus ScreenBounds.Min and is sized
			// from ScreenBounds.Max plus the viewport; e.g. zero ScreenBounds and an 800x480
			// viewport give (160, 96, 320, 384).
			PlayerComponent.RepairCreationPosition(new Rectangle((int)(GameUIStore.ScreenBounds.Min.X + Viewport.Width*0.2f), 
			                                                      (int)(GameUIStore.ScreenBounds.Min.Y + Viewport.Height*0.2f),
			                                                      (int)((GameUIStore.ScreenBounds.Max.X + Viewport.Width)*0.4f),
			                                                      (int)((GameUIStore.ScreenBounds.Max.Y + Viewport.Height)*0.8f)));

			UIAimCursor = new SpriteComponent(ScreenManager.Game, this);
			UIAimCursor.LayerDepth = 0.02f;
			
			// Weapon selectors
			UIIconBonus = GameUIComponent.FindControl("IBonus") as IconComponent;
			// Per-trigger arrays sized by MaxTriggers; their controls are named with a suffix
			// counting from 1, e.g. IWeapon1 and TMunition1 for trigger 0.
			UIIconWeaponNames = new string[GameConfiguration.MaxTriggers];
			UIIconWeapons = new IconComponent[GameConfiguration.MaxTriggers];
			UITMunitions = new TextDisplayComponent[GameConfiguration.MaxTriggers];
			for(int index=0;index<UIIconWeapons.Length;index++)
			{
				UIIconWeapons[index] = GameUIComponent.FindControl("IWeapon"+(index+1)) as IconComponent;
				UITMunitions[index] = GameUIComponent.FindControl("TMunition"+(index+1)) as TextDisplayComponent;
			}
			// One icon per weapon of the player entity, in the entity's weapon order, with a null
			// icon for weapons lacking a UIIcon, so icon indices match Entity.Weapons indices as
			// HandleInput and UpdatePlayerWeaponsUI expect.
			UIIconListWeapons = GameUIComponent.FindControl("ILWeapons") as IconListComponent;
			if (UIIconListWeapons != null)
			{
				UIIconListWeapons.Clear();
				foreach(string weaponName in PlayerComponent.Entity.Weapons)
				{
					Weapon weapon = weaponStore[weaponName];
					if (weapon.UIIcon != null && weapon.UIIcon != "")
					{
						UIIconListWeapons.AddIcon(spriteStore[weapon.UIIcon]);
					}
					else
					{
						UIIconListWeapons.AddIcon(null);
					}
				}
			}
			
			UILevelProgress = GameUIComponent.FindControl("PBLevelProgress") as ProgressBarComponent;
			
			IconComponent UIIconPause = GameUIComponent.FindControl("IPause") as IconComponent;
			if (UIIconPause != null)
			{
				UIIconPause.Clicked += IPauseSelected;
			}
			
			TouchJoystickComponent weaponJoystick1 = GameUIComponent.FindControl("JFire1") as TouchJoystickComponent;
			if (weaponJoystick1 != null)
			{
				weaponJoystick1.Dragged += Fire1Selected;
			}
			TouchJoystickComponent weaponJoystick2 = GameUIComponent.FindControl("JFire2") as TouchJoystickComponent;
			if (weaponJoystick2 != null)
			{
				weaponJoystick2.Dragged += Fire2Selected;
			}
			TouchJoystickMove = GameUIComponent.FindControl("JMove") as TouchJoystickComponent;
			if (TouchJoystickMove != null)
			{
				TouchJoystickMove.Dragged += MoveSelected;
			}
			// All switch icons share one handler, which finds its trigger by comparing the sender
			// against this array.
			UIIconWeaponSwitchs = new IconComponent[GameConfiguration.MaxTriggers];
			for(int index=0;index<UIIconWeapons.Length;index++)
			{
				UIIconWeaponSwitchs[index] = GameUIComponent.FindControl("IWeaponSwitch"+(index+1)) as IconComponent;
				if (UIIconWeaponSwitchs[index] != null)
				{
					UIIconWeaponSwitchs[index].Clicked += WeaponSwitchSelected;
				}
			}
		}
		
		/// <summary>
		/// Moves the player back to the spawn point relative to the camera; does nothing before the
		/// player exists.
		/// </summary>
		public void ResetPlayerPos()
		{
			if (PlayerComponent != null)
				PlayerComponent.Position = new Vector3(CameraPos.X+Viewport.Width*0.2f, CameraPos.Y+Viewport.Height*0.5f, CameraPos.Z+PlayerComponent.Entity.Altitude);
		}
		
		void IPauseSelected (object sender, Vector2EventArgs e)
		{
			PauseGame(true);
		}
		
		/// <summary>
		/// The fire joysticks press every trigger in their configured range, shooting without a
		/// target point.
		/// </summary>
		void Fire1Selected (object sender, Vector2EventArgs e)
		{
			for(byte switchIdx=GameConfiguration.Fire1TriggerMin;switchIdx<=GameConfiguration.Fire1TriggerMax;switchIdx++)
			{
				PlayerComponent.Shoot(switchIdx, null);
			}
		}
		
		void Fire2Selected (object sender, Vector2EventArgs e)
		{
			for(byte switchIdx=GameConfiguration.Fire2TriggerMin;switchIdx<=GameConfiguration.Fire2TriggerMax;switchIdx++)
			{
				PlayerComponent.Shoot(switchIdx, null);
			}
		}
		
		/// <summary>
		/// Only records the joystick vector; HandleInput sets it back to zero before UI input is
		/// handled each frame.
		/// </summary>
		private void MoveSelected (object sender, Vector2EventArgs e)
		{
			TouchJoystickAcceleration = e.Value;
		}
		
		private void WeaponSwitchSelected (object sender, Vector2EventArgs e)
		{
			IconComponent iconComponent = sender as IconComponent;
			for(byte index=0;index<GameConfiguration.MaxTriggers;index++)
			{
				if (iconComponent == UIIconWeaponSwitchs[index])
				{
					PlayerComponent.NextWeapon(index);
					break;
				}
			}
		}
		
		/// <summary>
		/// Keeps the aim cursor and HUD weapon displays in line with the player's current weapons
		/// each frame.
		/// </summary>
		private void UpdatePlayerWeaponsUI()
		{
			if (UIAimCursor != null)
			{
				bool isAimSpriteSet = false;
				for(byte index=0;index<GameConfiguration.MaxTriggers;index++)
				{
					// The first weapon with an aim cursor keeps it set; the sprite is looked up only when
					// the cursor's name changes.
					if (PlayerComponent.CurrentWeapon[index] != null &&
					    PlayerComponent.CurrentWeapon[index].AimCursor != null)
					{
						if (UIAimCursorName != PlayerComponent.CurrentWeapon[index].AimCursor) 
						{
							UIAimCursorName = PlayerComponent.CurrentWeapon[index].AimCursor;
							UIAimCursor.Sprite = spriteStore[PlayerComponent.CurrentWeapon[index].AimCursor];
						}
						isAimSpriteSet = true;
						break;
					}
				}
				if (!isAimSpriteSet)
				{
					UIAimCursorName = "";
					UIAimCursor.Sprite = null;
				}
				
				UIAimCursor.Update(GameTime);
			}
			
			// CameraPos is zeroed while the HUD icons update and restored at the end, so they are
			// updated as if the camera were at the origin.
			Vector3 oldCameraPos = CameraPos;
			CameraPos = Vector3.Zero;
			if (UIIconBonus != null)
			{
				UIIconBonus.Update(GameTime);
			}
			for(byte index=0;index<GameConfiguration.MaxTriggers;index++)
			{
				if (UIIconWeapons[index] != null && 
					PlayerComponent.CurrentWeapon[index] != null && 
					PlayerComponent.CurrentWeapon[index].UIIcon != null)
				{
					// The sprite is swapped only when both the shown sprite and the remembered
					// name differ; an empty name is stored while the slot has no icon, so the next
					// weapon with an icon is applied again.
					if (UIIconWeapons[index].Sprite != spriteStore[PlayerComponent.CurrentWeapon[index].UIIcon] &&
					    UIIconWeaponNames[index] != PlayerComponent.CurrentWeapon[index].UIIcon)
					{
						UIIconWeaponNames[index] = PlayerComponent.CurrentWeapon[index].UIIcon;
						UIIconWeapons[index].Sprite = spriteStore[PlayerComponent.CurrentWeapon[index].UIIcon];
					}
					UIIconWeapons[index].Update(GameTime);
				}
				else
				{
					UIIconWeaponNames[index] = "";
				}
				// Munition is stored per entity weapon, so the slot's current weapon is matched by
				// name against Entity.Weapons to find its index in Munition.
				if (UITMunitions[index] != null && PlayerComponent.CurrentWeapon[index] != null)
				{
					for(int id=0;id<PlayerComponent.Munition.Length;id++)
					{
						if (PlayerComponent.Entity.Weapons[id] == PlayerComponent.CurrentWeapon[index].Name)
						{
							UITMunitions[index].Text = PlayerComponent.Munition[id].NumShots.ToString();
						}
					}
				}
			}
			// Icons of weapons with no munition left are shown disabled.
			if (UIIconListWeapons != null) 
			{
				int idx=0;
				foreach(string weaponName in PlayerComponent.Entity.Weapons)
				{
					UIIconListWeapons.EnableIcon(idx, PlayerComponent.GetNumberOfMunition(weaponName)!=0);
					idx++;
				}

				UIIconListWeapons.Update(GameTime);
			}
			
			CameraPos = oldCameraPos;
		}
		
		/// <summary>
		/// The sea component is created once and afterwards reconfigured with the new phase's sea
		/// and its scroll speed scaled by PositionScale; a weather component is built anew whenever
		/// the phase lists weather sprites.
		/// </summary>
		private void CreateNature()
		{
			if (CurrentPhase.Sea.SpriteName != null)
			{
				if (SeaComponent == null) 
				{
					SeaComponent = new SeaComponent(ScreenManager.Game, this, spriteStore, CurrentPhase.Sea, CurrentPhase.ScrollSpeed*ScreenManager.Game.PositionScale);
					SeaComponent.LayerDepth = GameConstants.DepthSea;
				}
				else
				{
					SeaComponent.Set(spriteStore, CurrentPhase.Sea, CurrentPhase.ScrollSpeed*ScreenManager.Game.PositionScale);
				}
			}
			if (CurrentPhase.Weather.SpriteNames != null)
			{
				WeatherComponent = new WeatherComponent(ScreenManager.Game, this, spriteStore, CurrentPhase.Weather);
			}
		}
		
		/// <summary>
		/// Both components are removed and forgotten, so the next CreateNature builds them again.
		/// </summary>
		private void RemoveNature()
		{
			if (WeatherComponent != null)
			{
				WeatherComponent.Remove();
				WeatherComponent = null;
			}
			if (SeaComponent != null)
			{
				SeaComponent.Remove();
				SeaComponent = null;
			}
		}
		
		private void UpdateNature()
		{
			if (WeatherComponent != null)
			{
				WeatherComponent.Update(GameTime);
			}
			if (SeaComponent != null)
			{
				SeaComponent.Update(GameTime);
			}
		}

		private void DrawNature()
		{
			if (WeatherComponent != null)
			{
				WeatherComponent.Draw(GameTime);
			}
			if (SeaComponent != null)
			{
				SeaComponent.Draw(GameTime);
			}
		}
		
		/// <summary>
		/// Places this phase's islands, offset by phaseStart, and appends them to islands, which
		/// may still hold islands of earlier phases. Islands with fixed positions come first; the
		/// rest are spread over the phase length.
		/// </summary>
		private void CreateIslands()
		{
			float length = CurrentPhase.Length;
			int total = 0;
			int totalrandom = 0;
			for(int index=0;index<CurrentPhase.Islands.Length;index++)
			{
				total += CurrentPhase.Islands[index].Count;
				if (CurrentPhase.Islands[index].Positions == null)
					totalrandom += CurrentPhase.Islands[index].Count;
				else
					totalrandom += CurrentPhase.Islands[index].Count - CurrentPhase.Islands[index].Positions.Length;
			}
			
			if (total > 0)
			{
				// Create islands...
				if (islands == null)
				{
					islands = new List<IslandComponent>();
				}
				int islandIndex = 0;
				for(int phase=0;phase<CurrentPhase.Islands.Length;phase++)
				{
					GamePhase.Island island = CurrentPhase.Islands[phase];
					Vector3[] positions = island.Positions;
					if (positions != null)
					{
						for(int i=0;i<positions.Length;i++)
						{
							Vector3 position = positions[i] + phaseStart;
							islands.Add(CreateIsland(island, position));
							islandIndex++;
						}
					}
				}
				// Random islands get slots stepsize apart with jitter: X = slot*stepsize +
				// random[0, 0.8*stepsize) - stepsize/2, Y random within the viewport height, Z 0.
				// E.g. length 3000 with 3 random islands gives stepsize 1000, the first X in
				// [-500, 300) and the third in [1500, 2300), plus phaseStart.
				float stepsize = length/totalrandom;
				int maxrandom = (int)(stepsize*0.8f);
				int randomIndex = 0;
				for(int phase=0;phase<CurrentPhase.Islands.Length;phase++)
				{
					GamePhase.Island island = CurrentPhase.Islands[phase];
					Vector3[] positions = island.Positions;
					int start = positions == null ? 0 : positions.Length;
					for(int i=start;i<island.Count;i++)
					{
						Vector3 position = new Vector3(randomIndex*stepsize+random.Next(maxrandom)-stepsize*0.5f, 
						                               random.Next(Viewport.Height), 0) + phaseStart;
						islands.Add(CreateIsland(island, position));
						islandIndex++;
						randomIndex++;
					}
				}
				// Shuffle positions...
				for (int t=islands.Count-totalrandom; t<islands.Count-1; t++)
				{
					// Only the last totalrandom entries, this phase's random islands, take part:
					// each later entry swaps positions with entry t on a coin flip, so island
					// kinds end up in mixed slots.
					for (int s=t+1; s<islands.Count; s++)
					{
						if (random.Next(2)==0)
						{
							Vector3 swap = islands[t].Position;
							islands[t].Position = islands[s].Position;
							islands[s].Position = swap;
						}
					}
				}
			}
		}

		/// <summary>
		/// Wave sprites are looked up in the same order as island.Waves.
		/// </summary>
		private IslandComponent CreateIsland(GamePhase.Island island, Vector3 pos)
		{
			Sprite digitSprite = spriteStore[island.SpriteName];
			Sprite[] wavesSprites = new Sprite[island.Waves.Length];
			for(int i=0;i<wavesSprites.Length;i++)
			{
				wavesSprites[i] = spriteStore[island.Waves[i].SpriteName];
			}
			IslandComponent islandComponent = new IslandComponent(ScreenManager.Game, this, digitSprite, wavesSprites, island.Waves, island.CollisionDamage);
			islandComponent.Position = pos;
			islandComponent.LayerDepth = 0.5f;
			islandComponent.Enabled = true; islandComponent.Visible = true;
			
			return islandComponent;
		}
		
		private void RemoveIslands()
		{
			if (islands != null)
			{
				while(islands.Count != 0)
				{
					islands[0].Remove();
					islands.RemoveAt(0);
				}
			}
		}
		
		/// <summary>
		/// Drops islands whose right edge, X minus cameraPos.X plus (Width - VisualCenter.X) *
		/// Scale, lies left of AINeighbourhoodMin.X; the index advances only when nothing was
		/// removed, so no island is skipped.
		/// </summary>
		private void RemoveIslands(Vector3 cameraPos)
		{
			if (islands != null)
			{
				int i = 0;
				while(i != islands.Count)
				{
					if (islands[i].Position.X - cameraPos.X + 
					    (islands[i].Width - islands[i].Sprite.VisualCenter.X) * islands[i].Sprite.Scale 
					    < Configuration.AINeighbourhoodMin.X)
					{
						islands[i].Remove();
						islands.RemoveAt(i);
						continue;
					}
					i++;
				}
			}
		}
		
		private void UpdateIslands()
		{
			if (islands != null)
			{
				foreach(IslandComponent island in islands)
				{
					island.Update(GameTime);
				}
			}
		}
		
		private void DrawIslands()
		{
			if (islands != null)
			{
				foreach(IslandComponent island in islands)
				{
					island.Draw(GameTime);
				}
			}
		}
		
		/// <summary>
		/// True as soon as any island's Bounds intersect the box; false when there are no islands.
		/// </summary>
		public bool IntersectIslands(BoundingBox bounds)
		{
			if (islands != null)
			{
				foreach(IslandComponent island in islands)
				{
					if (island.Bounds.Intersects(bounds))
					{
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Uses the same placement and shuffle as CreateIslands, but when the list already holds
		/// exactly as many animals as this phase asks for, the existing ones are kept and nothing
		/// is created; otherwise all are removed first.
		/// </summary>
		private void CreateAnimals()
		{
			float length = CurrentPhase.Length;
			int total = 0;
			int totalrandom = 0;
			for(int index=0;index<CurrentPhase.Animals.Length;index++)
			{
				total += CurrentPhase.Animals[index].Count;
				if (CurrentPhase.Animals[index].Positions == null)
					totalrandom += CurrentPhase.Animals[index].Count;
				else
					totalrandom += CurrentPhase.Animals[index].Count - CurrentPhase.Animals[index].Positions.Length;
			}
			
			if (animals != null && animals.Count == total) return;
			
			RemoveAnimals();
			
			if (total > 0)
			{
				// Create Animals...
				if (animals == null)
				{
					animals = new List<LaunchedComponent>();
				}
				int animalIndex = 0;
				for(int phase=0;phase<CurrentPhase.Animals.Length;phase++)
				{
					GamePhase.Animal animal = CurrentPhase.Animals[phase];
					Vector3[] positions = animal.Positions;
					if (positions != null)
					{
						for(int i=0;i<positions.Length;i++)
						{
							Vector3 position = positions[i] + phaseStart;
							animals.Add(CreateAnimal(animal, position, random));
							animalIndex++;
						}
					}
				}
				float stepsize = length/totalrandom;
				int maxrandom = (int)(stepsize*0.8f);
				int randomIndex = 0;
				for(int phase=0;phase<CurrentPhase.Animals.Length;phase++)
				{
					GamePhase.Animal animal = CurrentPhase.Animals[phase];
					Vector3[] positions = animal.Positions;
					int start = positions == null ? 0 : positions.Length;
					for(int i=start;i<animal.Count;i++)
					{
						Vector3 position = new Vector3(randomIndex*stepsize+random.Next(maxrandom)-stepsize*0.5f, 
						                               random.Next(Viewport.Height), 0) + phaseStart;
						animals.Add(CreateAnimal(animal, position, random));
						animalIndex++;
						randomIndex++;
					}
				}
				//Shuffle positions...
				for (int t=animals.Count-totalrandom; t<animals.Count-1; t++)
				{
					for (int s=t+1; s<animals.Count; s++)
					{
						if (random.Next(2)==0)
						{
							Vector3 swap = animals[t].Position;
							animals[t].Position = animals[s].Position;
							animals[s].Position = swap;
						}
					}
				}
			}
		}

		private LaunchedComponent CreateAnimal(GamePhase.Animal animal, Vector3 pos, Random random)
		{
			Sprite digitSprite = spriteStore[animal.SpriteName];
			// A coin flip sets the direction: one side keeps the sprite unflipped and the
			// configured velocity, the other flips the sprite horizontally and negates the
			// velocity.
			bool flip = random.Next(2) != 0;
			LaunchedComponent launchedComponent = new LaunchedComponent(ScreenManager.Game, this, digitSprite, flip ? SpriteEffects.None : SpriteEffects.FlipHorizontally);
			launchedComponent.Position = pos;
			launchedComponent.Velocity = flip ? animal.Velocity : -animal.Velocity;
			launchedComponent.LayerDepth = animal.IsFlying ? GameConstants.DepthFlyingAnimal : GameConstants.DepthFloatingAnimal;
			launchedComponent.Enabled = true; launchedComponent.Visible = true;
			
			return launchedComponent;
		}
		
		private void RemoveAnimals()
		{
			if (animals != null)
			{
				while(animals.Count != 0)
				{
					animals[0].Remove();
					animals.RemoveAt(0);
				}
			}
		}
		
		/// <summary>
		/// Same cull as for islands, but tests the animal's X alone, without its width.
		/// </summary>
		private void RemoveAnimals(Vector3 cameraPos)
		{
			if (animals != null)
			{
				int i = 0;
				while(i != animals.Count)
				{
					if (animals[i].Position.X - cameraPos.X
					    < Configuration.AINeighbourhoodMin.X)
					{
						animals[i].Remove();
						animals.RemoveAt(i);
						continue;
					}
					i++;
				}
			}
		}
		
		private void UpdateAnimals()
		{
			if (animals != null)
			{
				foreach(LaunchedComponent animal in animals)
				{
					animal.Update(GameTime);
				}
			}
		}
		
		private void DrawAnimals()
		{
			if (animals != null)
			{
				foreach(SpriteComponent animal in animals)
				{
					animal.Draw(GameTime);
				}
			}
		}
		
		/// <summary>
		/// Appends this phase's bonuses to BonusComponents, fixed positions first, then random
		/// ones.
		/// </summary>
		private void CreateBonuses()
		{
			if (BonusComponents == null)
			{
				BonusComponents = new List<BonusComponent>();
			}
			
			// Calculate total number of characters and total number with random positions
			int total = 0;
			int totalrandom = 0;
			for(int index=0;index<CurrentPhase.Bonuses.Length;index++)
			{
				total += CurrentPhase.Bonuses[index].Count;
				if (CurrentPhase.Bonuses[index].Positions == null)
					totalrandom += CurrentPhase.Bonuses[index].Count;
				else
					totalrandom += CurrentPhase.Bonuses[index].Count - CurrentPhase.Bonuses[index].Positions.Length;
			}
			
			// If no characters... quit!
			if (total == 0) return;
			
			int bonusIndex = 0;
			for(int phase=0;phase<CurrentPhase.Bonuses.Length;phase++)
			{
				GamePhase.Bonus bonus = CurrentPhase.Bonuses[phase];
				Vector3[] positions = CurrentPhase.Bonuses[phase].Positions;
				if (positions != null)
				{
					for(int i=0;i<positions.Length;i++)
					{
						// Create bonus at set position
						AddBonus(bonus.BonusName, positions[i] + phaseStart);
						bonusIndex++;
					}
				}
			}
			
			// Here the length is split into totalrandom+1 steps and half a step is added, so
			// random bonuses sit further in and zero random bonuses divide by no zero; e.g. length
			// 3000 with 2 random bonuses gives stepsize 1000, the first X in [500, 1300), the
			// second in [1500, 2300).
			float stepsize = CurrentPhase.Length/(totalrandom+1);
			int maxrandom = (int)(stepsize*0.8f);
			int randomIndex = 0;
			for(int phase=0;phase<CurrentPhase.Bonuses.Length;phase++)
			{
				GamePhase.Bonus bonus = CurrentPhase.Bonuses[phase];
				Vector3[] positions = CurrentPhase.Bonuses[phase].Positions;
				int start = positions == null ? 0 : positions.Length;
				for(int i=start;i<bonus.Count;i++)
				{
					AddBonus(bonus.BonusName, new Vector3(randomIndex*stepsize+random.Next(maxrandom)+stepsize*0.5f, 
					            random.Next(Viewport.Height), 0) + phaseStart);
					bonusIndex++;
					randomIndex++;
				}
			}
			// Shuffle character numbers, Z-order, etc
			for (int t=BonusComponents.Count-totalrandom; t<BonusComponents.Count-1; t++)
			{
				// This phase's random bonuses are the last ones in the list, after any left from
				// earlier phases. The X and Y values are exchanged but each bonus keeps its own Z.
				for (int s=t+1; s<BonusComponents.Count; s++)
				{
					if (random.Next(2)==0)
					{
						Vector3 posSwapT = BonusComponents[t].Position;
						Vector3 posSwapS = BonusComponents[s].Position;
						QMath.Swap<float>(ref posSwapT.Z, ref posSwapS.Z);
						BonusComponents[t].Position = posSwapS;
						BonusComponents[s].Position = posSwapT;
					}
				}
			}
		}
		
		/// <summary>
		/// BonusComponents must already exist, which CreateBonuses ensures on entering a phase.
		/// </summary>
		public void AddBonus(string bonusName, Vector3? position)
		{
			BonusComponent bonus = CreateBonus(bonusName, position);
			BonusComponents.Add(bonus);
		}
		
		/// <summary>
		/// Empty notify sprite or weapon names mean none, and a null position means no bonus sprite
		/// and a position at the origin. When the bonus lists deaths, one death sprite and one
		/// death sound are picked at random.
		/// </summary>
		private BonusComponent CreateBonus(string bonusName, Vector3? position)
		{
			Bonus bonus = bonusStore[bonusName];
			BonusComponent bonusComponent = new BonusComponent(
				ScreenManager.Game, this, position!=null ? spriteStore[bonus.SpriteName] : null,
				bonus.NotifySpriteName == "" ? null : spriteStore[bonus.NotifySpriteName], 
				bonus.NotifySoundName,
				bonus.WeaponName == "" ? null : weaponStore[bonus.WeaponName], bonus.ShotCount, bonus.WeaponTimeLimit, bonus.GunPorts, 
				bonus.Lifes, bonus.Health, bonus.Score, bonus.Money, 
				bonus.ShieldHealth, bonus.ShieldEfficiency, bonus.ShieldTimeLimit, bonus.ShieldShotPause, 
				bonus.ShieldSpriteName == null ? null : spriteStore[bonus.ShieldSpriteName],
				bonus.PhaseJump, bonus.IsAutoSelect, bonus.TimeOut,
				bonus.Deaths == null ? null : spriteStore[bonus.Deaths[random.Next(bonus.Deaths.Length)]],
				bonus.DeathSounds == null ? null : bonus.DeathSounds[random.Next(bonus.DeathSounds.Length)],
				bonus.DeathEffect
			);
			bonusComponent.Position = position ?? Vector3.Zero;
			bonusComponent.LayerDepth = 0.5f;
			return bonusComponent;
		}

		/// <summary>
		/// Calls Remove on the first entry until the list is empty, so it relies on
		/// BonusComponent.Remove taking the component out of BonusComponents.
		/// </summary>
		private void RemoveBonuses()
		{
			if (BonusComponents != null)
			{
				while(BonusComponents.Count != 0)
				{
					BonusComponents[0].Remove();
				}
			}
		}
		
		/// <summary>
		/// Culls bonuses left of AINeighbourhoodMin.X relative to cameraPos; as above, Remove has
		/// to shrink the list for the loop to move on.
		/// </summary>
		private void RemoveBonuses(Vector3 cameraPos)
		{
			if (BonusComponents != null)
			{
				int i = 0;
				while(i != BonusComponents.Count)
				{
					if (BonusComponents[i].Position.X - cameraPos.X
					    < Configuration.AINeighbourhoodMin.X)
					{
						BonusComponents[i].Remove();
						continue;
					}
					i++;
				}
			}
		}
		
		/// <summary>
		/// An update may take its own bonus out of the list; the index advances only when the count
		/// is unchanged, so the entry that moves into slot i is not skipped.
		/// </summary>
		private void UpdateBonuses()
		{
			if (BonusComponents != null)
			{
				int i = 0;
				while(i != BonusComponents.Count)
				{
					int count = BonusComponents.Count;
					BonusComponents[i].Update(GameTime);
					if (count == BonusComponents.Count)
					{
						i++;
					}
				}
			}
		}
		
		private void DrawBonuses()
		{
			if (BonusComponents != null)
			{
				foreach(BonusComponent bonusComponent in BonusComponents)
				{
					bonusComponent.Draw(GameTime);
				}
			}
		}

		/// <summary>
		/// Only makes sure the list exists; hits are added during play through AddHit.
		/// </summary>
		private void CreateHits()
		{
			if (HitComponents == null)
			{
				HitComponents = new List<HitComponent>();
			}
		}

		/// <summary>
		/// Like RemoveBonuses, this relies on HitComponent.Remove shrinking HitComponents.
		/// </summary>
		private void RemoveHits()
		{
			if (HitComponents != null)
			{
				while(HitComponents.Count != 0)
				{
					HitComponents[0].Remove();
				}
			}
		}
		
		private void RemoveHits(Vector3 cameraPos)
		{
			if (HitComponents != null)
			{
				int i = 0;
				while(i != HitComponents.Count)
				{
					if (HitComponents[i].Position.X - cameraPos.X < Configuration.AINeighbourhoodMin.X)
					{
						HitComponents[i].Remove();
						continue;
					}
					i++;
				}
			}
		}

		/// <summary>
		/// HitComponents must exist, which CreateHits ensures on entering a phase.
		/// </summary>
		public void AddHit(string hitName, Vector3 position)
		{
			HitComponent hitComponent = new HitComponent(ScreenManager.Game, this, spriteStore[hitName], SpriteEffects.None);
			hitComponent.Position = position;
			hitComponent.LayerDepth = GameConstants.DepthHit;
			HitComponents.Add(hitComponent);
		}
		
		/// <summary>
		/// Only takes the hit out of the list; the component itself is not removed here.
		/// </summary>
		public void RemoveHit(HitComponent hitComponent)
		{
			HitComponents.Remove(hitComponent);
		}

		/// <summary>
		/// Same count check as UpdateBonuses, for hits that leave the list while updating.
		/// </summary>
		private void UpdateHits()
		{
			if (HitComponents != null)
			{
				int i = 0;
				while(i != HitComponents.Count)
				{
					int count = HitComponents.Count;
					HitComponents[i].Update(GameTime);
					if (count == HitComponents.Count)
					{
						i++;
					}
				}
			}
		}
		
		private void DrawHits()
		{
			if (HitComponents != null)
			{
				foreach(HitComponent hitComponent in HitComponents)
				{
					hitComponent.Draw(GameTime);
				}
			}
		}
		
		/// <summary>
		/// Appends this phase's enemies to EnemyComponents, fixed positions first, then random
		/// ones, and builds CurrentPhase.Bosses from those flagged as bosses.
		/// </summary>
		private void CreateEnemies()
		{
			// Calculate total number of characters and total number with random positions
			int total = 0;
			int totalrandom = 0;
			for(int index=0;index<CurrentPhase.Enemies.Length;index++)
			{
				total += CurrentPhase.Enemies[index].Count;
				if (CurrentPhase.Enemies[index].Positions == null)
					totalrandom += CurrentPhase.Enemies[index].Count;
				else
					totalrandom += CurrentPhase.Enemies[index].Count - CurrentPhase.Enemies[index].Positions.Length;
			}
			
			if (EnemyComponents == null) 
			{
				EnemyComponents = new List<EntityComponent>();
			}

			// Only if there are characters
			if (total > 0)
			{
				// Bosses is rebuilt only when this phase spawns enemies; a phase without enemies
				// keeps whatever Bosses list it has.
				CurrentPhase.Bosses = null;
				int characterIndex = 0;
				for(int phase=0;phase<CurrentPhase.Enemies.Length;phase++)
				{
					GamePhase.Enemy enemy = CurrentPhase.Enemies[phase];
					Vector3[] positions = CurrentPhase.Enemies[phase].Positions;
					if (positions != null)
					{
						for(int i=0;i<positions.Length;i++)
						{
							// What enemy is going to this positions.
							int entityIdx = 0;
							// Weighted choice of the entity kind: probabilities are summed in
							// order until the running sum exceeds the roll; e.g. 0.5, 0.3, 0.2
							// with a roll of 0.65 picks index 1. A roll at or above the total of
							// all probabilities falls back to index 0.
							float probRandom = (float)random.NextDouble();
							float prob = 0;
							for(int j=0;j<enemy.EntityNames.Length;j++)
							{
								prob += enemy.EntityProbabilities[j];
								if (probRandom < prob) // Quit if found one
								{
									entityIdx = j;
									break;
								}
							}
							// Create character at set position and direction
							Entity entity = entityStore.Entities[enemy.EntityNames[entityIdx]];
							// Fixed positions keep the Z given in the phase data; TrajectoryBase
							// anchors the trajectory at the spawn point.
							Vector3 pos = positions[i] + phaseStart;
							EntityComponent entityComponent = CreateEntity(entity, pos);
							entityComponent.TrajectoryBase = pos;
							entityComponent.Trajectory = enemy.Trajectory;
							EnemyComponents.Add(entityComponent);
							CheckBoss(entityComponent, enemy.IsBoss, ref CurrentPhase);
							characterIndex++;
						}
					}
				}
				// Random enemies use the same slot scheme as islands, with Z set to the entity's
				// altitude.
				float stepsize = CurrentPhase.Length/totalrandom;
				int maxrandom = (int)(stepsize*0.8f);
				int randomIndex = 0;
				for(int phase=0;phase<CurrentPhase.Enemies.Length;phase++)
				{
					GamePhase.Enemy enemy = CurrentPhase.Enemies[phase];
					Vector3[] positions = CurrentPhase.Enemies[phase].Positions;
					int start = positions == null ? 0 : positions.Length;
					for(int i=start;i<enemy.Count;i++)
					{
						// What enemy is going to this positions.
						int entityIdx = 0;
						float probRandom = (float)random.NextDouble();
						float prob = 0;
						for(int j=0;j<enemy.EntityNames.Length;j++)
						{
							prob += enemy.EntityProbabilities[j];
							if (probRandom < prob) // Quit if found one
							{
								entityIdx = j;
								break;
							}
						}
						// Create character at random position and set direction
						Entity entity = entityStore.Entities[enemy.EntityNames[entityIdx]];
						Vector3 pos = new Vector3(randomIndex*stepsize+random.Next(maxrandom)-stepsize*0.5f, 
						            random.Next(Viewport.Height), entity.Altitude) + phaseStart;
						EntityComponent entityComponent = CreateEntity(entity, pos);
						entityComponent.TrajectoryBase = pos;
						entityComponent.Trajectory = enemy.Trajectory;
						EnemyComponents.Add(entityComponent);
						CheckBoss(entityComponent, enemy.IsBoss, ref CurrentPhase);
						characterIndex++;
						randomIndex++;
					}
				}
				// Shuffle character numbers, Z-order, etc
				for (int t=EnemyComponents.Count-totalrandom; t<EnemyComponents.Count-1; t++)
				{
					// As with bonuses, X and Y are exchanged while each enemy keeps its own Z,
					// which for random enemies is its entity's altitude.
					for (int s=t+1; s<EnemyComponents.Count; s++)
					{
						if (random.Next(2)==0)
						{
							Vector3 posSwapT = EnemyComponents[t].Position;
							Vector3 posSwapS = EnemyComponents[s].Position;
							QMath.Swap<float>(ref posSwapT.Z, ref posSwapS.Z);
							EnemyComponents[t].Position = posSwapS;
							EnemyComponents[s].Position = posSwapT;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Enemies face left: the sprite is flipped, the entity keeps its own Team, and the initial
		/// velocity is the first behaviour's MaxSpeed toward negative X.
		/// </summary>
		public EntityComponent CreateEntity(Entity entity, Vector3 pos)
		{
			EntityComponent entityComponent = new EntityComponent(ScreenManager.Game, this, 
			                                                      spriteStore, SpriteEffects.FlipHorizontally, weaponStore, 
			                                                      entity, entity.Team);
			entityComponent.Position = pos;			
			entityComponent.LayerDepth = GameConstants.DepthEntity;
			entityComponent.Velocity = new Vector3(-entity.Behaviours[0].MaxSpeed, 0, 0);
			return entityComponent;
		}

		public EntityComponent CreateEntity(string entityName, Vector3 pos)
		{
			Entity entity = entityStore.Entities[entityName];
			return CreateEntity(entity, pos);
		}
		
		/// <summary>
		/// Uses OnlyRemove and, like the other list removals, relies on it taking the enemy out of
		/// EnemyComponents.
		/// </summary>
		private void RemoveEnemies()
		{
			if (EnemyComponents != null)
			{
				while(EnemyComponents.Count != 0)
				{
					EnemyComponents[0].OnlyRemove();
				}
			}
		}
		
		private void RemoveEnemies(Vector3 cameraPos)
		{
			if (EnemyComponents != null)
			{
				int i = 0;
				while(i != EnemyComponents.Count)
				{
					if (EnemyComponents[i].Position.X - cameraPos.X < Configuration.AINeighbourhoodMin.X)
					{
						EnemyComponents[i].OnlyRemove();
						continue;
					}
					i++;
				}
			}
		}
		
		private void UpdateEnemies()
		{
			if (EnemyComponents != null)
			{
				int i = 0;
				while(i != EnemyComponents.Count)
				{
					int count = EnemyComponents.Count;
					EnemyComponents[i].Update(GameTime);
					if (count == EnemyComponents.Count)
					{
						i++;
					}
				}
			}
		}
		
		private void DrawEnemies()
		{
			if (EnemyComponents != null)
			{
				foreach(EntityComponent entityComponent in EnemyComponents)
				{
					entityComponent.Draw(GameTime);
				}
			}
		}
		
		/// <summary>
		/// Boss enemies are recorded in spawn order in the phase's Bosses list, which is created on
		/// first use; ManageGamePhase compares CurrentBoss with its count.
		/// </summary>
		private void CheckBoss(EntityComponent entityComponent, bool isBoss, ref GamePhase phase)
		{
			if (isBoss)
			{
				if (phase.Bosses == null) phase.Bosses = new List<object>();
				entityComponent.IsBoss = isBoss;
				phase.Bosses.Add(entityComponent);
				// In sequence mode, only the first boss stays in play. The others are recorded
				// in Bosses but are taken out of collisions and the update list.
				if (phase.BossMode == GamePhase.BossModes.Sequence && phase.Bosses.Count > 1)
				{
					Collisions.Unregister(entityComponent);
					EnemyComponents.Remove(entityComponent);
				}
			}
		}

		/// <summary>
		/// Load graphics content for the game.
		/// </summary>
		private void LoadTextures()
		{
		}
		
		/// <summary>
		/// Updates the state of the game.
		/// </summary>
		public override void Update(GameTime gameTime, bool otherScreenHasFocus,
		                               bool coveredByOtherScreen)
		{
			// The intro of the phase entered by LoadAssets is shown once, on the first update and
			// only while lifes remain; a phase with no intro video, background or text shows
			// nothing.
			if (isFirstPhaseVideo && Lifes > 0)
			{
				if (CurrentPhase.IntroVideoName != null || CurrentPhase.IntroBackgroundTextureName != null || CurrentPhase.IntroTextName != null)
				{
					// Goto phase screen
					BeginPhaseScreen(GamePhasesPassed, true, true, 
					                 CurrentPhase.IntroVideoName, CurrentPhase.IntroBackgroundTextureName, CurrentPhase.IntroTextName, 
					                 CurrentPhase.IsIntroWaitsForUser);
				}
				
				// Done!
				isFirstPhaseVideo = false;
			}
			
			Profiler.Begin("GameplayUpdate");
			
			// The base class gets the screen's own GameTime rather than the framework's gameTime.
			base.Update(GameTime, otherScreenHasFocus, coveredByOtherScreen);

			if (!otherScreenHasFocus)
			{
				// While another screen has focus nothing below moves. The clock starts from the
				// framework's total time on the first such update and then adds each frame's
				// elapsed time; the camera scrolls ScrollSpeed units per second, e.g. 60 units/s
				// over a 16 ms frame moves it 0.96.
				frameTime = gameTime.ElapsedGameTime;
				if (time == TimeSpan.Zero)
				{
					time = gameTime.TotalGameTime;
				}
				else
				{
					time += frameTime;
				}
				
				// Update single components directly
				CameraPos.X += (float)(CurrentPhase.ScrollSpeed*frameTime.TotalSeconds);
				
				ScreenManager.ScreenSizeUnscaled = new Vector2(ScreenManager.GraphicsDevice.Viewport.Width/Game.PositionScale,
				                                               ScreenManager.GraphicsDevice.Viewport.Height/Game.PositionScale);
				
				// The screen box spans the unscaled screen from the camera and 1000 units either
				// side in Z.
				ScreenManager.ScreenBoundingBox = new BoundingBox(
					new Vector3(CameraPos.X, CameraPos.Y, CameraPos.Z-1000), 
					new Vector3(CameraPos.X+ScreenManager.ScreenSizeUnscaled.X, CameraPos.Y+ScreenManager.ScreenSizeUnscaled.Y, CameraPos.Z+1000));
				
				UpdateNature();
				UpdateIslands();
				UpdateAnimals();
				UpdateBonuses();
				UpdateHits();
				if (PlayerComponent != null)
					PlayerComponent.Update(GameTime);
				UpdateEnemies();
				if (BonusNotify != null)
				{
					BonusNotify.Update(GameTime);
				}
				
				// Collisions are solved once, after every object has moved this frame.
				Collisions.Solve();
				
				GameUIComponent.SetProgress("PBHealth", PlayerComponent.Health/PlayerComponent.Entity.Health);
				GameUIComponent.SetControlText("TScore", Score.ToString());
				GameUIComponent.SetControlText("TMoney", Money.ToString());
				GameUIComponent.SetControlText("TLifes", Lifes.ToString());
				// Progress is the distance scrolled since the level's Start, never below 0,
				// negated and divided by the level Length; e.g. 1100 units past Start with Length
				// 2200 gives -0.5.
				GameUIComponent.SetProgress("PBLevelProgress", -Math.Max(CameraPos.X-levelDescriptions[currentLevel].Start, 0)/levelDescriptions[currentLevel].Length);
				
				UpdatePlayerWeaponsUI();
				GameUIComponent.Update(GameTime);
				
			}
			
			// The game can set also this flag, to break the special phases (outro)
			if (moveToHighScore != TimeSpan.Zero && moveToHighScore < GameTime.TotalGameTime)
			{
				// This check runs even while IsUpdating is false: every screen, this one included,
				// is told to exit before the high score screen and menu music start.
				AudioManager.StopSounds(true);
				IsUpdating = false;
				
				// High score screen...
				screensToRemove = ScreenManager.GetScreens();
				foreach(GameScreen screen in screensToRemove)
				{
					screen.ExitScreen();
				}
				ScreenManager.AddScreen(new HighScoreScreen(), null);
				AudioManager.PlayMusic("menumusic");

				Profiler.End();
				return;
			}
			
			if (!IsUpdating)
			{
				Profiler.End();
				return;
			}
			
			// Losing the last life ends the game; MarkGameOver itself ignores repeated calls.
			if (!IsGameOver && Lifes <= 0)
			{
				MarkGameOver();
			}
			
			ManageGamePhase();
			
			Profiler.End();
		}
		
		private void ManageGamePhase()
		{
			// When all bosses of the current phase are counted down, or a stopped phase follows a
			// phase whose bosses are all counted down, a deadline of that phase's TimeAfterBosses
			// seconds is set once; in any other state it is cleared.
			if (CurrentPhase.Bosses != null &&
				CurrentBoss == CurrentPhase.Bosses.Count)
			{
				if (timeAfterBosses == TimeSpan.Zero)
					timeAfterBosses = GameTime.TotalGameTime + TimeSpan.FromSeconds(CurrentPhase.TimeAfterBosses);
			}
			else if (CurrentPhase.ScrollSpeed == 0 &&
				GamePhasesPassed > 0 &&
		    	Phases[GamePhasesPassed-1].Bosses != null &&
		    	CurrentBoss == Phases[GamePhasesPassed-1].Bosses.Count)
			{
				if (timeAfterBosses == TimeSpan.Zero)
					timeAfterBosses = GameTime.TotalGameTime + TimeSpan.FromSeconds(Phases[GamePhasesPassed-1].TimeAfterBosses);
			}
			else
			{
				timeAfterBosses = TimeSpan.Zero;
			}
			
			// The phase ends when that deadline has passed or the camera's right edge reaches the
			// phase end; e.g. with phaseStart.X 2000, Length 3000 and an 800-wide viewport, at
			// CameraPos.X 4200.
			if (timeAfterBosses != TimeSpan.Zero && timeAfterBosses <= GameTime.TotalGameTime ||
			    CameraPos.X+Viewport.Width >= phaseStart.X+CurrentPhase.Length)
			{
				if (IsUpdating) 
				{
					// Next phase... (also check game-over event included)
					NextGamePhase(isAlreadyPausedForLevel, true, 0);
					isAlreadyPausedForLevel = false;
				}
			}
		}

		/// <summary>
		/// Takes effect once. The current phase is replaced by a blank GamePhase with Length -1,
		/// which later Update and ManageGamePhase calls then read.
		/// </summary>
		private void MarkGameOver()
		{
			if (!IsGameOver)
			{
				IsGameOver = true;
				AudioManager.StopSounds(true);
				
				CurrentPhase = new GamePhase();
				CurrentPhase.Length = -1;
				
				// Without an outro to show, display the game over text
				if (Lifes <= 0 || 
					(Configuration.OutroVideoName == null && 
				    Configuration.OutroBackgroundTextureName == null && 
				    Configuration.OutroTextName == null))
				{
					AudioManager.PlaySound("Game Over");
					isAlreadyOutroScreen = true;
					
					TextDisplayComponent textDisplayComponent = new TextDisplayComponent(ScreenManager.Game, scoreFont);
					textDisplayComponent.Position = gameOverTextPosition;
					textDisplayComponent.Text = Texts.T("GameOver");
					textDisplayComponent.TextColor = Configuration.GameOverColor;
					textDisplayComponent.DrawOrder = GameConstants.HUDDrawOrder;
					ScreenManager.Game.Components.Add(textDisplayComponent);
				}
			}
		}

		/// <summary>
		/// Clears the saved game state and decides how the high score screen is reached. A
		/// qualifying score with no outro (no lifes left or none configured) is stored under the
		/// player's name at once; a non-qualifying score schedules the move, delayed by
		/// GameOverTime when no outro was shown. A qualifying score after an outro schedules
		/// nothing here.
		/// </summary>
		private void EndGame()
		{
			isAlreadyEndGame = true;
			ScreenManager.Game.CleanGameState();

			// If player has made it in the highscores,
			if (HighScoreScreen.IsInHighscores((int)Score)) 
			{
				// No outro screen presented => show the HighScoreLabel directly!
				if (Lifes <= 0 || 
				    (Configuration.OutroVideoName == null &&
				    Configuration.OutroBackgroundTextureName == null &&
				    Configuration.OutroTextName == null))
				{
					AudioManager.PlaySound("HighScore");
					AddPlayerToHighScore(ScreenManager.Game.PlayerName);	
				}
			}
			else
			{
				// No outro screen presented => show the HighScore directly (just wait a little bit)!
				moveToHighScore = GameTime.TotalGameTime;
				if (Lifes <= 0 || 
				    (Configuration.OutroVideoName == null &&
				    Configuration.OutroBackgroundTextureName == null &&
				    Configuration.OutroTextName == null))
				{
					moveToHighScore += TimeSpan.FromSeconds(Configuration.GameOverTime);
				}
			}
		}
		
		/// <summary>
		/// Lets the game respond to player input. Unlike the Update method,
		/// this will only be called when the gameplay screen is active.
		/// </summary>
		public override void HandleInput(InputState input)
		{
			PlayerAcceleration = Vector3.Zero;
			
			base.HandleInput(input);
			
			MouseState mouseState = Mouse.GetState();
			
			PlayerIndex playerIndex;
			
			// After game over only the end sequence runs and normal controls are skipped. The
			// first pass pushes the outro screen when lifes remain and an outro is configured,
			// otherwise ends the game; once the outro screen or game-over text is up, the next
			// pass calls EndGame, and the later branches stop once isAlreadyEndGame is set.
			if (IsGameOver)
			{
				// Left the game over screen, without entering words...
				if (!isAlreadyOutroScreen)
				{
					if (Lifes > 0 && 
					    (Configuration.OutroVideoName != null || 
					    Configuration.OutroBackgroundTextureName != null || 
					    Configuration.OutroTextName != null))
					{
						ScreenManager.AddScreen(new PhaseScreen(this, -1, false, false, 
						                 Configuration.OutroVideoName, Configuration.OutroBackgroundTextureName, Configuration.OutroTextName, 
						                 Configuration.IsOutroWaitsForUser, true), null);
						isAlreadyOutroScreen = true;
					}
					else
					{
						EndGame();
					}
				}
				else if (!isAlreadyEndGame)
				{
					if (isAlreadyOutroScreen)
					{
						EndGame();
						return;
					}
					else
					{
						if (Game.IsActive && mouseState.LeftButton == ButtonState.Pressed)
						{
							isGameOverMousePressed = true;
						}
						else if (Game.IsActive && mouseState.LeftButton == ButtonState.Released && isGameOverMousePressed)
						{
							EndGame();
							isGameOverMousePressed = false;
						}
					}
					if (input.IsPauseGame(null) ||
					    input.IsMenuSelect(null, out playerIndex))
					{
						EndGame();
					}
					if (Game.IsActive)
					{
						for(int index=0;index<input.TouchState.Count;index++)
						{
							TouchLocation touch = input.TouchState[index];
							if (touch.State == TouchLocationState.Released)
							{
								EndGame();
							}
						}
					}
				}
				return;
			}
			
			// The pause key, or losing window focus when FocusLostMode is Pause, opens the pause
			// screen; the rest of this pass still runs.
			if (input.IsPauseGame(null) ||
			    (!Game.IsActive && Configuration.FocusLostMode == GameConfiguration.FocusLostModes.Pause))
			{
				PauseGame(true);
			}

			TouchJoystickAcceleration = Vector2.Zero;
			GameUIComponent.HandleInput(GameTime, input);
			// The icon list selects the weapon for trigger 0 by indexing Entity.Weapons with the
			// selected icon.
			if (UIIconListWeapons != null)
			{
				PlayerComponent.SelectWeapon(0, PlayerComponent.Entity.Weapons[UIIconListWeapons.SelectedIcon], false, false);
			}
			
			// Keyboard speed is the player's MaxSpeed times the sensitivity. With no key held on
			// an axis, the acceleration opposes the current velocity, capped at full speed; e.g.
			// full speed 200 and vertical velocity 50 give -50.
			float fullSpeed = PlayerComponent.MaxSpeed * Configuration.KeyboardSensitivity;
			if(input.IsKeyDown(Game.ControlKeyUp, null, out playerIndex))
			{
				KeyboardAcceleration.Y = -fullSpeed;
			}
			else if(input.IsKeyDown(Game.ControlKeyDown, null, out playerIndex))
			{
				KeyboardAcceleration.Y = fullSpeed;
			}
			else // self-stop
			{
				float shootStop = Math.Min(QMath.Abs(PlayerComponent.Velocity.Y), fullSpeed);
				KeyboardAcceleration.Y = (PlayerComponent.Velocity.Y >= 0 ? -1 : 1) * shootStop;
			}
			if(input.IsKeyDown(Game.ControlKeyLeft, null, out playerIndex))
			{
				KeyboardAcceleration.X = -fullSpeed;
			}
			else if(input.IsKeyDown(Game.ControlKeyRight, null, out playerIndex))
			{
				KeyboardAcceleration.X = fullSpeed;
			}
			else // self-stop
			{
				// Horizontal braking works toward the scroll speed rather than zero; e.g. velocity
				// X 150, ScrollSpeed 100 and full speed 200 give -50.
				float shootStop = Math.Min(QMath.Abs(PlayerComponent.Velocity.X - CurrentPhase.ScrollSpeed), fullSpeed);
				KeyboardAcceleration.X = (PlayerComponent.Velocity.X >= CurrentPhase.ScrollSpeed ? -1 : 1) * shootStop;
			}

			// Check mouse button shot for weapons switches...
			if (Game.IsActive && mouseState.LeftButton == ButtonState.Pressed)
			{
				// Mouse coordinates become world positions by dividing by PositionScale and adding
				// CameraPos. The left button fires the tap triggers at that point, the right
				// button the drag triggers; each trigger for which Shoot returns true moves the
				// aim cursor there and sets its KillSelfTime to zero.
				Vector3 relMousePos = new Vector3(mouseState.X, mouseState.Y, 0)/ScreenManager.Game.PositionScale + CameraPos;
				for(byte switchIdx=GameConfiguration.TapTriggerMin;switchIdx<=GameConfiguration.TapTriggerMax;switchIdx++)
				{
					if (PlayerComponent.Shoot(switchIdx, relMousePos))
					{
						UIAimCursor.Position = relMousePos;
						UIAimCursor.KillSelfTime = TimeSpan.Zero;
					}
				}
			}
			if (Game.IsActive && mouseState.RightButton == ButtonState.Pressed)
			{
				Vector3 relMousePos = new Vector3(mouseState.X, mouseState.Y, 0)/ScreenManager.Game.PositionScale + CameraPos;
				for(byte switchIdx=GameConfiguration.DragTriggerMin;switchIdx<=GameConfiguration.DragTriggerMax;switchIdx++)
				{
					if (PlayerComponent.Shoot(switchIdx, relMousePos))
					{
						UIAimCursor.Position = relMousePos;
						UIAimCursor.KillSelfTime = TimeSpan.Zero;
					}
				}
			}
			// Check key shots for weapons switches...
			if(input.IsKeyDown(Game.ControlKeyFire[0], null, out playerIndex))
			{
				for(byte switchIdx=GameConfiguration.Fire1TriggerMin;switchIdx<=GameConfiguration.Fire1TriggerMax;switchIdx++)
				{
					PlayerComponent.Shoot(switchIdx, null);
				}
			}
			if(input.IsKeyDown(Game.ControlKeyFire[1], null, out playerIndex))
			{
				for(byte switchIdx=GameConfiguration.Fire2TriggerMin;switchIdx<=GameConfiguration.Fire2TriggerMax;switchIdx++)
				{
					PlayerComponent.Shoot(switchIdx, null);
				}
			}
			// Weapon switching reacts only to new key presses, once per press.
			for(byte switchIdx=0;switchIdx<GameConfiguration.MaxTriggers;switchIdx++)
			{
				if(input.IsNewKeyPress(Game.ControlKeyWeaponSwitch[switchIdx], null, out playerIndex))
				{
					PlayerComponent.NextWeapon(switchIdx);
				}
			}
			
			PlayerAcceleration += KeyboardAcceleration;
			
			// Check autofire triggers
			if (Configuration.PlayerAutoFireTriggers != null)
			{
				// Auto-fire triggers shoot on every input pass.
				for(int index=0;index<Configuration.PlayerAutoFireTriggers.Length;index++)
				{
					PlayerComponent.Shoot(Configuration.PlayerAutoFireTriggers[index], null);
				}
			}
			if (Configuration.PlayerMoveAutoFireTriggers != null)
			{
				for(int index=0;index<Configuration.PlayerMoveAutoFireTriggers.Length;index++)
				{
					// Move auto-fire needs a squared acceleration length above 0.01, which
					// keyboard braking also produces while the velocity has not settled.
					if (PlayerAcceleration.LengthSquared() > 0.01f)
						PlayerComponent.Shoot(Configuration.PlayerMoveAutoFireTriggers[index], null);
				}
			}

			// The player moves in its own HandleInput and is then clamped into the camera view
			// widened by ScreenBounds.
			PlayerComponent.Acceleration = PlayerAcceleration;
			PlayerComponent.HandleInput(PlayerComponent.Velocity, GameTime);
			// E.g. camera Y 0, zero ScreenBounds, VisualCenter.Y 16, Height 32 and a viewport
			// height of 480 keep Y within [16, 464]; X is clamped the same way with the viewport
			// width.
			if (PlayerComponent.PositionY < CameraPos.Y+PlayerComponent.Sprite.VisualCenter.Y+GameUIStore.ScreenBounds.Min.Y)
			{
				PlayerComponent.PositionY = CameraPos.Y+PlayerComponent.Sprite.VisualCenter.Y+GameUIStore.ScreenBounds.Min.Y;
			}
			else if (PlayerComponent.PositionY > CameraPos.Y-PlayerComponent.Height+PlayerComponent.Sprite.VisualCenter.Y+GameUIStore.ScreenBounds.Max.Y+Viewport.Height)
			{
				PlayerComponent.PositionY = CameraPos.Y-PlayerComponent.Height+PlayerComponent.Sprite.VisualCenter.Y+GameUIStore.ScreenBounds.Max.Y+Viewport.Height;
			}
			if (PlayerComponent.PositionX < CameraPos.X+PlayerComponent.Sprite.VisualCenter.X+GameUIStore.ScreenBounds.Min.X)
			{
				PlayerComponent.PositionX = CameraPos.X+PlayerComponent.Sprite.VisualCenter.X+GameUIStore.ScreenBounds.Min.X;
			}
			else if (PlayerComponent.PositionX > CameraPos.X-PlayerComponent.Width+PlayerComponent.Sprite.VisualCenter.X+GameUIStore.ScreenBounds.Max.X+Viewport.Width)
			{
				PlayerComponent.PositionX = CameraPos.X-PlayerComponent.Width+PlayerComponent.Sprite.VisualCenter.X+GameUIStore.ScreenBounds.Max.X+Viewport.Width;
			}

			if (Game.IsActive)
			{
				for(int index=0;index<input.TouchState.Count;index++)
				{
					TouchLocation touch = input.TouchState[index];
					// One touch at a time is tracked for tap fire. On release, a touch held for at
					// least one second fires the drag triggers at its world position, a shorter
					// one the tap triggers.
					if (touch.State == TouchLocationState.Pressed && TapFireTouchId == 0 && !UITouchIds.Contains(touch.Id))
					{
						TapFireTouchId = touch.Id;
						TapFireStartTime = GameTime.TotalGameTime;
					}
					else if (touch.State == TouchLocationState.Released && TapFireTouchId == touch.Id)
					{
						TapFireTouchId = 0;
						Vector3 relTouchPos = new Vector3(touch.Position, 0)/ScreenManager.Game.PositionScale + CameraPos;
						if ((GameTime.TotalGameTime-TapFireStartTime).TotalSeconds >= 1)
						{
							for(byte switchIdx=GameConfiguration.DragTriggerMin;switchIdx<=GameConfiguration.DragTriggerMax;switchIdx++)
							{
								if (PlayerComponent.Shoot(switchIdx, relTouchPos))
								{
									UIAimCursor.Position = relTouchPos;
									UIAimCursor.KillSelfTime = TimeSpan.Zero;
								}
							}
						}
						else
						{
							for(byte switchIdx=GameConfiguration.TapTriggerMin;switchIdx<=GameConfiguration.TapTriggerMax;switchIdx++)
							{
								if (PlayerComponent.Shoot(switchIdx, relTouchPos))
								{
									UIAimCursor.Position = relTouchPos;
									UIAimCursor.KillSelfTime = TimeSpan.Zero;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws the gameplay screen.
		/// </summary>
		public override void Draw(GameTime gt)
		{
			// Draw order is nature, islands, animals, bonuses, hits, player, enemies, bonus
			// notice, aim cursor, HUD, all with the screen's own GameTime.
			base.Draw(GameTime);

			// Draw scrolling nature...
			DrawNature();

			// Draw imovant islands...
			DrawIslands();

			// Draw scrolling animals...
			DrawAnimals();
			
			// Draw floating bonuses...
			DrawBonuses();
			
			DrawHits();
			
			// Draw player...
			if (PlayerComponent != null)
				PlayerComponent.Draw(GameTime);

			// Draw enemies...
			DrawEnemies();
			
			if (BonusNotify != null)
			{
				BonusNotify.Draw(GameTime);
			}
			
			if (UIAimCursor != null)
			{
				UIAimCursor.Draw(GameTime);
			}
			
			// Draw HUD
			if (GameUIComponent != null)
				GameUIComponent.Draw(GameTime);
			
			// Black border at beginning of game
			if (TransitionAlpha != 1f)
			{
				// While the screen transitions, a black overlay of opacity 1 - TransitionAlpha
				// covers the viewport.
				ScreenManager.SpriteBatch.Draw(
					ScreenManager.BlankTexture,
					Game.GraphicsDevice.Viewport.Bounds,
					null,
					Color.Black * (1-TransitionAlpha),
					0f,
					Vector2.Zero,
					SpriteEffects.None,
					GameConstants.DepthScreenFade);
			}
		}
		
		/// <summary>
		/// Names longer than 25 characters are cut to 25. A null name stores no score but still
		/// schedules the move to the high score screen, which waits GameOverTime when no lifes are
		/// left.
		/// </summary>
		internal void AddPlayerToHighScore (string playerName)
		{
			// Add record to high score
			if (playerName != null)
			{
				if (playerName.Length > 25)
					playerName = playerName.Substring(0, 25);
				HighScoreScreen.PutHighScore(playerName, (int)Score);
			}
			
			// move to highscore screen just now
			moveToHighScore = GameTime.TotalGameTime;
			if (Lifes <= 0)
			{
				moveToHighScore += TimeSpan.FromSeconds(Configuration.GameOverTime);
			}
		}
		
		/// <summary>
		/// Pauses the game
		/// </summary>
		public void PauseGame(bool isPauseScreen)
		{
			// Every component "remembers" his last state...
			KeyboardAcceleration = Vector3.Zero;
			// Every RestorableStateComponent among the game components stores its state and is
			// disabled and hidden until ResumeGame restores it. A background screen is always
			// pushed, the pause menu only when isPauseScreen is true.
			IsUpdating = false;
			
			AudioManager.PauseResumeSounds(false);
			
			// Make all components non-visible/updating
			for(int i=0; i < ScreenManager.Game.Components.Count; i++)
			{
				if (ScreenManager.Game.Components[i] is RestorableStateComponent)
				{
					RestorableStateComponent component = ScreenManager.Game.Components[i] as RestorableStateComponent;
					component.StoreState();
					component.Enabled = false;
					component.Visible = false;
				}
			}
			
			GC.Collect();
			GC.WaitForPendingFinalizers();
			
			ScreenManager.AddScreen(new BackgroundScreen(Texts.T("PauseBackground")), null);
			if (isPauseScreen)
			{
				ScreenManager.AddScreen(new PauseScreen(this), null);
			}

		}
		
		/// <summary>
		/// Removes no screen; it only restores updating, sounds and the stored component states.
		/// </summary>
		public void ResumeGame()
		{
			IsUpdating = true;
			
			AudioManager.PauseResumeSounds(true);

			// Restore visibility/update of components...
			for(int i=0; i < ScreenManager.Game.Components.Count; i++)
			{
				if (ScreenManager.Game.Components[i] is RestorableStateComponent)
				{
					RestorableStateComponent component = ScreenManager.Game.Components[i] as RestorableStateComponent;
					component.RestoreState();
				}
			}

			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
		
		/// <summary>
		/// Stops updating and all sound and music, then pushes a PhaseScreen for the given phase
		/// index; the phase itself is not entered here.
		/// </summary>
		public void BeginPhaseScreen(int nextGamePhasesPassed, bool isClearPrevious, bool isPhaseScreen, 
		                             string videoName, string backgroundTextureName, string textName, bool isWaitForUser)
		{
			IsUpdating = false;
			AudioManager.StopSounds(true);
			AudioManager.StopMusic();
			ScreenManager.AddScreen(new PhaseScreen(this, nextGamePhasesPassed, isClearPrevious, isPhaseScreen, 
		                             videoName, backgroundTextureName, textName, isWaitForUser, false), null);
		}

		// Remove all...
		void Remove()
		{
			RemoveNature();
			RemoveBonuses();
			RemoveHits();
			RemoveEnemies();
			// Islands are static colliders: left registered, they would hit the next game's ships.
			RemoveIslands();
			
			// Get rid of the old control...
			if (GameUIComponent != null)
			{
				GameUIComponent.Remove();
				GameUIComponent = null;
			}
			
			// Some cleanup
			Sprite.DisposeReleased();
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// RestorableStateComponents are removed from the game's components, stepping the index
		/// back after each removal so none is skipped; then all phase content and the HUD are
		/// removed.
		/// </summary>
		public override void UnloadContent()
		{
			base.UnloadContent();
			
			// Remove all "pause-screen" components, that are marked
			for(int i=0; i < ScreenManager.Game.Components.Count; i++)
			{
				if (ScreenManager.Game.Components[i] is RestorableStateComponent)
				{
					ScreenManager.Game.Components.RemoveAt(i);
					i--;
				}
			}
			
			// Remove player...
			Remove ();
		}
			
		/// <summary>
		/// Moves to phaseIdx, clamped to [0, Phases.Count-1]. Going back resets counters and
		/// phaseStart, removes content and replays NextGamePhase from the start with resumeTarget
		/// -1 for skipped phases, so only the target, entered with resumeTarget = phaseIdx, creates
		/// content. Going forward does the same from the current phase. A jump to the current phase
		/// only repositions the player.
		/// </summary>
		public void JumpToGamePhase(int phaseIdx, bool isPhaseScreen, bool isResetPlayerPos, Rectangle? positionBoundaries)
		{
			Rectangle posBoundaries; 
			if (positionBoundaries == null)
			{
				// The default respawn area is the one CreatePlayer uses.
				posBoundaries = new Rectangle((int)(GameUIStore.ScreenBounds.Min.X + Viewport.Width*0.2f), 
				                              (int)(GameUIStore.ScreenBounds.Min.Y + Viewport.Height*0.2f),
				                              (int)((GameUIStore.ScreenBounds.Max.X + Viewport.Width)*0.4f),
				                              (int)((GameUIStore.ScreenBounds.Max.Y + Viewport.Height)*0.8f));
			}
			else
			{
				posBoundaries = (Rectangle) positionBoundaries;
			}
			
			// quantize phaseIdx to -1 phase beginning
			if (phaseIdx < 0)
				phaseIdx = 0;
			else if (phaseIdx > Phases.Count-1)
				phaseIdx = Phases.Count-1;
			
			if (phaseIdx < GamePhasesPassed)
			{
				Vector3 lastPhaseStart = phaseStart;

				GamePhasesPassed = -1;
				currentLevel = 0;
				phaseStart = Game.CameraStart;
				
				RemoveNature();
				RemoveBonuses();
				RemoveHits();
				RemoveEnemies();
				
				// When no phase screen intervenes, the calls walk from -1 up to phaseIdx; e.g.
				// phaseIdx 3 makes three skip calls reaching phases 0, 1 and 2, then a final call
				// entering 3.
				for(int index=-1;index<phaseIdx-1;index++)
				{
					NextGamePhase(true, isPhaseScreen, -1);
				}
				NextGamePhase(true, isPhaseScreen, phaseIdx);

				// Adjust camera...
				CameraPos = phaseStart + Game.CameraStart;
				// For a scrolling phase other than the very first, the camera is pulled back one
				// screen width and clamped to the level's Start, except when the phase opens a
				// level after the first; e.g. phaseStart.X 3000, CameraStart 0 and width 800 give
				// camera X 2200 unless the level starts later.
				if (CurrentPhase.ScrollSpeed != 0 && GamePhasesPassed != 0)
				{
					if (currentLevel == 0 || levelDescriptions[currentLevel-1].EndPhase != GamePhasesPassed)
					{
						CameraPos.X -= Viewport.Width;
						if (CameraPos.X < levelDescriptions[currentLevel].Start)
						{
							CameraPos.X = levelDescriptions[currentLevel].Start;
						}
					}
				}
				
				// Move the player with the phase!
				if (PlayerComponent != null)
					PlayerComponent.Position += phaseStart - lastPhaseStart;
			}
			else if (phaseIdx > GamePhasesPassed)
			{
				// E.g. from phase 1 to phaseIdx 4 the loop makes skip calls reaching 2 and 3, then
				// the final call enters 4.
				Vector3 lastPhaseStart = phaseStart;
				// quantize phase idx to phase ending
				
				for(int index=GamePhasesPassed;index<phaseIdx-1;index++)
				{
					NextGamePhase(true, isPhaseScreen, -1);
				}
				NextGamePhase(true, isPhaseScreen, phaseIdx);
				
				// Adjust camera...
				CameraPos = phaseStart + Game.CameraStart;
				if (CurrentPhase.ScrollSpeed != 0 && GamePhasesPassed != 0)
				{
					if (currentLevel == 0 || levelDescriptions[currentLevel-1].EndPhase != GamePhasesPassed)
					{
						CameraPos.X -= Viewport.Width;
						if (CameraPos.X < levelDescriptions[currentLevel].Start)
						{
							CameraPos.X = levelDescriptions[currentLevel].Start;
						}
					}
				}
				
				// Move the player with the phase!
				if (PlayerComponent != null)
					PlayerComponent.Position += phaseStart - lastPhaseStart;
			}
			
			// The player has followed the phaseStart offset; it may now be reset to the spawn
			// point and is then repaired into posBoundaries.
			if (PlayerComponent != null)
			{
				if (isResetPlayerPos)
				{
					ResetPlayerPos();
				}
				PlayerComponent.RepairCreationPosition(posBoundaries);
			}
		}
		
		/// <summary>
		/// Leaves the current phase: phaseStart advances by its length, ambient sound and music the
		/// next phase does not share are stopped when content will be created, and then either a
		/// phase screen is shown and the method returns, or NextGamePhaseFinish enters the next
		/// phase. Past the last phase the game ends through MarkGameOver.
		/// </summary>
		public void NextGamePhase(bool isClearPrevious, bool isPhaseScreen, int resumeTarget)
		{
			if (GamePhasesPassed < Phases.Count-1)
			{
				// Move within one level
				if (CurrentPhase != null)
				{
					// New phase start...
					phaseStart.X += CurrentPhase.Length;
					
				    // Save old phases information (for comparison of other phase(s) already started)
					if (resumeTarget >= 0)
					{
						if (CurrentPhase.AmbientSound != null && CurrentPhase.AmbientSound != Phases[GamePhasesPassed+1].AmbientSound)
							AudioManager.StopSound(CurrentPhase.AmbientSound, true);
						if (CurrentPhase.Music != null && CurrentPhase.Music != Phases[GamePhasesPassed+1].Music)
							AudioManager.StopMusic();
					}
				}
				
				// Cycle to next phase...
				
				// Well, we still have lifes, but show the phase (phase-victory)
				if (Lifes > 0)
				{
					if (isPhaseScreen && !isFirstPhaseVideo)
					{
						// && binds tighter than ||: a level-end screen needs all of not already
						// paused, updating, not the last level and the next phase reaching the
						// level's EndPhase, while a next phase with any intro media gets a screen
						// on its own.
						if (!isAlreadyPausedForLevel && IsUpdating && (currentLevel < levelDescriptions.Length-1) && (GamePhasesPassed+1 >= levelDescriptions[currentLevel].EndPhase) ||
						    Phases[GamePhasesPassed+1].IntroVideoName != null || 
						    Phases[GamePhasesPassed+1].IntroBackgroundTextureName != null || 
						    Phases[GamePhasesPassed+1].IntroTextName != null)
						{
							isAlreadyPausedForLevel = true;
							isClearPrevious = true;
							
							// Goto phase screen
							BeginPhaseScreen(GamePhasesPassed+1, isClearPrevious, isPhaseScreen, 
								Phases[GamePhasesPassed+1].IntroVideoName, Phases[GamePhasesPassed+1].IntroBackgroundTextureName, Phases[GamePhasesPassed+1].IntroTextName, 
								Phases[GamePhasesPassed+1].IsIntroWaitsForUser);
							// Do not update nature & attributes
							return;
						}
					}
				}
				
				// within here, called in resume screen...
				NextGamePhaseFinish(GamePhasesPassed+1, isClearPrevious, isPhaseScreen, resumeTarget);
			}
			// GAME OVER...
			else
			{
				// Past the last phase, ambient sound and music stop before MarkGameOver when
				// content would have been created.
				if (resumeTarget >= 0)
				{
					if (CurrentPhase.AmbientSound != null)
						AudioManager.StopSound(CurrentPhase.AmbientSound, true);
					if (CurrentPhase.Music != null)
						AudioManager.StopMusic();
				}
				MarkGameOver();
			}
		}
		
		/// <summary>
		/// Enters phase nextGamePhasesPassed. Without lifes only the index, CurrentPhase, boss
		/// counter and progress sprite change. Otherwise a level end is handled first, then each
		/// group is removed when isClearPrevious and created when resumeTarget &gt;= 0, in the
		/// order nature, animals, bonuses, islands, enemies, hits, with Sprite.DisposeReleased and
		/// a full garbage collection after each removal.
		/// </summary>
		public void NextGamePhaseFinish(int nextGamePhasesPassed, bool isClearPrevious, bool isPhaseScreen, int resumeTarget)
		{
			GamePhasesPassed = nextGamePhasesPassed;
			
			CurrentPhase = Phases[GamePhasesPassed];
			
			// Entering a stopped phase that has bosses restarts the boss count.
			if (CurrentPhase.ScrollSpeed == 0 && CurrentPhase.Bosses != null)
			{
				CurrentBoss = 0;
			}
			
			if (UILevelProgress != null && CurrentPhase.LevelProgressSprite != null)
			{
				UILevelProgress.Sprite = spriteStore[CurrentPhase.LevelProgressSprite];
			}
			
			// Players new entity...
			bool newLevel = false;
			if (Lifes > 0)
			{
				// Check for level end 
				// Note: Next lines are not executed on very first start...
				if (GamePhasesPassed >= levelDescriptions[currentLevel].EndPhase)
				{
					// However, there could be a phasescreen.... so keep the music...;
					AudioManager.StopSounds(true);
					if (UIIconBonus != null)
					{
						UIIconBonus.Sprite = null;
					}
					
					// Reaching a level's EndPhase starts the next level: the camera jumps to its
					// Start, the player is reset and clearing is forced; e.g. with EndPhase 2,
					// entering phase 2 starts level 1.
					currentLevel++;
					isClearPrevious = true;
					CameraPos.X = levelDescriptions[currentLevel].Start;
					ResetPlayerPos();
					CurrentBoss = 0;
					newLevel = true;
				}
			
				// Release ALL SPRITES of the last phase 
				if (isClearPrevious)
				{
					RemoveNature();
					
					Sprite.DisposeReleased();
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}
				
				if (resumeTarget >= 0)
				{
					CreateNature();
				}
				if (isClearPrevious)
				{
					RemoveAnimals();
				}
				if (resumeTarget >= 0)
				{
					CreateAnimals();
				}
				
				// Remove object
				if (isClearPrevious)
				{
					Sprite.DisposeReleased();
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}
				
				if (isClearPrevious)
				{
					RemoveBonuses();
				}
				if (resumeTarget >= 0)
				{
					CreateBonuses();
				}
				// Remove object
				if (isClearPrevious)
				{
					Sprite.DisposeReleased();
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}
				
				if (isClearPrevious)
				{
					// Last level was the one playing now, so DO NOT DISPOSE THE SPRITES
					if (currentLevel > 0 && GamePhasesPassed < levelDescriptions[currentLevel-1].EndPhase)
					{
						// When clearing, islands are either all removed or culled relative to a
						// point one unscaled screen width left of phaseStart.
						RemoveIslands();
					}
					// DO NOT DISPOSE THE EXISTING SPRITES!
					else if (resumeTarget >= 0)
					{
						RemoveIslands(phaseStart - new Vector3(ScreenManager.ScreenSizeUnscaled.X, 0, 0));
					}
				}
				// CreateIslands runs for every phase entered with lifes, including skipped phases
				// with resumeTarget below 0.
				CreateIslands();
				// Remove object
				if (isClearPrevious)
				{
					Sprite.DisposeReleased();
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}
				
				if (isClearPrevious)
				{
					RemoveEnemies();
				}
				if (resumeTarget >= 0)
				{
					CreateEnemies();
				}
				// Remove object
				if (isClearPrevious)
				{
					Sprite.DisposeReleased();
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}

				// If destroy at phase screen and new level: release new (next level) sprites
				if (isClearPrevious && newLevel)
				{
					// Remove ref...
					if (CurrentPhase.PlayersEntity != null && PlayerComponent != null)
					{
						// On a new level the old entity is dropped from the player before the
						// release pass and reassigned below from the store.
						PlayerComponent.Entity = null;
					}
					
					// Remove object (if not used by any other use)
					Sprite.DisposeReleased();
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}

				// set entity after playercomponent Removed!, but before next level is set (which wont't load the entity!)
				if (CurrentPhase.PlayersEntity != null)
				{
					// A phase naming a PlayersEntity replaces the player's entity, and the name is
					// kept for CreatePlayer.
					playersEntityName = CurrentPhase.PlayersEntity;
					
					// Update values for controlling actor...
					if (PlayerComponent != null)
					{
						PlayerComponent.Entity = entityStore[playersEntityName];
					}	
				}

				if (isClearPrevious)
				{
					RemoveHits();
				}
				if (resumeTarget >= 0)
				{
					CreateHits();
				}
				// Remove object
				if (isClearPrevious)
				{
					Sprite.DisposeReleased();
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}


				// Do some manipulation in case of backtracking or level changes...
				if (resumeTarget >= 0)
				{
					// Ambient sound and music start when this phase is the jump target, starts a
					// new level, is the first phase, or differs from the previous phase's;
					// otherwise the running one continues.
					if (CurrentPhase.AmbientSound != null 
						&& (GamePhasesPassed == resumeTarget || newLevel || GamePhasesPassed == 0 || CurrentPhase.AmbientSound != Phases[GamePhasesPassed-1].AmbientSound)
					    )
					{
						AudioManager.PlaySound(CurrentPhase.AmbientSound, true);
					}
					if (CurrentPhase.Music != null 
					    && (GamePhasesPassed == resumeTarget || newLevel || GamePhasesPassed == 0 || CurrentPhase.Music != Phases[GamePhasesPassed-1].Music)
					   )
					{
						AudioManager.PlayMusic(CurrentPhase.Music);
					}
					
					// The entry bonus has no position or sprite and goes straight to the player.
					// A game started or loaded into a phase builds it before the player exists;
					// the phase's intro screen then enters the phase again and gives it. Taken, it
					// is no collider any more.
					if (CurrentPhase.EntryBonusName != null && PlayerComponent != null)
					{
						BonusComponent bonus = CreateBonus(CurrentPhase.EntryBonusName, null);
						bonus.Take(ScreenManager.Game, this, spriteStore, PlayerComponent);
						Collisions.UnregisterStatic(bonus);
					}
				}
				
				// The game state is saved after a phase change without clearing and at each new
				// level, but not after other clearing entries.
				if (!isClearPrevious || newLevel)
				{
					ScreenManager.Game.UpdateGameState();
					ScreenManager.Game.SaveGameState();
				}
			}
		}
	}
	
}
