/*
 * Builds and runs a screen's on-screen controls from a GameUIStore. The constructor turns each
 * store entry into an icon, touch joystick, progress bar, text or icon list component, finding its
 * sprites from a comma-separated binding name. Update and Draw run these children with the
 * screen's camera set to zero, so the controls stay fixed on screen, then put the camera back. The
 * lookup methods find a child by walking the store's collection for that kind in step with its
 * array. That only works while those collections keep the order and count they had at
 * construction.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace sydedor.geoGineLE
{
	public class GameUIComponent : TexturedDrawableGameComponent
	{
		GameUIStore gameUIStore;
		IconComponent[] Icons;
		TouchJoystickComponent[] Joysticks;
		ProgressBarComponent[] ProgressBars;
		TextDisplayComponent[] Texts;
		IconListComponent[] IconLists;

		public GameUIComponent(geoGineLEGame game, GameScreen gameScreen, GameUIStore gameUIStore, SpriteStore spriteStore, SpriteFont font)
			: base(game, gameScreen)
		{
			this.gameUIStore = gameUIStore;

			Icons = new IconComponent[gameUIStore.Icons.Count];
			int n = 0;
			// The binding name lists sprite names by position. The first is the normal sprite and
			// the second the click sprite, so "btn,btnDown" sets both; a missing or empty position
			// leaves that sprite null.
			foreach (GameUIControl item in gameUIStore.Icons.Values)
			{
				Sprite sprite = null;
				Sprite clickSprite = null;
				if (item.BindingName != null)
				{
					string[] sprites = item.BindingName.Split(',');
					if (sprites.Length > 0 && sprites[0] != "")
					{
						sprite = spriteStore[sprites[0]];
					}
					if (sprites.Length > 1 && sprites[1] != "")
					{
						clickSprite = spriteStore[sprites[1]];
					}
				}

				// The array index follows the store's enumeration order, and the lookup methods
				// below depend on that.
				Icons[n++] = new IconComponent(game, gameScreen, sprite, clickSprite, SpriteEffects.None)
				{
					Position = new Vector3(item.Position, 0),
					LayerDepth = 0.02f
				};
			}

			Joysticks = new TouchJoystickComponent[gameUIStore.Joysticks.Count];
			n = 0;
			foreach (GameUIControl item in gameUIStore.Joysticks.Values)
			{
				Sprite sprite = null;
				Sprite pressedSprite = null;
				Sprite directionSprite = null;
				if (item.BindingName != null)
				{
					// Joysticks read a third position as the direction sprite; "pad,,arrow" gives
					// a base and a direction sprite but no pressed sprite.
					string[] sprites = item.BindingName.Split(',');
					if (sprites.Length > 0 && sprites[0] != "")
					{
						sprite = spriteStore[sprites[0]];
					}
					if (sprites.Length > 1 && sprites[1] != "")
					{
						pressedSprite = spriteStore[sprites[1]];
					}
					if (sprites.Length > 2 && sprites[2] != "")
					{
						directionSprite = spriteStore[sprites[2]];
					}
				}

				Joysticks[n++] = new TouchJoystickComponent(game, gameScreen, sprite, pressedSprite, directionSprite, SpriteEffects.None)
				{
					Position = new Vector3(item.Position, 0),
					LayerDepth = 0.02f
				};
			}

			ProgressBars = new ProgressBarComponent[gameUIStore.ProgressBars.Count];
			n = 0;
			foreach (GameUIControl item in gameUIStore.ProgressBars.Values)
			{
				// Size.X is passed as the bar's size; ControlType.ProgressBar makes a filled bar
				// and any other type makes a sign bar.
				ProgressBars[n++] = new ProgressBarComponent(game, gameScreen, spriteStore, item.BindingName
					, item.Size.X, item.Type == GameUIControl.ControlType.ProgressBar ?
					ProgressBarComponent.ProgressBarTypes.Filled : ProgressBarComponent.ProgressBarTypes.Sign, SpriteEffects.None)
				{
					Position = new Vector3(item.Position, 0),
					LayerDepth = 0.02f
				};
			}

			Texts = new TextDisplayComponent[gameUIStore.Texts.Count];
			n = 0;
			foreach (GameUIControl item in gameUIStore.Texts.Values)
			{
				// A null binding name gives empty text; otherwise the name is looked up through
				// Texts.T.
				Texts[n++] = new TextDisplayComponent(game, font)
				{
					Position = item.Position,
					LayerDepth = GameConstants.DepthText,
					Text = item.BindingName == null ? "" : sydedor.geoGineLE.Texts.T(item.BindingName)
				};
			}

			IconLists = new IconListComponent[gameUIStore.IconLists.Count];
			n = 0;
			foreach (GameUIControl item in gameUIStore.IconLists.Values)
			{
				// Unlike the other kinds, an icon list needs a binding name holding two integers,
				// or Split or Int32.Parse throws; "48,0" gives a Step of (48, 0, 0).
				string[] data = item.BindingName.Split(',');

				IconLists[n++] = new IconListComponent(game, gameScreen)
				{
					Position = new Vector3(item.Position, 0),
					Step = new Vector3(Int32.Parse(data[0]), Int32.Parse(data[1]), 0)
				};
			}
		}

		/// <summary>
		/// Removes the icon, joystick and progress bar children and nulls their arrays, so a second
		/// call skips them; texts and icon lists are left in place. Update, Draw and HandleInput
		/// loop over these arrays without null checks, so they must not run after this.
		/// </summary>
		public void Remove()
		{
			if (Icons != null)
			{
				for (int i = 0; i < Icons.Length; i++)
				{
					Icons[i].Remove();
				}
				Icons = null;
			}
			if (Joysticks != null)
			{
				for (int i = 0; i < Joysticks.Length; i++)
				{
					Joysticks[i].Remove();
				}
				Joysticks = null;
			}
			if (ProgressBars != null)
			{
				for (int i = 0; i < ProgressBars.Length; i++)
				{
					ProgressBars[i].Remove();
				}
				ProgressBars = null;
			}
		}

		public override void Update(GameTime gameTime)
		{
			// The camera is zeroed while the children update so their positions are read in screen
			// space, and it is restored after the last child.
			Vector3 cameraPos = gameScreen.CameraPos;
			gameScreen.CameraPos = Vector3.Zero;

			base.Update(gameTime);
			foreach (IconComponent c in Icons)
			{
				c.Update(gameTime);
			}
			foreach (TouchJoystickComponent c in Joysticks)
			{
				c.Update(gameTime);
			}
			foreach (SpriteComponent c in ProgressBars)
			{
				c.Update(gameTime);
			}
			foreach (TextDisplayComponent c in Texts)
			{
				c.Update(gameTime);
			}
			foreach (IconListComponent c in IconLists)
			{
				c.Update(gameTime);
			}
			gameScreen.CameraPos = cameraPos;
		}

		public virtual void HandleInput(GameTime gameTime, InputState input)
		{
			// Only icons, joysticks and icon lists receive input; progress bars and texts are only
			// updated and drawn.
			foreach (IconComponent c in Icons)
			{
				c.HandleInput(gameTime, input);
			}
			foreach (TouchJoystickComponent c in Joysticks)
			{
				c.HandleInput(gameTime, input);
			}
			foreach (IconListComponent c in IconLists)
			{
				c.HandleInput(gameTime, input);
			}
		}

		public override void Draw(GameTime gameTime)
		{
			Vector3 cameraPos = gameScreen.CameraPos;
			gameScreen.CameraPos = Vector3.Zero;

			base.Draw(gameTime);
			foreach (IconComponent c in Icons)
			{
				// Icons and joysticks are skipped when they have no sprite or their sprite is
				// inactive; the other kinds always draw.
				if (c.Sprite != null && c.Sprite.IsActive)
				{
					c.Draw(gameTime);
				}
			}
			foreach (TouchJoystickComponent c in Joysticks)
			{
				if (c.Sprite != null && c.Sprite.IsActive)
				{
					c.Draw(gameTime);
				}
			}

			foreach (ProgressBarComponent c in ProgressBars)
			{
				c.Draw(gameTime);
			}
			foreach (TextDisplayComponent c in Texts)
			{
				c.Draw(gameTime);
			}
			foreach (IconListComponent c in IconLists)
			{
				c.Draw(gameTime);
			}
			gameScreen.CameraPos = cameraPos;
		}

		/// <summary>
		/// Walks the store's text entries alongside the Texts array, so index n matches the
		/// component built from that entry. The first matching name wins. The colour changes only
		/// when one is given, and false means no text control has that name.
		/// </summary>
		public bool SetControlText(string controlName, string text, Color? color = null)
		{
			int n = 0;
			foreach (GameUIControl item in gameUIStore.Texts.Values)
			{
				TextDisplayComponent tdc = Texts[n];
				if (item.Name == controlName)
				{
					tdc.Text = text;
					if (color.HasValue)
					{
						tdc.TextColor = color.Value;
					}
					return true;
				}
				n++;
			}
			return false;
		}

		/// <summary>
		/// Uses the same parallel walk as SetControlText, over the progress bars; the progress
		/// value is stored as given.
		/// </summary>
		public bool SetProgress(string controlName, float progress)
		{
			int n = 0;
			foreach (GameUIControl item in gameUIStore.ProgressBars.Values)
			{
				ProgressBarComponent tdc = ProgressBars[n];
				if (item.Name == controlName)
				{
					tdc.Progress = progress;
					return true;
				}
				n++;
			}
			return false;
		}

		/// <summary>
		/// Searches in this order: icons, texts, joysticks, progress bars, icon lists. It returns
		/// the first name match, so a name shared across kinds resolves to the earlier kind, and it
		/// returns null when nothing matches.
		/// </summary>
		public RestorableStateComponent FindControl(string controlName)
		{
			int n = 0;
			foreach (GameUIControl item in gameUIStore.Icons.Values)
			{
				IconComponent tdc = Icons[n];
				if (item.Name == controlName)
				{
					return tdc;
				}
				n++;
			}
			n = 0;
			foreach (GameUIControl item in gameUIStore.Texts.Values)
			{
				TextDisplayComponent tdc = Texts[n];
				if (item.Name == controlName)
				{
					return tdc;
				}
				n++;
			}
			n = 0;
			foreach (GameUIControl item in gameUIStore.Joysticks.Values)
			{
				TouchJoystickComponent tdc = Joysticks[n];
				if (item.Name == controlName)
				{
					return tdc;
				}
				n++;
			}
			n = 0;
			foreach (GameUIControl item in gameUIStore.ProgressBars.Values)
			{
				ProgressBarComponent tdc = ProgressBars[n];
				if (item.Name == controlName)
				{
					return tdc;
				}
				n++;
			}
			n = 0;
			foreach (GameUIControl item in gameUIStore.IconLists.Values)
			{
				IconListComponent tdc = IconLists[n];
				if (item.Name == controlName)
				{
					return tdc;
				}
				n++;
			}
			return null;
		}
	}
}
