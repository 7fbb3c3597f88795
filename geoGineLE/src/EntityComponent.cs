/*
 * Runs one player or enemy ship in a scrolling gameplay screen. It builds sprites, towers, gun
 * ports and timed escort groups from an Entity definition, steers enemies along trajectories or by
 * weighted random behaviour changes, fires weapons from gun ports, and applies damage from shots,
 * islands, other entities and explosions. Setting Entity rebuilds sprites and munition, then
 * forces CurrentBehaviour to 0; that setter rebuilds towers, gun ports, weapon masks and escort
 * groups. Each frame Update moves and animates the ship, and Draw renders it only inside the AI
 * neighbourhood. Damage leads to Destroy, which either respawns a player with lives left or tears
 * the ship down, awards score, advances boss sequences and drops bonuses.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;
using welmeLor;


namespace sydedor.geoGineLE
{
    public class EntityComponent : LaunchedComponent
    {
        /// <summary>
        /// One Random shared by every instance. It picks wakes, discharge and shot sprites, sounds,
        /// behaviour roulette draws, death drops and respawn positions.
        /// </summary>
        static Random random = new Random();

		/// <summary>
		/// Hull points. Shots, islands, other entities and explosions lower them, and a value of
		/// zero or less leads to Destroy. Reset to Entity.Health when the entity is assigned and
		/// when a continuing player loses a life.
		/// </summary>
		public float Health;
        /// <summary>
        /// The shield counts as active only while ShieldShotPauseTimeEnd is before now,
        /// ShieldTimeLimit is not yet passed and ShieldHealth is above zero. Every damage path
        /// repeats this three-part test.
        /// </summary>
        public float ShieldHealth;
        /// <summary>
        /// Fraction of incoming damage the shield absorbs. With 0.75 and a 40-energy shot the hull
        /// loses 10 and the shield loses 30.
        /// </summary>
        public float ShieldEfficiency;
        public TimeSpan ShieldTimeLimit;
		/// <summary>
		/// Seconds after each emitted shot during which the shield is off. EmitShot turns this into
		/// ShieldShotPauseTimeEnd, and zero or less leaves the shield unaffected by firing.
		/// </summary>
		public float ShieldShotPause;
        public TimeSpan ShieldShotPauseTimeEnd { get; private set; }
        public Sprite ShieldSprite;

		/// <summary>
		/// Set once by Destroy. After that, Remove does the real teardown instead of calling
		/// Destroy again, and AI, drawing of extras and further Destroy calls stop.
		/// </summary>
		bool isDestroyed;
		/// <summary>
		/// True when the first trajectory point heads against the scroll direction. Such an enemy
		/// is taken out of collisions and waits until it has passed behind the camera.
		/// </summary>
		bool isBackEnemy;
        public bool IsActiveBackEnemy;
        /// <summary>
        /// Recomputed each Update from the AI neighbourhood box. It gates AI, sprite updates,
        /// engine sound and all drawing.
        /// </summary>
        public bool IsInAINeighbourhood;
        /// <summary>
        /// -1 means no behaviour is chosen yet. The CurrentBehaviour setter only rebuilds on a
        /// change, so resetting this to -1 forces a rebuild.
        /// </summary>
        int currentBehaviour = -1;
		/// <summary>
		/// Multiplier applied by shots to velocity and MaxSpeed while speedTrimExpiration has not
		/// passed. With the expiration at zero, the trim is ignored.
		/// </summary>
		float speedTrim = 1f;
		TimeSpan speedTrimExpiration = TimeSpan.Zero;
        /// <summary>
        /// Index into moves[currentBehaviour]. It chooses the sprite variant that HandleInput picks
        /// from vertical speed.
        /// </summary>
        int currentMove = -1;

        /// <summary>
        /// Index of the trajectory point being approached. Back-enemy activation and the hold-still
        /// check only apply while it is 0.
        /// </summary>
        int currentTrajectoryPart;

		public int Team { get; private set; }
		/// <summary>
		/// Teams above zero are enemies. The Difficulty property and the friendly-fire checks in
		/// HandleCollision and Explosion depend on this.
		/// </summary>
		public bool IsEnemy { get { return Team > 0; } }
		public bool IsBoss { get; set; }

        GamePhase.Enemy.TrajectoryPoint[] trajectory;
        /// <summary>
        /// Trajectory point positions are offsets from this base. FollowTrajectory adds the two
        /// together to get each target.
        /// </summary>
        public Vector3 TrajectoryBase;
        public GamePhase.Enemy.TrajectoryPoint[] Trajectory
        {
			get
			{
				return trajectory;
			}
            set
            {
                // Compares the first point's direction with the scroll direction (-ScrollSpeed, 0,
                // 0). With ScrollSpeed 50 and a first point (200, 0, 0) the normalised vectors are
                // (1,0,0) and (-1,0,0), the dot is -1, and the entity becomes a back enemy. If the
                // first point or the scroll speed is zero, the normalised vector is not finite,
                // the comparison is false, and the entity stays normal.
                trajectory = value;

                if (trajectory != null && trajectory.Length > 0)
                {
					Vector3 diff = trajectory[0].Position;

					float dot = Vector3.Dot(Vector3.Normalize(diff), Vector3.Normalize(new Vector3(-(gameScreen as GameplayScreen).CurrentPhase.ScrollSpeed, 0, 0)));

					if (dot < 0)
					{
						isBackEnemy = true;
						// Removed from collision checks until Update re-registers it on
						// activation, so it cannot be hit or collide while it waits off screen.
						Collisions.Unregister(this);
					}
				}
            }
        }

		/// <summary>
		/// Game time in seconds before which SelectNextBehaviour does not change behaviour on its
		/// own. Health leaving the range overrides it.
		/// </summary>
		double currentBehaviourEndTime;
		public int CurrentBehaviour
		{
			get
			{
				return currentBehaviour;
			}
			set
			{
				// Only acts on a real change. An index outside Entity.Behaviours throws on the
				// next line before any state is touched.
				if (currentBehaviour != value)
				{
					GameplayScreen gp = gameScreen as GameplayScreen;
					Entity.Behaviour newBehaviour = Entity.Behaviours[value];

					if (currentBehaviour >= 0)
					{
						// Tear-down of the old behaviour. Its escort groups are released first,
						// because FinishUnities reads the behaviour still stored in
						// currentBehaviour.
						Entity.Behaviour currentEntityBehaviour = Entity.Behaviours[currentBehaviour];

						FinishUnities();

						if (isEngineSoundOn)
						{
							// The engine loop is stopped only when the new behaviour uses a
							// different sound, so a sound shared by both behaviours keeps playing
							// without restarting.
							if (currentEntityBehaviour.EngineSound != null && currentEntityBehaviour.EngineSound != newBehaviour.EngineSound)
							{
								AudioManager.StopSound(currentEntityBehaviour.EngineSound, false);
								isEngineSoundOn = false;
							}
						}
					}

					currentBehaviour = value;
					// Each new behaviour starts on move 0. Without a move array, which is the case
					// after teardown, the current move sprite is cleared.
					currentMove = 0;
					if (moves != null)
					{
						currentMoveComponent = moves[currentBehaviour][currentMove];
						Sprite = currentMoveComponent.Sprite;
					}
					else
					{
						currentMoveComponent = null;
					}

                    if (newBehaviour.Towers != null)
                    {
                        // One tower per definition entry, facing right, or turned by pi when any
                        // sprite effect is set. Gun ports reference towers by 1-based index.
                        towers = new Tower[newBehaviour.Towers.Length];

                        for (int i = 0; i < towers.Length; i++)
                        {
                            towers[i].Rotation = SpriteEffects == SpriteEffects.None ? Rotation : Rotation + (float)Math.PI;
                            // Depth 0.499 puts towers just in front of gun port flashes, which use
                            // 0.5.
                            towers[i].Sprite = new SpriteComponent(Game, gameScreen, spriteStore[newBehaviour.Towers[i].SpriteName], SpriteEffects) { LayerDepth = 0.499f };
                        }
                    }
                    else
                    {
                        towers = null;
                    }

					if (newBehaviour.GunPorts != null)
					{
						// Slots start empty. SelectWeapon fills only the ports whose weapon mask
						// carries the chosen weapon.
						gunPorts = new SpriteComponent[newBehaviour.GunPorts.Length];

						// GunPortWeapons holds one bitmask per port, where bit n stands for
						// Entity.Weapons[n]. The masks survive a behaviour change when the port
						// count matches; otherwise the common prefix is copied into a new array.
						if (GunPortWeapons == null || GunPortWeapons.Length != newBehaviour.GunPorts.Length)
						{
							int[] gunPortWeaponsCopy = GunPortWeapons;
							GunPortWeapons = new int[newBehaviour.GunPorts.Length];

							if (gunPortWeaponsCopy != null)
							{
								for (int i = 0; i < Math.Min(GunPortWeapons.Length, gunPortWeaponsCopy.Length); i++)
								{
									GunPortWeapons[i] = gunPortWeaponsCopy[i];
								}
							}
						}

						ActiveWeapons = 0;

						for (int i = 0; i < GunPortWeapons.Length; i++)
						{
							// A port mounted on a tower pauses that tower's animation, because the
							// tower's frame is then driven by its rotation instead of by time.
							if (newBehaviour.GunPorts[i].Tower != 0)
							{
								towers[newBehaviour.GunPorts[i].Tower - 1].Sprite.Pause();
							}

							// Keeps earned weapons, adds the start weapons and limits the result
							// to what the port allows. For example, previous 0b0001 with start
							// 0b0010 and allowed 0b0011 gives 0b0011; if allowed is 0b0010 the
							// result is 0b0010. ActiveWeapons collects the union over all ports.
							GunPortWeapons[i] = (GunPortWeapons[i] | newBehaviour.GunPorts[i].StartWeapons) & newBehaviour.GunPorts[i].Weapons;
							ActiveWeapons |= GunPortWeapons[i];
						}

						// Picks the first usable weapon for every trigger and creates the
						// discharge sprites for the ports that carry it.
						for (byte trigger = 0; trigger < GameConfiguration.MaxTriggers; trigger++)
						{
							SelectWeapon(trigger, null, false, true);
						}

						// Last shot time per port. A value of zero lets a port fire as soon as
						// game time passes its charge time.
						shotTimes = new TimeSpan[gunPorts.Length];
					}
					else
					{
						gunPorts = null;
						GunPortWeapons = null;
						shotTimes = null;
					}

					// Each escort group starts one EmitInterval from now. Its entity slots stay
					// null until UpdateUnities spawns them one by one.
					if (newBehaviour.Unities != null)
                    {
                        unities = new Unity[newBehaviour.Unities.Length];

                        for (int i = 0; i < unities.Length; i++)
                        {
                            unities[i].StartTime = gp.GameTime.TotalGameTime + TimeSpan.FromSeconds(newBehaviour.Unities[i].EmitInterval);
							unities[i].Entities = new EntityComponent[newBehaviour.Unities[i].EntityNames.Length];
                        }
                    }
                    else
                    {
                        unities = null;
                    }

					currentBehaviourEndTime = gp.GameTime.TotalGameTime.TotalSeconds + newBehaviour.MinDuration;

                    // Enemies begin moving left at full speed and players start at rest. MaxSpeed
                    // already reads the new behaviour here.
                    Velocity = new Vector3(IsEnemy ? -MaxSpeed : 0, 0, 0);
				}
			}
		}

		/// <summary>
		/// Stored without the speed trim. The getter applies the trim while it is active and the
		/// setter divides by it, so a value read back matches what was set. With trim 0.5, setting
		/// (100,0,0) stores (200,0,0), reads (100,0,0), and reads (200,0,0) once the trim expires.
		/// </summary>
		Vector3 _velocity;
        public override Vector3 Velocity
		{
			get
			{
				return speedTrimExpiration < (gameScreen as GameplayScreen).GameTime.TotalGameTime ? _velocity : _velocity * speedTrim;
			}
			set
			{
                _velocity = speedTrimExpiration < (gameScreen as GameplayScreen).GameTime.TotalGameTime ? value : value / speedTrim;
			}
		}

		float speedTrimMin;
        /// <summary>
        /// Difficulty factor times the behaviour's speed, times the trim while it is active. For
        /// example, 1.2 × 100 × 0.5 gives 60.
        /// </summary>
        public float MaxSpeed { get { return Difficulty.EntityMaxSpeed * Entity.Behaviours[CurrentBehaviour].MaxSpeed * (speedTrimExpiration >= (gameScreen as GameplayScreen).GameTime.TotalGameTime ? speedTrim : 1); } }

		public int CurrentMove
		{
			get
			{
				return currentMove;
			}
			set
			{
				// Requires a current behaviour at or above zero, because the move is looked up in
				// moves[currentBehaviour].
				if (currentMove != value)
				{
                    currentMove = value;
                    if (moves != null)
                    {
                        currentMoveComponent = moves[currentBehaviour][currentMove];
                        Sprite = currentMoveComponent.Sprite;
                    }
                    else
                    {
                        currentMoveComponent = null;
                    }
				}
			}
		}

		public WeaponStore WeaponStore;
        SpriteStore spriteStore;
        
		/// <summary>
		/// Enemies read EnemyDifficulty and the player side reads PlayerDifficulty. Every speed,
		/// charge, damage and score factor here goes through it.
		/// </summary>
		public GameConfiguration.Difficulty Difficulty
		{
			get
			{
				GameplayScreen gs = gameScreen as GameplayScreen;

				return IsEnemy ? gs.EnemyDifficulty : gs.PlayerDifficulty;
			}
		}

		/// <summary>
		/// Wake chosen at random for this entity, and a second wake drawn only while moving fast.
		/// Their offsets are mirrored by the sprite flips in Update.
		/// </summary>
		Entity.Wave Wave;
        Entity.Wave MoveWave;

        SpriteComponent waves;
        SpriteComponent moveWaves;
        /// <summary>
        /// One sprite per behaviour and move, built by the Entity setter. Destroy and OnlyRemove
        /// remove them and set the array to null, which other methods use as a sign that the ship
        /// was torn down.
        /// </summary>
        SpriteComponent[][] moves;
        SpriteComponent currentMoveComponent;

		Entity _entity;
        public Entity Entity
        {
            get
            {
                return _entity;
            }
            set
            {
                // Assigning the same entity again does nothing. A different one first removes
                // every sprite built for the old definition.
                if (_entity != value)
                {
                    if (moves != null)
                    {
                        for (int behaviour = 0; behaviour < moves.Length; behaviour++)
                        {
                            for (int move = 0; move < moves[behaviour].Length; move++)
                            {
                                if (moves[behaviour][move] != null)
                                {
                                    moves[behaviour][move].Remove();
                                    moves[behaviour][move] = null;
                                }
                            }
                        }

                        moves = null;
                    }

                    if (waves != null)
                    {
                        waves.Remove();
                        waves = null;
                    }
                    
                    if (moveWaves != null)
                    {
                        moveWaves.Remove();
                        moveWaves = null;
                    }

                    _entity = value;

                    if (_entity != null)
					{
                        // Health is restored in full and the AI flags are copied, so flags added
                        // at run time, such as ForceBehaviour, start clear.
                        Health = _entity.Health;
                        AIType = Entity.AIType;

                        moves = new SpriteComponent[_entity.Behaviours.Length][];
                        for (int behaviour = 0; behaviour < _entity.Behaviours.Length; behaviour++)
                        {
                            moves[behaviour] = new SpriteComponent[_entity.Behaviours[behaviour].Moves.Length];
                            for (int move = 0; move < _entity.Behaviours[behaviour].Moves.Length; move++)
                            {
                                // spriteStore must already be set, which is why the constructor
                                // assigns it before Entity.
                                Sprite sprite = spriteStore[_entity.Behaviours[behaviour].Moves[move].SpriteName];
                                moves[behaviour][move] = new SpriteComponent(Game, gameScreen, sprite, SpriteEffects) { LayerDepth = GameConstants.DepthEntity };
                            }
                        }

						if (_entity.Weapons != null)
						{
							// Munition lines up by index with Entity.Weapons. When ammunition
							// already exists, the new entity's counts are added to it. Old [5,2]
							// with NumMunition [10,0,3] becomes [15,2,3], and the added third slot
							// gets an unlimited time limit.
							WeaponMunition[] MunitionCopy = Munition;

							if (MunitionCopy != null)
							{
								if (_entity.NumMunition.Length != MunitionCopy.Length)
								{
									Munition = new WeaponMunition[_entity.NumMunition.Length];

									for (int i = 0; i < Math.Min(Munition.Length, MunitionCopy.Length); i++)
									{
										Munition[i] = MunitionCopy[i];
									}

									for (int i = MunitionCopy.Length; i < Munition.Length; i++)
									{
										Munition[i].TimeLimit = TimeSpan.MaxValue;
									}
								}

								for (int i = 0; i < Munition.Length; i++)
								{
									Munition[i].NumShots += _entity.NumMunition[i];
								}
							}
							else
							{
								// A fresh entity gets exactly its listed counts, with no time
								// limit on any weapon.
								Munition = new WeaponMunition[_entity.NumMunition.Length];

								for (int i = 0; i < Munition.Length; i++)
								{
									Munition[i].NumShots = _entity.NumMunition[i];
									Munition[i].TimeLimit = TimeSpan.MaxValue;
								}
							}
						}
						else
						{
							Munition = null;
						}

						StopEngineSound();

						// Resetting to -1 makes the setter rebuild towers, ports and weapons even
						// when the previous behaviour was also 0.
						currentBehaviour = -1;
                        CurrentBehaviour = 0;
                        CurrentMove = 0;

						// A wake exists only when the definition lists some. Otherwise Update and
						// Draw skip it.
						if (_entity.Waves.Length > 0)
                        {
                            Wave = _entity.Waves[random.Next(_entity.Waves.Length)];
                            waves = new SpriteComponent(Game, gameScreen, spriteStore[Wave.SpriteName], SpriteEffects) { LayerDepth = GameConstants.DepthWave };
                        }
                        else
                        {
                            waves = null;
                        }

						if (_entity.MoveWaves.Length > 0)
						{
							MoveWave = _entity.MoveWaves[random.Next(_entity.MoveWaves.Length)];
							moveWaves = new SpriteComponent(Game, gameScreen, spriteStore[MoveWave.SpriteName], SpriteEffects) { LayerDepth = GameConstants.DepthWave };
						}
						else
						{
							moveWaves = null;
						}
					}
                }
            }
        }

		/// <summary>
		/// Stops the current behaviour's engine loop if it is playing. It does nothing before a
		/// behaviour exists.
		/// </summary>
		private void StopEngineSound()
		{
			if (currentBehaviour >= 0)
			{
				if (isEngineSoundOn)
				{
					Entity.Behaviour behaviour = Entity.Behaviours[currentBehaviour];

					AudioManager.StopSound(behaviour.EngineSound, false);
					isEngineSoundOn = false;
				}
			}
		}

		/// <summary>
		/// One weapon per trigger, up to GameConfiguration.MaxTriggers. A null entry means nothing
		/// is selected on that trigger.
		/// </summary>
		public Weapon[] CurrentWeapon { get; protected set; }
		/// <summary>
		/// Array of structs: entries are changed in place through the index. Copies from foreach
		/// are only read.
		/// </summary>
		Tower[] towers;
		/// <summary>
		/// Flag set. ForceBehaviour blocks random behaviour changes while an escort flies to its
		/// end point, and Tentacle turns on obstacle-avoiding steering.
		/// </summary>
		public Entity.AITypes AIType;

		public WeaponMunition[] Munition;
		public int[] GunPortWeapons;
		/// <summary>
		/// Union of all port masks. Shoot only considers weapons whose bit is set here.
		/// </summary>
		public int ActiveWeapons;
        SpriteComponent[] gunPorts;
        TimeSpan[] shotTimes;

        /// <summary>
        /// Shots fired by this entity. They are updated and drawn from here, and RemoveShot takes
        /// them out.
        /// </summary>
        List<ShotComponent> shots;
        Unity[] unities;

        bool isEngineSoundOn;

        /// <summary>
        /// CurrentWeapon is created before Entity is assigned, because the behaviour setter called
        /// from there already runs SelectWeapon. The loop below repeats that choice once the whole
        /// object is set up.
        /// </summary>
        public EntityComponent(geoGineLEGame game, GameplayScreen gameScreen, SpriteStore spriteStore, SpriteEffects spriteEffects, WeaponStore weaponStore, Entity entity, int team)
            : base(game, gameScreen)
        {
            this.spriteStore = spriteStore;
            WeaponStore = weaponStore;
			Team = team;
            SpriteEffects = spriteEffects;
            CurrentWeapon = new Weapon[GameConfiguration.MaxTriggers];
            shots = new List<ShotComponent>();
            Entity = entity;

            for (byte trigger = 0; trigger < GameConfiguration.MaxTriggers; trigger++)
            {
                SelectWeapon(trigger, null, false, true);
            }
			Collisions.Register(this);
        }

        /// <summary>
        /// Grows the bounds by 20% on each side. For example, a box 40 wide gains 8 on each side.
        /// While that box touches an island, it moves to a random point inside boundaries offset by
        /// the camera. After 100 tries the last random position stays without a further check.
        /// </summary>
        public void RepairCreationPosition(Rectangle boundaries)
        {
            GameplayScreen gs = gameScreen as GameplayScreen;

            for (int i = 0; i < 100; i++)
            {
                BoundingBox newBoundingBox = new BoundingBox(Bounds.Min - (Bounds.Max - Bounds.Min) * 0.2f, Bounds.Max + (Bounds.Max - Bounds.Min) * 0.2f);

                if (!gs.IntersectIslands(newBoundingBox))
                {
                    break;
                }

                Position = new Vector3(gs.CameraPos.X + boundaries.Left + random.Next(boundaries.Width), gs.CameraPos.Y + boundaries.Top + random.Next(boundaries.Height), Position.Z);
            }
        }

        ~EntityComponent()
        {
			Collisions.Unregister(this);
        }

		/// <summary>
		/// On a live entity, Remove goes through Destroy so death effects and rewards happen. Once
		/// destroyed, the sprites are freed, and a lost player uses up a life and respawns while
		/// Lifes stays at zero or more. Nothing happens during game over.
		/// </summary>
		public override void Remove()
		{
			if (!isDestroyed)
			{
				Destroy();
			}
			else
			{
				GameplayScreen gs = gameScreen as GameplayScreen;

				if (!gs.IsGameOver)
				{
					OnlyRemove();

					if (!IsEnemy)
					{
						base.Dispose();
						gs.Lifes--;

						if (gs.Lifes >= 0)
						{
							gs.CreatePlayer();
						}
					}
				}
			}
		}

		/// <summary>
		/// Frees every sprite, escort link and engine sound without death effects, and leaves
		/// collisions. Enemies are also disposed and taken out of the screen's enemy list, while
		/// players are disposed by Remove.
		/// </summary>
		public void OnlyRemove()
		{
			StopEngineSound();

			FinishUnities();

			if (moves != null)
			{
				foreach (SpriteComponent[] behaviour in moves)
				{
					foreach (SpriteComponent wrapper in behaviour)
					{
						wrapper.Remove();
					}
				}
				moves = null;
			}

			if (waves != null)
			{
				waves.Remove();
				waves = null;
			}

			if (moveWaves != null)
			{
				moveWaves.Remove();
				moveWaves = null;
			}

			if (towers != null)
			{
				for (int i = 0; i < towers.Length; i++)
				{
                    towers[i].Sprite.Remove();
                    towers[i].Sprite = null;
                }
				towers = null;
			}

			if (gunPorts != null)
			{
				foreach (SpriteComponent gunPort in gunPorts)
				{
					if (gunPort != null)
					{
						gunPort.Remove();
					}
				}
				gunPorts = null;
			}

			Collisions.Unregister(this);

			if (IsEnemy)
			{
				base.Dispose();

				GameplayScreen gs = gameScreen as GameplayScreen;
				gs.EnemyComponents.Remove(this);
			}
		}

        public override void Update(GameTime gameTime)
        {
            GameplayScreen gp = gameScreen as GameplayScreen;

			if (!gp.IsGameOver)
			{
				// The neighbourhood box spans from AINeighbourhoodMin to AINeighbourhoodMax
				// widened by the unscaled screen size.
				BoundingBox aiNeighbourhoodBoundingBox = new BoundingBox(gp.Configuration.AINeighbourhoodMin, gp.Configuration.AINeighbourhoodMax + new Vector3(gp.ScreenManager.ScreenSizeUnscaled, 0));
				Vector3 posToCamera = Position - gp.CameraPos;

				// An enemy left of the neighbourhood's left edge relative to the camera is dropped
				// without death effects or score.
				if (IsEnemy && posToCamera.X < gp.Configuration.AINeighbourhoodMin.X)
				{
					OnlyRemove();
					return;
				}

				IsInAINeighbourhood = IsVisible(aiNeighbourhoodBoundingBox);

				Entity.Behaviour aiEntityBehaviour = Entity.Behaviours[CurrentBehaviour];

				if (isEngineSoundOn)
				{
					// Leaving the neighbourhood silences the engine. It restarts below once the
					// ship is back in range.
					if (!IsInAINeighbourhood)
					{
						if (aiEntityBehaviour.EngineSound != null)
						{
							AudioManager.StopSound(aiEntityBehaviour.EngineSound, false);
							isEngineSoundOn = false;
						}
					}
				}

				// Updates continue while shots are alive, even outside the neighbourhood, so shots
				// already fired keep moving and can hit.
				if (shots.Count > 0 || IsInAINeighbourhood)
				{
					if (IsEnemy && !isDestroyed)
					{
						FollowTrajectory(gameTime, posToCamera);

						if (isBackEnemy)
						{
							// A waiting back enemy turns active once it is at least its width
							// minus its visual centre left of the camera while still on its first
							// leg. It then faces right, plays the player's alert sound and rejoins
							// collisions.
							if (!IsActiveBackEnemy && posToCamera.X < -Width + VisualCenter.X && currentTrajectoryPart == 0)
							{
								IsActiveBackEnemy = true;

								SpriteEffects &= ~SpriteEffects.FlipHorizontally;

								if (gp.PlayerComponent.Entity.BackEnemyAlertSoundName != null)
								{
									AudioManager.PlaySound(gp.PlayerComponent.Entity.BackEnemyAlertSoundName);
								}

                                Collisions.Register(this);
                            }

							// Until it activates, it is hidden and gets no further updates, AI or
							// shooting this frame.
							if (!IsActiveBackEnemy && currentTrajectoryPart == 0)
							{
								IsInAINeighbourhood = false;
								return;
							}
						}

						// Only enemies inside the visible screen rectangle fire at the player.
						bool isInView = posToCamera.X >= 0 && posToCamera.X <= gp.ScreenManager.ScreenSizeUnscaled.X && posToCamera.Y >= 0 && posToCamera.Y <= gp.ScreenManager.ScreenSizeUnscaled.Y;

						AIEnemy(gameTime, isInView);
					}

					base.Update(gameTime);

                    Entity.Behaviour entityBehaviour = Entity.Behaviours[CurrentBehaviour];

					if (entityBehaviour.EngineSound != null && !isEngineSoundOn)
					{
						AudioManager.PlaySound(entityBehaviour.EngineSound, true);
						isEngineSoundOn = true;
					}

                    if (waves != null)
                    {
                        // Wake offsets are mirrored for each flip axis and scaled with the ship,
                        // so the wake follows a flipped sprite.
                        Vector3 offset = new Vector3(((SpriteEffects & SpriteEffects.FlipHorizontally) == 0) ? Wave.Offset.X : -Wave.Offset.X,
                                                     ((SpriteEffects & SpriteEffects.FlipVertically) == 0) ? Wave.Offset.Y : -Wave.Offset.Y,
                                                     Wave.Offset.Z);
                        
                        waves.Position = Position + offset * Scale;
                        waves.Scale = Scale * Wave.Scale;
                        waves.Rotation = Rotation;
                        waves.SpriteEffects = SpriteEffects;

                        waves.Update(gameTime);
                    }

					if (moveWaves != null)
					{
						Vector3 offset = new Vector3(((SpriteEffects & SpriteEffects.FlipHorizontally) == 0) ? MoveWave.Offset.X : -MoveWave.Offset.X,
													 ((SpriteEffects & SpriteEffects.FlipVertically) == 0) ? MoveWave.Offset.Y : -MoveWave.Offset.Y,
													 MoveWave.Offset.Z);

						moveWaves.Position = Position + offset * Scale;
						moveWaves.Scale = Scale * MoveWave.Scale;
						moveWaves.Rotation = Rotation;
						moveWaves.SpriteEffects = SpriteEffects;

						moveWaves.Update(gameTime);
					}

                    if (towers != null)
					{
                        // Places each tower at its mirrored and scaled offset. Towers carrying a
                        // gun port are placed again below, where they are also turned.
                        for (int i = 0; i < towers.Length; i++)
						{
							Vector3 offset = new Vector3(((SpriteEffects & SpriteEffects.FlipHorizontally) == 0) ? aiEntityBehaviour.Towers[i].Position.X : -aiEntityBehaviour.Towers[i].Position.X,
															((SpriteEffects & SpriteEffects.FlipVertically) == 0) ? aiEntityBehaviour.Towers[i].Position.Y : -aiEntityBehaviour.Towers[i].Position.Y,
															aiEntityBehaviour.Towers[i].Position.Z);
							towers[i].Sprite.Position = Position + offset * Scale;
							towers[i].Sprite.Rotation = Rotation;
							towers[i].Sprite.SpriteEffects = SpriteEffects;

							towers[i].Sprite.Update(gameTime);
						}
					}

                    if (gunPorts != null)
					{
						for (int i = 0; i < gunPorts.Length; i++)
						{
							if (gunPorts[i] != null)
							{
                                int tower = aiEntityBehaviour.GunPorts[i].Tower;
                                if (tower > 0)
                                {
                                    // Tower indices in the definition are 1-based, and 0 means the
                                    // port sits on the hull.
                                    tower--;
                                    if (towers[tower].Sprite != null)
                                    {
                                        Vector3 offset = new Vector3(((SpriteEffects & SpriteEffects.FlipHorizontally) == 0) ? aiEntityBehaviour.Towers[tower].Position.X : -aiEntityBehaviour.Towers[tower].Position.X,
                                                                     ((SpriteEffects & SpriteEffects.FlipVertically) == 0) ? aiEntityBehaviour.Towers[tower].Position.Y : -aiEntityBehaviour.Towers[tower].Position.Y,
                                                                     aiEntityBehaviour.Towers[tower].Position.Z);

                                        towers[tower].Sprite.Position = Position + offset * Scale;
                                        // Turns the tower toward its pending target and may
                                        // release the delayed shot.
                                        UpdateShotTower(i, tower);
                                        towers[tower].Sprite.SpriteEffects = SpriteEffects;

                                        towers[tower].Sprite.Update(gameTime);
                                    }
                                }

                                Vector3 position;
                                float rotation;
                                CalcGunPort(i, out position, out rotation);

                                gunPorts[i].Position = position;
                                gunPorts[i].Rotation = rotation;
                                gunPorts[i].SpriteEffects = SpriteEffects;

								gunPorts[i].Update(gameTime);
							}
						}
					}

                    // A shot may remove itself from the list during its update. The index only
                    // moves on when the count did not change, so no shot is skipped.
                    int indShot = 0;
                    while (indShot < shots.Count)
                    {
                        var shot = shots[indShot];

                        int shotsCount = shots.Count;
                        shot.Update(gameTime);

                        if (shotsCount == shots.Count)
                        {
                            indShot++;
                        }
                    }

                    // The shield animation advances only while the shield is active, using the
                    // same test as for damage.
                    if (ShieldSprite != null && ShieldShotPauseTimeEnd < gp.GameTime.TotalGameTime && ShieldTimeLimit >= gp.GameTime.TotalGameTime && ShieldHealth > 0)
                    {
                        ShieldSprite.Update(gameTime);
                    }

					UpdateUnities();
				}
			}
        }

        /// <summary>
        /// Returns a gun port's world position and firing angle. For a tower port, the tower's
        /// rotation is first snapped to its sprite frame. With 16 frames and rotation 1.0 rad:
        /// 1.0/2π×16 = 2.55, which rounds to 3, and 3/16×2π gives 1.178. The port offset is rotated
        /// by that angle, its Y is multiplied by cos(π/4) ≈ 0.707, and the tower offset is added
        /// unscaled.
        /// </summary>
        void CalcGunPort(int gunPortIdx, out Vector3 position, out float rotation)
        {
            Entity.Behaviour entityBehaviour = Entity.Behaviours[CurrentBehaviour];
            
            int tower = entityBehaviour.GunPorts[gunPortIdx].Tower;

            if (tower > 0)
            {
				// Without sprite effects the defined angle is negated. With effects, pi is
				// subtracted to face the other way.
				float angle = SpriteEffects == SpriteEffects.None ? -entityBehaviour.GunPorts[gunPortIdx].Rotation : entityBehaviour.GunPorts[gunPortIdx].Rotation - MathHelper.Pi;

				tower--;
                Vector3 gunPortPos = entityBehaviour.GunPorts[gunPortIdx].Position;
                float towerRotation = QMath.Frac((float)QMath.Round((towers[tower].Rotation / MathHelper.TwoPi) * towers[tower].Sprite.Sprite.FrameCount) / towers[tower].Sprite.Sprite.FrameCount) * MathHelper.TwoPi;
                float sinRot = QMath.Sin(towerRotation);
                float cosRot = QMath.Cos(towerRotation);
                float screenTilt = QMath.Cos(MathHelper.PiOver4);
                Vector3 rotatedGunPortPos = new Vector3(gunPortPos.X * cosRot - gunPortPos.Y * sinRot,
                                                        (gunPortPos.X * sinRot + gunPortPos.Y * cosRot) * screenTilt,
                                                        gunPortPos.Z);
                position = Position + rotatedGunPortPos * Scale + entityBehaviour.Towers[tower].Position;
                rotation = Rotation + angle + towerRotation;
            }
            else
            {
                // Hull ports mirror their X offset when the sprite is flipped horizontally and are
                // scaled with the ship.
                Vector3 gunPortPos = new Vector3(((SpriteEffects & SpriteEffects.FlipHorizontally) == 0) ?
                    entityBehaviour.GunPorts[gunPortIdx].Position.X : -entityBehaviour.GunPorts[gunPortIdx].Position.X,
                    ((SpriteEffects & SpriteEffects.FlipVertically) == 0) ?
                    entityBehaviour.GunPorts[gunPortIdx].Position.Y : entityBehaviour.GunPorts[gunPortIdx].Position.Y,
                    entityBehaviour.GunPorts[gunPortIdx].Position.Z);

                position = Position + gunPortPos * Scale;
                float angle = SpriteEffects == SpriteEffects.None ? -entityBehaviour.GunPorts[gunPortIdx].Rotation : entityBehaviour.GunPorts[gunPortIdx].Rotation;
                rotation = Rotation + angle;
            }
        }

        /// <summary>
        /// Runs each escort group of the current behaviour. Entity i spawns at StartTime +
        /// i×EmitInterval. With StartTime 10 s and an interval of 0.5, three entities appear at 10,
        /// 10.5 and 11 s. Each one flies toward its end point with ForceBehaviour set until it is
        /// released.
        /// </summary>
        private void UpdateUnities()
        {
            Entity.Behaviour entityBehaviour = Entity.Behaviours[CurrentBehaviour];

            if (entityBehaviour.Unities != null)
            {
                GameplayScreen gp = gameScreen as GameplayScreen;

                for (int unityIndex = 0; unityIndex < unities.Length; unityIndex++)
                {
                    Entity.Unity unity = entityBehaviour.Unities[unityIndex];
                    Vector3 emitPosition = unity.EmitPosition;

                    // Emit and end points are mirrored with the parent's flips, so a flipped
                    // parent emits on its facing side.
                    if ((SpriteEffects & SpriteEffects.FlipHorizontally) != 0)
                    {
                        emitPosition.X = -emitPosition.X;
                    }
                    if ((SpriteEffects & SpriteEffects.FlipVertically) != 0)
                    {
                        emitPosition.Y = -emitPosition.Y;
                    }

                    emitPosition += Position;

					for (int entityIndex = 0; entityIndex < unity.EntityNames.Length; entityIndex++)
					{
                        if (unities[unityIndex].Entities[entityIndex] == null)
                        {
                            if (gp.GameTime.TotalGameTime >= unities[unityIndex].StartTime + TimeSpan.FromSeconds(entityIndex * unity.EmitInterval))
                            {
                                var newEntity = gp.CreateEntity(unity.EntityNames[entityIndex], emitPosition);
                                Vector3 endPosition = unity.EndPositions[entityIndex];

                                if ((SpriteEffects & SpriteEffects.FlipHorizontally) != 0)
                                {
                                    endPosition.X = -endPosition.X;
                                }
                                if ((SpriteEffects & SpriteEffects.FlipVertically) != 0)
                                {
                                    endPosition.Y = -endPosition.Y;
                                }

                                endPosition += emitPosition;

                                // The spawned entity heads from the emit point to its end point at
                                // its own top speed. ForceBehaviour keeps the entity's AI from
                                // changing its behaviour while it flies there.
                                newEntity.Velocity = Vector3.Normalize(endPosition - emitPosition) * newEntity.MaxSpeed;
                                newEntity.AIType |= Entity.AITypes.ForceBehaviour;

                                gp.EnemyComponents.Add(newEntity);
                                unities[unityIndex].Entities[entityIndex] = newEntity;
                            }
                        }
                        else
                        {
                            EntityComponent unityEntity = unities[unityIndex].Entities[entityIndex];
                            // A destroyed escort is stopped. A live one is released to fly
                            // horizontally once max(EmitInterval, end distance / speed) has passed
                            // since StartTime, or immediately if its speed is zero.
                            if (unityEntity.isDestroyed)
                            {
                                unityEntity.Velocity = Vector3.Zero;
                                unityEntity.AIType &= ~Entity.AITypes.ForceBehaviour;
                            }
                            else if (gp.GameTime.TotalGameTime >= unities[unityIndex].StartTime + TimeSpan.FromSeconds(Math.Max(unity.EmitInterval, unityEntity.MaxSpeed != 0 ? unity.EndPositions[entityIndex].Length() / unityEntity.MaxSpeed : 0)))
                            {
                                unityEntity.Velocity = new Vector3(SpriteEffects == SpriteEffects.FlipHorizontally ? -unityEntity.MaxSpeed : unityEntity.MaxSpeed, 0, 0);
                                unityEntity.AIType &= ~Entity.AITypes.ForceBehaviour;
                            }
                        }
					}

                    // The whole group is released at StartTime + max(count × interval, first end
                    // distance / first speed). For example, 3 × 0.5 = 1.5 s against 200 / 100 = 2
                    // s ends it 2 s after StartTime. Spawned slots stay filled, so later frames do
                    // not spawn again.
                    if (gp.GameTime.TotalGameTime >= unities[unityIndex].StartTime + TimeSpan.FromSeconds(Math.Max(unity.EntityNames.Length * unity.EmitInterval,
                        (unities[unityIndex].Entities[0] != null && unities[unityIndex].Entities[0].MaxSpeed != 0) ? unity.EndPositions[0].Length() / unities[unityIndex].Entities[0].MaxSpeed : 0)))
                    {
                        FinishUnity(unityIndex);
                    }
				}
            }
        }

		/// <summary>
		/// Releases every escort group of the behaviour that is still current. The CurrentBehaviour
		/// setter calls it before switching.
		/// </summary>
		private void FinishUnities()
		{
			Entity.Behaviour entityBehaviour = Entity.Behaviours[CurrentBehaviour];

			if (entityBehaviour.Unities != null)
			{
				for (int unityIndex = 0; unityIndex < unities.Length; unityIndex++)
				{
					FinishUnity(unityIndex);
				}
			}
		}

		private void FinishUnity(int unityIndex)
		{
			for (int entityIndex = 0; entityIndex < unities[unityIndex].Entities.Length; entityIndex++)
			{
				var unityEntityComponent = unities[unityIndex].Entities[entityIndex];
				if (unityEntityComponent != null)
				{
					// A released escort flies right at top speed, or left when the parent's
					// effects are exactly FlipHorizontally. Destroyed escorts are stopped, and
					// ForceBehaviour is cleared either way.
					unityEntityComponent.Velocity = unityEntityComponent.isDestroyed ? Vector3.Zero : new Vector3(SpriteEffects == SpriteEffects.FlipHorizontally ? -unityEntityComponent.MaxSpeed : unityEntityComponent.MaxSpeed, 0, 0);
					unityEntityComponent.AIType &= ~Entity.AITypes.ForceBehaviour;
				}
			}
		}

		/// <summary>
		/// Limits the requested velocity to MaxSpeed, then picks the move sprite from the unlimited
		/// vertical speed. The first move from index 1 whose limit is crossed wins: a negative
		/// limit matches Y at or below it, and a positive limit matches Y at or above it. With
		/// limits -50 and 50, Y -80 gives move 1 and Y 20 stays on move 0.
		/// </summary>
		public void HandleInput(Vector3 velocity, GameTime gameTime)
        {
            if (moves != null)
            {
				Vector3 newVelocity = velocity;
				if (newVelocity.Length() > MaxSpeed)
				{
					newVelocity = Vector3.Normalize(newVelocity) * MaxSpeed;
				}
				
				Velocity = newVelocity;

                CurrentMove = 0;

                Entity.Behaviour entityBehaviour = Entity.Behaviours[CurrentBehaviour];
                for (int move = 1; move < entityBehaviour.Moves.Length; move++)
                {
                    if ((entityBehaviour.Moves[move].AccSpriteLimits < 0 && velocity.Y <= entityBehaviour.Moves[move].AccSpriteLimits) ||
                        (entityBehaviour.Moves[move].AccSpriteLimits > 0 && velocity.Y >= entityBehaviour.Moves[move].AccSpriteLimits))
                    {
                        CurrentMove = move;
                        break;
                    }
                }
            }
            else
            {
                // A ship with no move sprites, which is the case after teardown, is held still.
                Velocity = Vector3.Zero;
            }
        }

        public void AIEnemy(GameTime gameTime, bool isInView)
        {
            // Tentacle steering only takes over when the ship is moving within 0.01 of its top
            // speed. Slower movement, such as a trajectory approach, is left as it is.
            if ((AIType & Entity.AITypes.Tentacle) != 0)
            {
                float currentVelocity = Velocity.Length();
                if (currentVelocity > 0 && Math.Abs(currentVelocity - MaxSpeed) < 0.01f)
                {
                    Velocity = AITentacle();
                }
            }

            // Enemies without a trajectory change behaviour here. With a trajectory,
            // FollowTrajectory decides instead.
            if (Trajectory == null)
            {
                SelectNextBehaviour(gameTime);
            }

            // Applies the velocity limit and move sprite selection again to the velocity set by
            // the AI.
            HandleInput(Velocity, gameTime);

			for (byte trigger = 0; trigger < GameConfiguration.MaxTriggers; trigger++)
            {
                // Each trigger aims at the player's current position, but only while on screen and
                // not torn down.
                if (isInView && moves != null)
                {
                    Shoot(trigger, (gameScreen as GameplayScreen).PlayerComponent.Position);
                }
            }
        }

        /// <summary>
        /// Changes behaviour when ForceBehaviour is off, there is more than one behaviour, the
        /// animation is on its last frame and the minimum duration has passed. It also changes,
        /// regardless of the rest, when health leaves the current behaviour's range.
        /// </summary>
        private void SelectNextBehaviour(GameTime gameTime)
        {
            if ((((AIType & Entity.AITypes.ForceBehaviour) == 0) && (Entity.Behaviours.Length > 1) && (Sprite != null && Sprite.FrameIndex == Sprite.FrameCount - 1) && gameTime.TotalGameTime.TotalSeconds >= currentBehaviourEndTime) ||
                Health < Entity.Behaviours[CurrentBehaviour].HealthMin || Health > Entity.Behaviours[CurrentBehaviour].HealthMax)
            {
                // Next is a 1-based fixed successor. Zero means a weighted random pick.
                int next = Entity.Behaviours[CurrentBehaviour].Next;
                if (next == 0)
                {
                    // Roulette over the behaviours whose health range contains Health. With
                    // probabilities 0.2, 0.5 and 0.3 and a draw of 0.6, the running sums are 0.2
                    // and then 0.7, so behaviour 1 is chosen. If the eligible weights sum to less
                    // than the draw, the behaviour stays as it is.
                    float randomSelect = (float)(random.NextDouble());
                    float summ = 0;
                    for (int behaviour = 0; behaviour < Entity.Behaviours.Length; behaviour++)
                    {
                        if (Health >= Entity.Behaviours[behaviour].HealthMin && Health <= Entity.Behaviours[behaviour].HealthMax)
                        {
                            summ += Entity.Behaviours[behaviour].Probability;
                            if (randomSelect < summ)
                            {
                                if (CurrentBehaviour != behaviour)
                                {
                                    CurrentBehaviour = behaviour;
                                    ResetSprite();
                                }
                                else
                                {
                                    // Drawing the current behaviour again only extends its minimum
                                    // duration, because the setter would ignore an equal value.
                                    GameplayScreen gp = gameScreen as GameplayScreen;
                                    currentBehaviourEndTime = gp.GameTime.TotalGameTime.TotalSeconds + Entity.Behaviours[CurrentBehaviour].MinDuration;
                                }
                                break;
                            }
                        }
                    }
                }
                else
                {
                    CurrentBehaviour = next - 1;
                    ResetSprite();
                }
            }
        }

        /// <summary>
        /// Steers toward TrajectoryBase plus the current point's offset. A point's 1-based
        /// Behaviour forces that behaviour, and 0 lets the random selection run. Once past the last
        /// point, the velocity becomes zero.
        /// </summary>
        private void FollowTrajectory(GameTime gameTime, Vector3 posToCamera)
        {
            if (Trajectory != null)
            {
                if (currentTrajectoryPart < Trajectory.Length && !isDestroyed)
                {
					GameplayScreen gp = gameScreen as GameplayScreen;
					Vector3 newPosition = TrajectoryBase + Trajectory[currentTrajectoryPart].Position;
                    
                    if (Trajectory[currentTrajectoryPart].Behaviour != 0)
                    {
                        CurrentBehaviour = Trajectory[currentTrajectoryPart].Behaviour - 1;
                    }
                    else
                    {
                        SelectNextBehaviour(gameTime);
                    }

                    // Within one unit of the target, the enemy moves on to the next point and
                    // applies that point's behaviour.
                    if (QMath.Point2PointDist(Position, newPosition) < 1)
                    {
                        currentTrajectoryPart++;

                        if (currentTrajectoryPart < Trajectory.Length)
                        {
                            newPosition = TrajectoryBase + Trajectory[currentTrajectoryPart].Position;
                            if (Trajectory[currentTrajectoryPart].Behaviour != 0)
                            {
                                CurrentBehaviour = Trajectory[currentTrajectoryPart].Behaviour - 1;
                            }
                        }
                        else if (Trajectory.Length > 1 && Trajectory[currentTrajectoryPart - 1].Position == Trajectory[0].Position)
                        {
                            currentTrajectoryPart = 1;
                            if (Trajectory[currentTrajectoryPart].Behaviour != 0)
                            {
                                CurrentBehaviour = Trajectory[currentTrajectoryPart].Behaviour - 1;
                            }
                        }
                    }


                    // Velocity reaches the target in exactly one frame when that fits under
                    // MaxSpeed, and is capped otherwise. At 1/60 s, a 1.2-unit gap needs 72, so
                    // with MaxSpeed 60 it moves at 60 toward the target.
                    float invElapsedTime = 1.0f / (float)gameTime.ElapsedGameTime.TotalSeconds;
                    if ((newPosition - Position).Length() * invElapsedTime <= MaxSpeed)
                    {
                        Velocity = (newPosition - Position) * invElapsedTime;
                    }
                    else
                    {
                        Velocity = Vector3.Normalize(newPosition - Position) * MaxSpeed;
                    }

					// On the entry leg, a not-yet-active enemy whose velocity points against the
					// scroll direction is held with a tiny non-zero X velocity instead of moving.
					if (currentTrajectoryPart == 0)
					{
						float dot = Vector3.Dot(Vector3.Normalize(Velocity), Vector3.Normalize(new Vector3(-gp.CurrentPhase.ScrollSpeed, 0, 0)));

						if (dot < 0 && !IsActiveBackEnemy)
						{
							Velocity = new Vector3(1e-15f, 0, 0);
							return;
						}
					}
                }
                else
                {
                    Velocity = Vector3.Zero;
                }
            }
        }

        /// <summary>
        /// Tries headings that fan out from the current one in π/10 steps, alternating sides. For
        /// each, it places a probe box one sprite width ahead and a longer box half a width ahead.
        /// The first heading where neither probe hits anything gets MaxSpeed. If none is clear, the
        /// velocity is kept.
        /// </summary>
        private Vector3 AITentacle()
        {
            float Width = Sprite.FrameWidth;
            // The vertical collision extent around the visual centre, times 1.6. Its lower value
            // is used as the lower offset for both X and Y of the probe box, and its upper value
            // as the upper offset.
            Vector2 edgePos = new Vector2(Sprite.Collision.Min.Y - Sprite.VisualCenter.Y, Sprite.Collision.Max.Y - Sprite.VisualCenter.Y) * 1.6f;
            for (float k = 0; k < MathHelper.Pi; k += MathHelper.Pi / 10)
            {
                for (float sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 tryAngle = new Vector3(QMath.PolarToVector(sign * k + QMath.Atan2(Velocity.Y, Velocity.X)), 0);
                    Vector3 tryEndPosition = tryAngle * Width + Position;
                    BoundingBox tryBoundingBox = new BoundingBox(new Vector3(tryEndPosition.X + edgePos.X, tryEndPosition.Y + edgePos.X, tryEndPosition.Z + Sprite.Collision.Min.Z),
                                                                 new Vector3(tryEndPosition.X + edgePos.Y, tryEndPosition.Y + edgePos.Y, tryEndPosition.Z + Sprite.Collision.Max.Z));
                    Collisions.ICollider tryCollisionCollider = new Collisions.TestCollider(tryBoundingBox);
                    if (Collisions.DetectAICollision(tryCollisionCollider, this) == null)
                    {
                        Vector3 tryNextEndPosition = tryAngle * Width * 0.5f + Position;
                        BoundingBox tryNextBoundingBox = new BoundingBox(new Vector3(tryNextEndPosition.X + edgePos.X, tryNextEndPosition.Y + edgePos.X, tryNextEndPosition.Z + Sprite.Collision.Min.Z),
                                                                         new Vector3(tryNextEndPosition.X + edgePos.Y + (Sprite.Collision.Max.X - Sprite.Collision.Min.X), tryNextEndPosition.Y + edgePos.Y, tryNextEndPosition.Z + Sprite.Collision.Max.Z));
                        Collisions.ICollider tryNextCollisionCollider = new Collisions.TestCollider(tryNextBoundingBox);
                        if (Collisions.DetectAICollision(tryNextCollisionCollider, this) == null)
                        {
                            return tryAngle * MaxSpeed;
                        }
                    }
                }
            }
            return Velocity;
        }

        public override void Draw(GameTime gameTime)
        {
			// Nothing is drawn outside the AI neighbourhood, including this entity's shots.
			if (IsInAINeighbourhood)
			{
                GameplayScreen gp = gameScreen as GameplayScreen;

				if (!isDestroyed)
				{
					if (moveWaves != null)
					{
						// The moving wake shows only when facing right faster than the scroll
						// speed plus 10, or when flipped and moving left faster than 10.
						if (((SpriteEffects & SpriteEffects.FlipHorizontally) == 0)
							? (Velocity.X > gp.CurrentPhase.ScrollSpeed + 10)
							: -Velocity.X > 10)
						{
							moveWaves.Draw(gameTime);
						}
					}

					if (towers != null)
					{
						foreach (Tower tower in towers)
						{
							tower.Sprite.Draw(gameTime);
						}
					}

                    if (ShieldSprite != null && ShieldShotPauseTimeEnd < gp.GameTime.TotalGameTime && ShieldTimeLimit >= gp.GameTime.TotalGameTime && ShieldHealth > 0)
                    {
                        // The shield is drawn straight from its sprite, relative to the camera and
                        // with the game's position, visual centre and sprite scale factors,
                        // because it has no sprite component of its own.
                        ShieldSprite.Draw(spriteBatch, (Position - gp.CameraPos) * Game.PositionScale, Color.White, Rotation, ShieldSprite.VisualCenter * Game.VisualCenterScale, Scale * Game.SpriteScale, SpriteEffects, GameConstants.DepthShield);
                    }
				}

				if (waves != null)
				{
					waves.Draw(gameTime);
				}

				base.Draw(gameTime);

				if (gunPorts != null)
				{
					for (int i = 0; i < gunPorts.Length; i++)
					{
						if (gunPorts[i] != null)
						{
							// A port's flash stays visible only for one run of its animation after
							// that port's last shot. For example, 4 frames at 0.05 s show it for
							// 0.2 s.
							if (shotTimes[i].TotalSeconds + (gunPorts[i].Sprite.FrameCount * gunPorts[i].Sprite.FrameInterval.TotalSeconds) >= gameTime.TotalGameTime.TotalSeconds)
							{
								gunPorts[i].Draw(gameTime);
							}
						}
					}
				}

				foreach (ShotComponent shot in shots)
				{
					shot.Draw(gameTime);
				}
			}
        }

        /// <summary>
        /// Installs a weapon on a trigger and creates discharge sprites on every port whose mask
        /// carries it. A weapon is usable only when it has shots, its time limit has not passed and
        /// its trigger matches. Returns true when a weapon was installed.
        /// </summary>
        public bool SelectWeapon(byte trigger, string weaponName, bool onlyIfBetter, bool bestPossible)
        {
            if (gunPorts != null)
            {
                Entity.Behaviour entityBehaviour = Entity.Behaviours[CurrentBehaviour];

                // The default candidate is the named weapon, or the entity's first weapon. An
                // unchanged weapon is skipped unless bestPossible is set.
                Weapon newWeapon = (weaponName != null) ? WeaponStore[weaponName] : WeaponStore[Entity.Weapons[0]];
                if (CurrentWeapon[trigger] != newWeapon || bestPossible)
                {
                    GameplayScreen gp = (gameScreen as GameplayScreen);

                    int idx = 0;
                    foreach (var weaponName_ in Entity.Weapons)
                    {
                        Weapon weapon = WeaponStore[weaponName_];
                        // With bestPossible, the first usable weapon in list order becomes the
                        // candidate and is installed in the same pass.
                        if (bestPossible && Munition[idx].NumShots > 0 && Munition[idx].TimeLimit >= gp.GameTime.TotalGameTime && weapon.Trigger == trigger)
                        {
                            newWeapon = weapon;
                        }
                        else if (onlyIfBetter && CurrentWeapon[trigger] != null && weaponName_.CompareTo(CurrentWeapon[trigger].Name) == 0)
                        {
                            break;
                        }
                        if (Munition[idx].NumShots > 0 && Munition[idx].TimeLimit >= gp.GameTime.TotalGameTime && weapon.Trigger == trigger && weaponName_.CompareTo(newWeapon.Name) == 0)
                        {
                            for (int port = 0; port < entityBehaviour.GunPorts.Length; port++)
                            {
                                if ((entityBehaviour.GunPorts[port].Weapons & (1 << idx)) != 0)
                                {
                                    // A random discharge sprite for each port that carries this
                                    // weapon index, turned by pi when flipped. It is inactive and
                                    // does not remove itself until Shoot resets it.
                                    gunPorts[port] = new SpriteComponent(gameScreen.ScreenManager.Game, gameScreen, spriteStore[newWeapon.Discharges[random.Next(newWeapon.Discharges.Length)]], SpriteEffects)
                                    {
                                        LayerDepth = 0.5f,
                                        Rotation = entityBehaviour.GunPorts[port].Rotation + (SpriteEffects != SpriteEffects.None ? (float)Math.PI : 0),
                                        SpriteEffects = SpriteEffects
                                    };
                                    gunPorts[port].Sprite.IsKillSelf = false;
                                    gunPorts[port].Sprite.IsActive = false;
                                }
                            }
                            CurrentWeapon[trigger] = newWeapon;
                            return true;
                        }
                        idx++;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Moves on to the next usable weapon on the same trigger, after the current one in list
        /// order, wrapping past the end. With A, B and C, current B and C out of shots, A is
        /// chosen. Returns false when none is found or when the current weapon is not in the list.
        /// </summary>
        public bool NextWeapon(byte trigger)
        {
            GameplayScreen gp = gameScreen as GameplayScreen;

            // A weapon must already be selected on this trigger.
            string prevWeaponName = CurrentWeapon[trigger].Name;

            int prevName_idx = -1;

            for (int idx = 0; idx < Entity.Weapons.Length; idx++)
            {
                if (idx == prevName_idx)
                {
                    break;
                }

                string weaponName_ = Entity.Weapons[idx];
                if (prevName_idx >= 0)
                {
                    Weapon weapon = WeaponStore[weaponName_];

                    if (Munition[idx].NumShots > 0 && Munition[idx].TimeLimit >= gp.GameTime.TotalGameTime && weapon.Trigger == trigger)
                    {
                        return SelectWeapon(trigger, weapon.Name, false, false);
					}
                }
                else if (weaponName_ == prevWeaponName)
                {
                    prevName_idx = idx;
                }

                // Setting idx to -1 makes the loop continue from 0. The check at the top ends the
                // search when the scan comes back to the current weapon.
                if (idx >= Entity.Weapons.Length - 1 && prevName_idx >= 0)
                {
                    idx = -1;
                }
            }

			return false;
		}

        /// <summary>
        /// Fires the current weapon on a trigger. If that weapon is no longer usable or active, the
        /// first usable active weapon is selected and used instead. A null target fires straight
        /// along the port direction. Returns true when at least one shot was started.
        /// </summary>
        public bool Shoot(byte trigger, Vector3? target)
        {
            GameplayScreen gp = gameScreen as GameplayScreen;

            if (gunPorts != null)
            {
                Entity.Behaviour entityBehaviour = Entity.Behaviours[CurrentBehaviour];

				int weaponIdx = -1;
				for (int n = 0; n < Entity.Weapons.Length; n++)
				{
					if (CurrentWeapon[trigger] != null && Entity.Weapons[n] == CurrentWeapon[trigger].Name && Munition[n].NumShots > 0 && Munition[n].TimeLimit >= gp.GameTime.TotalGameTime && (ActiveWeapons & (1 << n)) != 0 && WeaponStore[Entity.Weapons[n]].Trigger == trigger)
					{
						weaponIdx = n;
						break;
					}
				}

				if (weaponIdx < 0)
                {
					for (int n = 0; n < Entity.Weapons.Length; n++)
					{
						if (Munition[n].NumShots > 0 && Munition[n].TimeLimit >= gp.GameTime.TotalGameTime && (ActiveWeapons & (1 << n)) != 0 && WeaponStore[Entity.Weapons[n]].Trigger == trigger)
						{
							SelectWeapon(trigger, Entity.Weapons[n], false, true);
							weaponIdx = n;
							break;
						}
					}
				}

                if (weaponIdx >= 0)
                {
                    // In All mode every eligible, charged port fires and each shot costs
                    // one round. Otherwise only the first eligible port fires and all ports
                    // carrying the weapon flash.
                    bool useAllGunPorts = gp.Configuration.GunPortMode == Entity.GunPort.Modes.All;
                    if (useAllGunPorts)
                    {
                        int emitted = -1;
                        for (int port = 0; port < entityBehaviour.GunPorts.Length; port++)
                        {
                            // A port qualifies when its mask has the weapon's bit, or when it
                            // carries any weapon and lists the weapon among its bonus weapons.
                            if ((GunPortWeapons[port] & (1 << weaponIdx)) != 0 ||
                            (GunPortWeapons[port] != 0 && (entityBehaviour.GunPorts[port].BonusWeapons & (1 << weaponIdx)) != 0))
                            {
                                // A port is ready when its last shot plus ChargeTime × difficulty
                                // factor is before now. For example, 0.5 × 0.8 means it can fire
                                // again 0.4 s after its last shot.
                                if (shotTimes[port] + TimeSpan.FromSeconds(CurrentWeapon[trigger].ChargeTime * Difficulty.WeaponChargeTime) < gp.GameTime.TotalGameTime)
                                {
                                    if (StartShot(trigger, port, target))
                                    {
                                        emitted = port;

                                        // Each port that fires costs one shot, and only that
                                        // port's flash restarts.
                                        Munition[weaponIdx].NumShots--;
                                        shotTimes[port] = gp.GameTime.TotalGameTime;
                                        if (gunPorts[port] != null)
                                        {
                                            gunPorts[port].Position = Position + entityBehaviour.GunPorts[port].Position;
                                            gunPorts[port].ResetSprite();
                                        }
                                    }
                                }
                            }
                        }
                        if (emitted >= 0)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // Only the first qualifying port fires, so the charge time of that port
                        // alone limits the fire rate.
                        int emitPort = -1;
                        for (int port = 0; port < entityBehaviour.GunPorts.Length; port++)
                        {
                            if ((GunPortWeapons[port] & (1 << weaponIdx)) != 0 ||
                                (GunPortWeapons[port] != 0 && (entityBehaviour.GunPorts[port].BonusWeapons & (1 << weaponIdx)) != 0))
                            {
                                emitPort = port;
                                break;
                            }
                        }
                        if (emitPort >= 0)
                        {
                            if (shotTimes[emitPort] + TimeSpan.FromSeconds(CurrentWeapon[trigger].ChargeTime * Difficulty.WeaponChargeTime) < gp.GameTime.TotalGameTime)
                            {
                                if (StartShot(trigger, emitPort, target))
                                {
                                    Munition[weaponIdx].NumShots--;
                                    shotTimes[emitPort] = gp.GameTime.TotalGameTime;

                                    // The flash restarts on every port whose allowed weapons
                                    // include this one, not only on the port that fired.
                                    for (int port = 0; port < entityBehaviour.GunPorts.Length; port++)
                                    {
                                        if (gunPorts[port] != null && (entityBehaviour.GunPorts[port].Weapons & (1 << weaponIdx)) != 0)
                                        {
                                            gunPorts[port].Position = Position + entityBehaviour.GunPorts[port].Position;
                                            gunPorts[port].ResetSprite();
                                        }
                                    }
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Starts a shot from one port. Without a target it aims along the port rotation at a
        /// random distance of (MaxDistance.X + MaxDistance.Y × random) × difficulty and fires at
        /// once. A tower port fires any target it was still holding, then stores the new target for
        /// UpdateShotTower. That path reports success unless the held shot failed.
        /// </summary>
        private bool StartShot(byte trigger, int currentPort, Vector3? target)
        {
            bool b = true;
            Entity.Behaviour entityBehaviour = Entity.Behaviours[CurrentBehaviour];
            int tower = entityBehaviour.GunPorts[currentPort].Tower;
            Vector3 realTarget;
            if (target != null)
            {
                realTarget = target.Value;
            }
            else
            {
                realTarget = Position + new Vector3(QMath.PolarToVector(gunPorts[currentPort].Rotation) * Difficulty.WeaponMaxDistance * (CurrentWeapon[trigger].MaxDistance.X + CurrentWeapon[trigger].MaxDistance.Y * (float)random.NextDouble()), 0);
                return EmitShot(trigger, currentPort, realTarget, gunPorts[currentPort].Rotation);
            }

            if (tower > 0)
            {
                tower--;
                var sprite = towers[tower].Sprite.Sprite;
                if (towers[tower].Target != null)
                {
                    b = EmitShot(towers[tower].Trigger, currentPort, towers[tower].Target.Value, towers[tower].Rotation);
                }
                Vector3 nextShotDirection = realTarget - towers[tower].Sprite.Position;
                nextShotDirection.Z = 0;
                nextShotDirection.Normalize();
                float newAngle = QMath.Atan2(nextShotDirection.Y, nextShotDirection.X);
                // The angle difference is wrapped into (-π, π] so the tower turns the short way.
                // With a target at 0.1 and a tower at 6.2 the difference is -6.1; adding 2π gives
                // 0.18, and 20% of it turns the tower by 0.036.
                float rotationSign = newAngle - towers[tower].Rotation;
                if (rotationSign > MathHelper.Pi)
                {
                    rotationSign -= MathHelper.TwoPi;
                }
                else if (rotationSign < -MathHelper.Pi)
                {
                    rotationSign += MathHelper.TwoPi;
                }
                const float rotationSpeed = 0.2f;
                towers[tower].Iteration = 0;
                towers[tower].Rotation += rotationSign * rotationSpeed;
                // Keeps the rotation inside one turn, and resetting Iteration restarts the
                // 10-frame wait in UpdateShotTower.
                towers[tower].Rotation = QMath.Frac(towers[tower].Rotation / MathHelper.TwoPi) * MathHelper.TwoPi;
                towers[tower].Target = realTarget;
                towers[tower].Trigger = trigger;
                // The frame is taken from the rotation, negated when not flipped and shifted by pi
                // when flipped, so the tower's picture matches where it points.
                float rTower = SpriteEffects == SpriteEffects.None ? -towers[tower].Rotation : towers[tower].Rotation - MathHelper.Pi;
                if (rTower < 0)
                {
                    rTower += MathHelper.TwoPi;
                }
                sprite.FrameIndex = QMath.Round((rTower / MathHelper.TwoPi) * sprite.FrameCount) % sprite.FrameCount;
            }
            else
            {
                Vector3 position;
                float rotation;
                CalcGunPort(currentPort, out position, out rotation);

                gunPorts[currentPort].Position = position;
                gunPorts[currentPort].Rotation = rotation;

                // AimMode Entity measures the direction from the ship's centre, and other modes
                // from the port itself.
                Vector3 nextShotDirection = realTarget - (((CurrentWeapon[trigger].AimMode == Weapon.AimModes.Entity)) ? Position : gunPorts[currentPort].Position);
                nextShotDirection.Z = 0;
                nextShotDirection.Normalize();

                float nextShotRotation = QMath.Atan2(nextShotDirection.Y, nextShotDirection.X);
                // Maps the angle into [0, 2π) before it goes to EmitShot's cone check.
                if (nextShotRotation < 0)
                {
                    nextShotRotation += MathHelper.TwoPi;
                }
                b = EmitShot(trigger, currentPort, realTarget, nextShotRotation);
            }
            return b;
        }

        /// <summary>
        /// Each frame, turns a tower with a pending target 20% of the way toward it and updates its
        /// frame. The held shot fires once the error is under π/2 divided by the frame count, or
        /// after more than 10 frames. With 16 frames that threshold is about 0.098 rad. The target
        /// is then cleared.
        /// </summary>
        private void UpdateShotTower(int currentPort, int towerIdx)
        {
            if (towers[towerIdx].Target != null)
            {
                Vector3 nextShotDirection = towers[towerIdx].Target.Value - towers[towerIdx].Sprite.Position;
                nextShotDirection.Normalize();
                var sprite = towers[towerIdx].Sprite.Sprite;
                float newAngle = QMath.Atan2(nextShotDirection.Y, nextShotDirection.X);
                float rotationSign = newAngle - towers[towerIdx].Rotation;
                if (rotationSign > MathHelper.Pi)
                {
                    rotationSign -= MathHelper.TwoPi;
                }
                else if (rotationSign < -MathHelper.Pi)
                {
                    rotationSign += MathHelper.TwoPi;
                }
                const float rotationSpeed = 0.2f;
                towers[towerIdx].Rotation += rotationSign * rotationSpeed;
                towers[towerIdx].Rotation = QMath.Frac(towers[towerIdx].Rotation / MathHelper.TwoPi) * MathHelper.TwoPi;
                towers[towerIdx].Iteration++;
                float r = SpriteEffects == SpriteEffects.None ? -towers[towerIdx].Rotation : towers[towerIdx].Rotation - MathHelper.Pi;
                if (r < 0)
                {
                    r += MathHelper.TwoPi;
                }
                sprite.FrameIndex = QMath.Round((r / MathHelper.TwoPi) * sprite.FrameCount) % sprite.FrameCount;
                if (QMath.Abs(newAngle - towers[towerIdx].Rotation) * sprite.FrameCount < (MathHelper.Pi / 2) || towers[towerIdx].Iteration > 10)
                {
                    EmitShot(towers[towerIdx].Trigger, currentPort, towers[towerIdx].Target.Value, towers[towerIdx].Rotation);
                    towers[towerIdx].Target = null;
                }
            }
        }

        /// <summary>
        /// Creates the shot only when the requested direction lies within the port's ShootingCone
        /// of the port's own direction, which is turned by pi when flipped. It returns false when
        /// the port has no discharge sprite or is out of the cone.
        /// </summary>
        private bool EmitShot(byte trigger, int currentPort, Vector3 target, float rotation)
        {
            geoGineLEGame gl = gameScreen.ScreenManager.Game;
            GameplayScreen gp = gameScreen as GameplayScreen;

            if (gunPorts[currentPort] != null)
            {
                Vector3 position;
                float gunPortRotation;
                CalcGunPort(currentPort, out position, out gunPortRotation);

                gunPorts[currentPort].Position = position;
                gunPorts[currentPort].Rotation = gunPortRotation;

                if (QMath.AngleDistance(rotation, SpriteEffects == SpriteEffects.None ? gunPorts[currentPort].Rotation : gunPorts[currentPort].Rotation + MathHelper.Pi) <= Entity.Behaviours[CurrentBehaviour].GunPorts[currentPort].ShootingCone)
                {
                    int tower = Entity.Behaviours[CurrentBehaviour].GunPorts[currentPort].Tower;

                    Vector3 nextShotDirection = target - (((CurrentWeapon[trigger].AimMode == Weapon.AimModes.Entity)) ? Position : gunPorts[currentPort].Position);
                    if (tower > 0)
                    {
                        // For tower ports the tower's offset is also subtracted from the aiming
                        // direction.
                        nextShotDirection -= Entity.Behaviours[CurrentBehaviour].Towers[tower - 1].Position;
                    }
                    nextShotDirection.Z = 0;
                    nextShotDirection.Normalize();
                    // Shot speed lies between Speed.X and Speed.X + Speed.Y, times the difficulty
                    // factor. Speed (300, 100) with a draw of 0.5 and a factor of 1 gives 350.
                    nextShotDirection *= ((CurrentWeapon[trigger].Speed.X + CurrentWeapon[trigger].Speed.Y * (float)random.NextDouble()) * Difficulty.WeaponSpeed);

                    ShotComponent newShot = new ShotComponent(gl, (gameScreen as GameplayScreen), spriteStore, spriteStore[CurrentWeapon[trigger].Shots[random.Next(CurrentWeapon[trigger].Shots.Length)]], 0, this, CurrentWeapon[trigger], gunPorts[currentPort].Position, target, nextShotDirection)
                    {
                        LayerDepth = 0.5f,
                        Rotation = rotation
                    };
                    shots.Add(newShot);
                    if (CurrentWeapon[trigger].DischargeSounds != null)
                    {
                        AudioManager.PlaySound(CurrentWeapon[trigger].DischargeSounds[random.Next(CurrentWeapon[trigger].DischargeSounds.Length)]);
                    }

					// Firing switches the shield off for ShieldShotPause seconds. The shield test
					// in collisions and drawing reads this end time.
					if (ShieldShotPause > 0)
					{
						ShieldShotPauseTimeEnd = gp.GameTime.TotalGameTime + TimeSpan.FromSeconds(ShieldShotPause);
					}

					return true;
                }
            }
            return false;
        }

		public void RemoveShot(ShotComponent shotComponent)
		{
			shots.Remove(shotComponent);
		}

		/// <summary>
		/// Ammunition for one weapon. The weapon is usable while NumShots is above zero and
		/// TimeLimit has not passed, and TimeSpan.MaxValue means no limit.
		/// </summary>
		public struct WeaponMunition
		{
			public int NumShots;
			public TimeSpan TimeLimit;
		}

		/// <summary>
		/// Live state of one turret. Rotation is kept within one turn, Target holds a shot waiting
		/// for the turret to turn, Iteration counts frames spent turning, and Trigger records which
		/// weapon fires it.
		/// </summary>
		struct Tower
        {
            public SpriteComponent Sprite;
            public float Rotation;
            public int Iteration;
            public Vector3? Target;
            public byte Trigger;
        }

        /// <summary>
        /// One escort group. Entities has one slot per entity name and each slot stays null until
        /// that entity is spawned.
        /// </summary>
        struct Unity
        {
            public TimeSpan StartTime;
            public EntityComponent[] Entities;
        }


		/// <summary>
		/// Shots left for the first weapon with this name, or 0 when the entity has no such weapon.
		/// </summary>
		public int GetNumberOfMunition(string weaponName)
		{
			for (int i = 0; i < Entity.Weapons.Length; i++)
			{
				if (Entity.Weapons[i] == weaponName)
				{
					return Munition[i].NumShots;
				}
			}

			return 0;
		}

        public override void HandleCollision(Collisions.ICollider collider2)
        {
            Profiler.Begin("ShipHandleCollision");

            GameplayScreen gp = gameScreen as GameplayScreen;

            if (collider2 is ShotComponent)
            {

                ShotComponent shot = collider2 as ShotComponent;

                // Own shots never hit. Without friendly fire, only shots from another team count,
                // and a shot with no shooter does nothing.
                if (shot.ShotEntity != this && (gp.Configuration.IsFriendlyFire || (shot.ShotEntity != null && shot.ShotEntity.Team != Team)))
                {
                    if (!gp.IsGameOver)
                    {
						bool shieldEffect = ShieldShotPauseTimeEnd < gp.GameTime.TotalGameTime && ShieldTimeLimit >= gp.GameTime.TotalGameTime && ShieldHealth > 0;

						// Damage is reduced by ShieldEfficiency while the shield is active.
						Health -= shieldEffect ? shot.Energy * (1 - ShieldEfficiency) : shot.Energy;

						// Slowing shots multiply the trim unless the result would drop below the
						// shot's floor. Starting at 1 with a 0.5 shot and a floor of 0.3, the
						// first hit gives 0.5; a second hit would give 0.25, so the trim stays
						// 0.5. An active shield moves the factor toward 1: with efficiency 0.5,
						// 0.5 becomes 0.75.
						if (shot.SpeedTrim != 1f)
						{
                            speedTrimMin = shot.SpeedTrimMin;
							float newSpeedTrim = shieldEffect ? QMath.Lerp(shot.SpeedTrim, 1, ShieldEfficiency) : shot.SpeedTrim;
							if (speedTrim * newSpeedTrim >= speedTrimMin)
							{
								speedTrim *= newSpeedTrim;
							}

							// A shot expiration of zero makes the slowdown permanent. Otherwise
							// its length is shortened by the shield.
							if (shot.SpeedTrimExpiration != 0)
							{
								speedTrimExpiration = gp.GameTime.TotalGameTime + TimeSpan.FromSeconds(shieldEffect ? shot.SpeedTrimExpiration * (1 - ShieldEfficiency) : shot.SpeedTrimExpiration);
							}
							else
							{
								speedTrimExpiration = TimeSpan.MaxValue;
							}
						}

                        if (IsEnemy)
                        {
                            // Score and money are paid per hit on enemies and reduced by the share
                            // the shield absorbed.
                            gp.Score += shieldEffect ? (int)(shot.Score * (1 - ShieldEfficiency)) : shot.Score;
                            gp.Money += shieldEffect ? (int)(shot.Money * (1 - ShieldEfficiency)) : shot.Money;
                        }

                        if (shieldEffect)
                        {
                            ShieldHealth -= (int)(shot.Energy * ShieldEfficiency);
                            
                            if (ShieldHealth < 0)
                            {
                                ShieldHealth = 0;
                            }
                        }
                    }
                    // The shot is told it hit even during game over, so it can end itself either
                    // way.
                    shot.Hit(this);
                }
            }
            else if (collider2 is IslandComponent)
            {
                if (!gp.IsGameOver)
                {
                    IslandComponent island = (IslandComponent)collider2;

                    bool shieldEffect = ShieldShotPauseTimeEnd < gp.GameTime.TotalGameTime && ShieldTimeLimit >= gp.GameTime.TotalGameTime && ShieldHealth > 0;

					if (shieldEffect)
					{
						ShieldHealth -= (int)(island.CollisionDamage * Difficulty.IslandCollisionDamage * ShieldEfficiency);
						if (ShieldHealth < 0)
						{
							ShieldHealth = 0;
						}
						Health -= (int)(island.CollisionDamage * Difficulty.IslandCollisionDamage * (1 - ShieldEfficiency));
					}
					else
					{
						Health -= island.CollisionDamage * Difficulty.IslandCollisionDamage;
					}

                    // Massless entities pass through islands and only take damage. Others step
                    // back one frame and point each velocity axis away from the island, keeping
                    // its size. For example, at (90, 50) against an island at (100, 80), velocity
                    // (100, 40) becomes (-100, -40). Then they move one frame and up to 10 more
                    // steps while still overlapping.
                    if (Entity.Mass != 0)
                    {
                        Vector3 velocity = Velocity;
                        Position = Position - Velocity * (float)gp.GameTime.ElapsedGameTime.TotalSeconds;

                        if (Position.Y < island.Position.Y)
                        {
                            velocity.Y = -Math.Abs(velocity.Y);
                        }
                        else if (Position.Y > island.Position.Y)
                        {
                            velocity.Y = Math.Abs(velocity.Y);
                        }

                        if (Position.X < island.Position.X)
                        {
                            velocity.X = -Math.Abs(velocity.X);
                        }
                        else if (Position.X > island.Position.X)
                        {
                            velocity.X = Math.Abs(velocity.X);
                        }

                        velocity.Z = 0;

                        Velocity = velocity;

                        Vector3 toPos = velocity * (float)gp.GameTime.ElapsedGameTime.TotalSeconds;
                        Position += toPos;

                        int iters = 0;
                        while (Bounds.Intersects(island.Bounds) && iters < 10)
                        {
                            Position += toPos;
                            iters++;
                        }
                    }
                }
            }
            else if (collider2 is EntityComponent)
            {
                EntityComponent entity = (EntityComponent)collider2;

                // Both sides take damage in this one call, each reduced by its own shield, and
                // each bounces only when its own mass is non-zero.
                if (!gp.IsGameOver && (Team != entity.Team || gp.Configuration.IsFriendlyFire))
                {
					bool shieldEffect = ShieldShotPauseTimeEnd < gp.GameTime.TotalGameTime && ShieldTimeLimit >= gp.GameTime.TotalGameTime && ShieldHealth > 0;
					bool entityShieldEffect = entity.ShieldShotPauseTimeEnd < gp.GameTime.TotalGameTime && entity.ShieldTimeLimit >= gp.GameTime.TotalGameTime && entity.ShieldHealth > 0;

					if (shieldEffect)
                    {
						ShieldHealth -= (int)(entity.Entity.CollisionDamage * Difficulty.EntityCollisionDamage * ShieldEfficiency);
						if (ShieldHealth < 0)
                        {
                            ShieldHealth = 0;
                        }
                        Health -= (int)(entity.Entity.CollisionDamage * Difficulty.EntityCollisionDamage * (1 - ShieldEfficiency));
					}
					else
					{
						Health -= (int)(entity.Entity.CollisionDamage * Difficulty.EntityCollisionDamage);
					}

					if (entityShieldEffect)
					{
						entity.ShieldHealth -= (int)(Entity.CollisionDamage * Difficulty.EntityCollisionDamage * entity.ShieldEfficiency);
						if (entity.ShieldHealth < 0)
						{
							entity.ShieldHealth = 0;
						}
						entity.Health -= (int)(Entity.CollisionDamage * Difficulty.EntityCollisionDamage * (1 - entity.ShieldEfficiency));
					}
					else
					{
						entity.Health -= (int)(Entity.CollisionDamage * Difficulty.EntityCollisionDamage);
					}

					if (Entity.Mass != 0)
					{
                        Vector3 velocity = Velocity;
                        Position = Position - velocity * (float)gp.GameTime.ElapsedGameTime.TotalSeconds;

                        if (Position.Y < entity.Position.Y)
                        {
                            velocity.Y = -Math.Abs(velocity.Y);
                        }
                        else if (Position.Y > entity.Position.Y)
                        {
                            velocity.Y = Math.Abs(velocity.Y);
                        }

                        if (Position.X < entity.Position.X)
                        {
                            velocity.X = -Math.Abs(velocity.X);
                        }
                        else if (Position.X > entity.Position.X)
                        {
                            velocity.X = Math.Abs(velocity.X);
                        }

                        velocity.Z = 0;

                        Velocity = velocity;

                        Vector3 toPos = velocity * (float)gp.GameTime.ElapsedGameTime.TotalSeconds;
                        Position += toPos;

                        int iters = 0;
                        while (Bounds.Intersects(entity.Bounds) && iters < 10)
                        {
                            Position += toPos;
                            iters++;
                        }
                    }

                    if (entity.Entity.Mass != 0)
                    {

                        Vector3 entityVelocity = entity.Velocity;
                        entity.Position -= entityVelocity * (float)gp.GameTime.ElapsedGameTime.TotalSeconds;

                        if (entity.Position.Y < Position.Y)
                        {
                            entityVelocity.Y = -Math.Abs(entityVelocity.Y);
                        }
                        else if (entity.Position.Y > Position.Y)
                        {
                            entityVelocity.Y = Math.Abs(entityVelocity.Y);
                        }

                        if (entity.Position.X < Position.X)
                        {
                            entityVelocity.X = -Math.Abs(entityVelocity.X);
                        }
                        else if (entity.Position.X > Position.X)
                        {
                            entityVelocity.X = Math.Abs(entityVelocity.X);
                        }

                        entityVelocity.Z = 0;

                        entity.Velocity = entityVelocity;

                        Vector3 toPos = entityVelocity * (float)gp.GameTime.ElapsedGameTime.TotalSeconds;
                        entity.Position += toPos;

                        int iters = 0;
                        while (entity.Bounds.Intersects(Bounds) && iters < 10)
                        {
                            entity.Position += toPos;
                            iters++;
                        }
                    }

                    // The other entity is destroyed here. This entity is checked for destruction
                    // at the end of the method.
                    if (entity.Health <= 0)
                    {
                        entity.Destroy();
                    }
                }
            }
            else if (!IsEnemy && collider2 is BonusComponent)
            {
                // Only player ships collect bonuses. The bonus is removed even during game over,
                // when it is not applied.
                BonusComponent bonus = collider2 as BonusComponent;

                if (!gp.IsGameOver)
                {
                    bonus.Take(Game, gp, spriteStore, this);
                }

                bonus.Remove();
            }

            if (Health <= 0)
            {
                Destroy();
            }

            Profiler.End();
        }

        /// <summary>
        /// Kills this entity, or, for a player in continuing mode with more than one life, spends a
        /// life and restores health without tearing anything down. The explosion at the end runs on
        /// both paths.
        /// </summary>
        public void Destroy()
        {
            if (isDestroyed)
            {
                return;
            }
            GameplayScreen gp = gameScreen as GameplayScreen;

            if (!IsEnemy && (gp.Configuration.PlayerDeathMode & GameConfiguration.PlayerDeathModes.Continuing) != 0 && gp.Lifes > 1)
            {
                if (Entity.DeathSounds != null)
                {
                    AudioManager.PlaySound(Entity.DeathSounds[random.Next(Entity.DeathSounds.Length)]);
                }

                gp.Lifes--;
                Health = Entity.Health;
                // A massless player is moved to a free spot inside a region derived from the
                // screen bounds and viewport, so it does not respawn inside an island.
                if (Entity.Mass == 0)
                {
                    Rectangle boundaries = new Rectangle((int)(gp.GameUIStore.ScreenBounds.Min.X + gp.Viewport.Width * 0.2f), (int)(gp.GameUIStore.ScreenBounds.Min.Y + gp.Viewport.Height * 0.2f), (int)((gp.GameUIStore.ScreenBounds.Max.X + gp.Viewport.Width) * 0.4f), (int)((gp.GameUIStore.ScreenBounds.Max.Y + gp.Viewport.Height) * 0.8f));
                    RepairCreationPosition(boundaries);
                }
            }
            else
            {
				StopEngineSound();

				// Leaving collisions and setting isDestroyed first means later hits and further
				// Destroy calls have no effect.
				Collisions.Unregister(this);
                isDestroyed = true;
                currentMove = 0;

                if (moves != null)
                {
                    foreach (SpriteComponent[] behaviour in moves)
                    {
                        foreach (SpriteComponent wrapper in behaviour)
                        {
                            wrapper.Remove();
                        }
                    }
                    moves = null;
                }

                if (waves != null)
                {
                    waves.Remove();
                    waves = null;
                }
                
                if (moveWaves != null)
                {
                    moveWaves.Remove();
                    moveWaves = null;
                }
                
                if (towers != null)
                {
                    for (int i = 0; i < towers.Length; i++)
                    {
                        towers[i].Sprite.Remove();
                        towers[i].Sprite = null;
                    }
                    towers = null;
                }

                if (gunPorts != null)
                {
                    foreach (SpriteComponent port in gunPorts)
                    {
                        if (port != null)
                        {
                            port.Remove();
                        }
                    }
                    gunPorts = null;
                }

				// The size is captured before the death effect may swap the sprite, so boss
				// bonuses scatter over the ship's own area.
				float width = Width, height = Height;

                switch (Entity.DeathEffect)
                {
                    case Sprite.Effects.Fade:
                        // The death animation is stored in the wake slot at the ship's position.
                        // The ship fades over that animation's length, for example 10 frames at
                        // 0.08 s give 0.8 s, and then removes itself. Without a death animation,
                        // it fades for 1 s.
                        if (Entity.Deaths != null)
                        {
                            waves = new SpriteComponent(Game, gp, spriteStore[Entity.Deaths[random.Next(Entity.Deaths.Length)]], SpriteEffects) {Position = Position, LayerDepth = GameConstants.DepthEntity };
                            Sprite.FadeOut = waves.Sprite.FrameCount * (float)waves.Sprite.FrameInterval.TotalSeconds;
							KillSelfTime = TimeSpan.FromSeconds(Sprite.FadeOut + gp.GameTime.TotalGameTime.TotalSeconds);
							Sprite.IsKillSelf = true;
						}
                        else
                        {
                            Sprite.FadeOut = 1f;
                            KillSelfTime = TimeSpan.FromSeconds(Sprite.FadeOut + gp.GameTime.TotalGameTime.TotalSeconds);
                            Sprite.IsKillSelf = true;
                        }

						Sprite.Effect = Sprite.Effects.Fade;
                        
                        break;

                    case Sprite.Effects.Direct:
                        if (Entity.Deaths != null)
                        {
                            // The death animation replaces the ship's sprite. Without one, Remove
                            // runs at once, and because isDestroyed is already set it tears the
                            // ship down.
                            Sprite = spriteStore[Entity.Deaths[random.Next(Entity.Deaths.Length)]];
                            LayerDepth = GameConstants.DepthEntity;
                        }
                        else
                        {
                            Remove();
                        }
                        break;
                }

                // A dead ship stops moving, and escorts and AI no longer steer it.
                Velocity = Vector3.Zero;

                {
                    if (IsEnemy)
                    {
                        // Score and money are scaled by the enemy difficulty factors.
                        gp.Score += (int)(Entity.Score * Difficulty.EntityScore);
                        gp.Money += (int)(Entity.Money * Difficulty.EntityMoney);

                        #region Boss Logic
                        // Boss deaths scatter all death bonuses. In parallel mode each boss death
                        // only advances the shared boss counter.
                        if (IsBoss && gp.CurrentPhase.Bosses != null)
                        {
							switch (gp.CurrentPhase.BossMode)
							{
								case GamePhase.BossModes.Sequence:
									{
										GenerateBossBonuses(gp, width, height);

										// In sequence mode the next boss is spawned in this boss's
										// place, but only when this one is the current boss.
										if (gp.CurrentBoss < gp.CurrentPhase.Bosses.Count && this == gp.CurrentPhase.Bosses[gp.CurrentBoss])
										{
											gp.CurrentBoss++;

											if (gp.CurrentBoss < gp.CurrentPhase.Bosses.Count)
											{
												var entity = (gp.CurrentPhase.Bosses[gp.CurrentBoss] as EntityComponent);
												entity.Position = Position;
												entity.Rotation = Rotation;
												gp.EnemyComponents.Add(entity);
												Collisions.Register(entity);
											}
										}
									}
									break;

								case GamePhase.BossModes.Parallel:
									{
										GenerateBossBonuses(gp, width, height);

										gp.CurrentBoss++;
									}
									break;
							}
                        }
                        #endregion

                        #region PrevPhase Boss Logic
                        else if (IsBoss && gp.CurrentPhase.ScrollSpeed == 0 && gp.GamePhasesPassed > 0 && gp.Phases[gp.GamePhasesPassed - 1].Bosses != null)
                        {
                            switch (gp.Phases[gp.GamePhasesPassed - 1].BossMode)
                            {
								case GamePhase.BossModes.Sequence:
									{
										GenerateBossBonuses(gp, width, height);

										if (gp.CurrentBoss < gp.Phases[gp.GamePhasesPassed - 1].Bosses.Count && this == gp.Phases[gp.GamePhasesPassed - 1].Bosses[gp.CurrentBoss])
										{
											gp.CurrentBoss++;

											if (gp.CurrentBoss < gp.Phases[gp.GamePhasesPassed - 1].Bosses.Count)
											{
												var entity = (gp.Phases[gp.GamePhasesPassed - 1].Bosses[gp.CurrentBoss] as EntityComponent);
												entity.Position = Position;
												entity.Rotation = Rotation;
												gp.EnemyComponents.Add(entity);
												Collisions.Register(entity);
											}
										}
									}
									break;

								case GamePhase.BossModes.Parallel:
									{
										GenerateBossBonuses(gp, width, height);

										gp.CurrentBoss++;
									}
									break;
                            }
                        }
                        #endregion

                        #region Bonuses Logic
                        else if (Entity.DeathBonuses != null)
						{
							// Roulette over this phase's bonuses listed as death bonuses, weighted
							// by DeathProbability. A drop explodes and returns here, skipping the
							// death entities and sound below.
							float rnd = (float)random.NextDouble();
							// The roulette works on cumulative ranges. With death probabilities
							// 0.1 and 0.2, a draw of 0.25 picks the second bonus, and a draw of
							// 0.5 drops nothing.
							float pSumm = 0;
							foreach (var bonus in gp.CurrentPhase.Bonuses)
							{
								foreach (var genBonusName in Entity.DeathBonuses)
								{
									if (bonus.BonusName == genBonusName)
									{
										if (rnd >= pSumm && rnd < pSumm + bonus.DeathProbability)
										{
											gp.AddBonus(genBonusName, Position);
											Explosion();
											return;
										}
										else
										{
											pSumm += bonus.DeathProbability;
										}
									}
								}
							}
						}
						#endregion

						#region Entities Logic

						// An enemy that drops no bonus may leave a random follow-up entity at its
						// position and rotation.
						if (Entity.DeathEntities != null)
                        {
                            EntityComponent entity = gp.CreateEntity(Entity.DeathEntities[random.Next(Entity.DeathEntities.Length)], Position);
                            entity.Rotation = Rotation;
                            gp.EnemyComponents.Add(entity);
                        }
                        #endregion
                    }

                    // The death sound plays for destroyed players and for enemies that dropped no
                    // bonus.
                    if (Entity.DeathSounds != null)
                    {
                        AudioManager.PlaySound(Entity.DeathSounds[random.Next(Entity.DeathSounds.Length)]);
                    }
                }
            }

            // Runs for a destroyed ship and also for a continuing player, so area damage happens
            // on both paths.
            Explosion();
        }

        /// <summary>
        /// Drops every listed death bonus at a random point within the given width and height
        /// around the visual centre.
        /// </summary>
        private void GenerateBossBonuses(GameplayScreen gs, float width, float height)
        {
            if (Entity.DeathBonuses != null)
            {
                foreach (var genBonusName in Entity.DeathBonuses)
                {
                    gs.AddBonus(genBonusName, Position + new Vector3((float)random.NextDouble() * width - VisualCenter.X, (float)random.NextDouble() * height - VisualCenter.Y, 0));
                }
            }
        }

        private void Explosion()
        {
            //
            // Explosion Logic
            //

            if (Entity.ExplosionRange != 0)
            {
                // The square box reaches ExplosionRange in X and Y, and its depth uses the
                // sprite's collision range.
                BoundingBox boundingBox = new BoundingBox(new Vector3(Position.X - Entity.ExplosionRange, Position.Y - Entity.ExplosionRange, Position.Z + Sprite.Collision.Min.Z), new Vector3(Position.X + Entity.ExplosionRange, Position.Y + Entity.ExplosionRange, Position.Z + Sprite.Collision.Max.Z));
                var collider = new Collisions.TestCollider(boundingBox);

                List<Collisions.ICollider> collisions = Collisions.EnumCollisions(collider, this);
                foreach (var col in collisions)
                {
                    EntityComponent entity = col as EntityComponent;
                    if (entity != null)
                    {
                        GameplayScreen gp = gameScreen as GameplayScreen;
                        if (gp.Configuration.IsFriendlyFire || Team != entity.Team)
                        {
                            float distance = QMath.Point2BoxQuadDist(Position, entity.Bounds);
                            // Energy falls off with the box distance divided by the range squared,
                            // and never goes below zero. With range 100 and energy 50, a distance
                            // value of 2500 gives a ratio of 0.25, leaving 37 after truncation.
                            int energy = Math.Max(0, (int)(Entity.ExplosionEnergy * (1 - QMath.Saturate(distance / (QMath.Sqr(Entity.ExplosionRange))))));

                            bool shieldEffect = entity.ShieldShotPauseTimeEnd < gp.GameTime.TotalGameTime && entity.ShieldTimeLimit >= gp.GameTime.TotalGameTime && entity.ShieldHealth > 0;

                            // Shields cut the damage the same way as for shots, and friendly-fire
                            // rules decide who is hit at all.
                            entity.Health -= shieldEffect ? (int)(energy * (1 - entity.ShieldEfficiency)) : energy;

                            if (shieldEffect)
                            {
                                entity.ShieldHealth -= (int)(energy * entity.ShieldEfficiency);

                                if (entity.ShieldHealth < 0)
                                {
                                    entity.ShieldHealth = 0;
                                }
                            }


                            // Destroying a neighbour can trigger its own explosion, so blasts can
                            // chain through a group.
                            if (entity.Health <= 0)
                            {
                                entity.Destroy();
                            }
                        }
                    }
                }
            }
        }
    }
}
