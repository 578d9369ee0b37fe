/*
 * Timed room flag built on the summit checkpoint. The clock stays locked until the player leaves
 * the respawn point or moves, starts on the first movement, dash or grab, and then adds 17 ms per
 * frame while recording a ghost. Touching the flag stops it with a sub-frame correction, awards
 * one strawberry per beaten medal time, stores the personal best time and ghost, and plays an
 * unlock animation. Static hooks redraw the speedrun timer, pin the strawberry counter, and turn
 * pause quick resets and deaths into instant room reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using System.Linq;

namespace Celeste.Mod.Linja
{
	[Tracked]
	[CustomEntity("Linja/TimerFlag")]
	public class Timer : SummitCheckpoint
	{
		/// <summary>
		/// Per-frame time step in milliseconds, also used as the number of sub-steps when refining
		/// the finish time.
		/// </summary>
		const int interval = 17; //16.66ms = 60fps, rounded up

		int time;
		/// <summary>
		/// True until the player first leaves the exact respawn position or gains speed; it never
		/// becomes true again afterwards.
		/// </summary>
		bool locked;
		bool started;
		bool done;
		TalkComponent interactor;

		Ghost ghost;

		/// <summary>
		/// Bronze, silver, gold and author times in milliseconds, in medalNames order; a time
		/// missing from map data stays 0.
		/// </summary>
		int[] medalTimes;
		/// <summary>
		/// Five slots, so index 4, reached when all four medals are beaten, stays empty and falls
		/// back to the PB ghost.
		/// </summary>
		string[] ghostStrings;

		string unlockText;
		Color unlockColor;
		/// <summary>
		/// Runs from 0 to 1 over about one second per unlock; Render uses it to shrink the text.
		/// </summary>
		float unlockLerp;

		public Timer(EntityData data, Vector2 offset) : base(data, offset)
		{
			this.locked = true;
			this.medalTimes = new int[4];
			this.ghostStrings = new string[]{"", "", "", "", ""};

			for (int i = 0; i < 4; i++)
			{
				// Seconds from map data rounded to whole milliseconds, e.g. 12.3456 becomes 12346.
				this.medalTimes[i] = (int) (data.Float(medalNames[i].ToLower()+"Time", 0) * 1000 + 0.5);
				this.ghostStrings[i] = data.Attr(medalNames[i].ToLower()+"Ghost", "");
			}

			this.Add(new PlayerCollider(this.OnPlayer, null, null));
			this.Add(interactor = new TalkComponent(new Rectangle(-16, -8, 32, 32), new Vector2(0.0f, -8.0f), this.OnTalk));
			this.Add(new PlayerCollider(this.OnPlayer, null, null));
			this.Depth = -13000 - 1;
		}

		public override void Added(Scene scene)
		{
			base.Added(scene);
			if (!(scene is Level)) return;

			//setup ghost
			this.ghost = new Ghost(this.respawn);
			string key = getKey(scene as Level);
			string str = "";

			// Author takes the author ghost. NextMedal counts the medals the saved PB already
			// beats and takes the ghost of the next one, e.g. a PB beating bronze and silver picks
			// the gold ghost. Other modes leave str empty.
			switch (Main.Settings.GhostMode)
			{
				case GhostModes.Author:
					str = ghostStrings[3];
					break;
				case GhostModes.NextMedal:
					int pb = Main.SaveData.PBs.GetValueOrDefault(key, 999999);
					str = ghostStrings[medalTimes.Count(medalTime => pb <= medalTime)];
					break;
			}

			// Any mode except Off falls back to the stored PB ghost when no medal ghost was
			// chosen.
			if (Main.Settings.GhostMode != GhostModes.Off && str == "")
			{
				str = Main.SaveData.PBGhosts.GetValueOrDefault(key, "");
			}

			this.ghost.Replay = System.Convert.FromBase64String(str);
			scene.Add(this.ghost);
		}

		public override void Update()
		{
			// The talk prompt shows only once the run is finished.
			if (interactor.UI is not null)
			{
				interactor.UI.Visible = done;
			}
			// Only the components are updated; the base class Update is not called.
			this.Components.Update();
			Player player = this.Scene.Tracker.GetEntity<Player>();
			if (player == null || player.Dead) return;
			// The AND keeps the lock released once the player has left the exact respawn point or
			// moved.
			this.locked = this.locked && (player.ExactPosition != this.respawn || player.Speed != Vector2.Zero);

			if (this.locked) return;
			if (!this.started)
			{
				// Any speed, a dash, or holding grab in the normal state starts the run; the ghost
				// is shown only if its replay has data.
				if (player.Speed != Vector2.Zero || player.StateMachine.State == Player.StDash || (player.StateMachine.State == Player.StNormal && Input.GrabCheck))
				{
					this.started = true;
					ghost.Visible = ghost.Replay.Length > 0;
				}
			}
			// Time and recording stop once done, but the ghost keeps playing.
			if (this.started && !this.done)
			{
				time += interval;
				ghost.RecordFrame(player);
			}
			if (this.started)
			{
				ghost.PlayFrame();
			}
		}

		public override void Render()
		{
			// Each call toggles the HUD tag, so alternate calls take the world branch (checkpoint
			// sprite) and the HUD branch (unlock text).
			if (this.Tag == 0)
			{
				base.Render();
			}
			else if (unlockText != null)
			{
				float fontFaceSize = Dialog.Languages["english"].FontFaceSize;
				PixelFontSize font = Dialog.Languages["english"].Font.Get(fontFaceSize);
				// Scale falls from 6 at lerp 0 to 1.5 at lerp 1.
				float scale = 1.5f * (float) Math.Pow(4, 1f - unlockLerp);
				font.DrawOutline(unlockText, new Vector2(960f, 480f), new Vector2(0.5f, 1f), Vector2.One * scale, unlockColor, 2f, Color.Black);
			}
			this.Tag ^= Tags.HUD;
		}

		public static void Load()
		{
			On.Celeste.SpeedrunTimerDisplay.Render += OnRenderTimer;
			On.Celeste.TotalStrawberriesDisplay.Update += OnStrawberryUpdate;
			On.Celeste.Level.Pause += OnPause;
			On.Celeste.Player.Die += OnDeath;
		}

		public static void Unload()
		{
			On.Celeste.SpeedrunTimerDisplay.Render -= OnRenderTimer;
			On.Celeste.TotalStrawberriesDisplay.Update -= OnStrawberryUpdate;
			On.Celeste.Level.Pause -= OnPause;
			On.Celeste.Player.Die -= OnDeath;
		}

		/// <summary>
		/// Off never allows it, TimedRoomsOnly needs a Timer in the room, and On falls through;
		/// carrying a golden strawberry blocks it in every mode.
		/// </summary>
		public static bool CanQuickRestart(Player player)
		{
			switch (Main.Settings.EnableQuickRestart)
			{
				case QuickRestartModes.Off:
					return false;
				case QuickRestartModes.TimedRoomsOnly:
					if (player.SceneAs<Level>().Tracker.GetEntity<Timer>() == null)
					{
						return false;
					}
					break;
			}
			foreach (Follower follower in player.Leader.Followers)
			{
				if ((follower.Entity as Strawberry)?.Golden == true) return false;
			}
			return true;
		}

		/// <summary>
		/// Marks the player dead and removes it from the level before reloading the room.
		/// </summary>
		public static void QuickRestart(Level level, Player player)
		{
			if (player != null)
			{
				player.Dead = true;
				level.Remove(player);
			}
			level.Reload();
		}

	    public static void OnPause(On.Celeste.Level.orig_Pause orig, Level level, int startIndex, bool minimal, bool quickReset)
	    {
			Player player = level.Tracker.GetEntity<Player>();
			// Only a quick reset request is replaced by a reload; ordinary pauses, and rooms where
			// quick restart is not allowed, use the original pause.
			if (player != null && CanQuickRestart(player) && quickReset)
			{
				Timer.QuickRestart(level, player);
				return;
			}
			orig(level, startIndex, minimal, quickReset);
		}

	    public static PlayerDeadBody OnDeath(On.Celeste.Player.orig_Die orig, Player player, Vector2 direction, bool evenIfInvincible, bool registerInStats)
	    {
			// Plays the death effects itself and schedules the reload for the end of the frame,
			// returning null without running the original death. With the invincibility assist on,
			// the original path runs.
			if (CanQuickRestart(player) && !SaveData.Instance.Assists.Invincible)
			{
				Level level = player.SceneAs<Level>();

				Entity fx = new Entity(player.Position - Vector2.UnitY * 5);
				fx.Add(new DeathEffect(player.Hair.Color, player.Center - player.Position));
				level.Add(fx);

				level.Displacement.AddBurst(fx.Position, 0.3f, 0f, 80f, 1f, null, null);
				level.Shake(0.3f);
				Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
				Audio.Play("event:/char/madeline/predeath", fx.Position);
				level.OnEndOfFrame += () => Timer.QuickRestart(level, player);

				return null;
			}
			return orig(player, direction, evenIfInvincible, registerInStats);
		}

	    /// <summary>
	    /// Once finished, talking teleports the player to the next room in map data order at the
	    /// end of the frame; in the last room the index is clamped, so the player returns to the
	    /// same room.
	    /// </summary>
	    private void OnTalk(Player player)
	    {
			if (!this.done) return;

			Level level = SceneAs<Level>();
			List<string> levels = level.Session.MapData.Levels.Select(data => data.Name).ToList();
			int index = levels.IndexOf(level.Session.Level);
			string next = levels[Math.Min(index + 1, levels.Count - 1)];
			player.Scene.OnEndOfFrame += () => level.TeleportTo(player, next, Player.IntroTypes.Respawn , null);
}
		public static void DrawTime(float y, string prefix, double ms, Color color, float scale)
	    {
			PixelFont font = Dialog.Languages["english"].Font;
			float fontFaceSize = Dialog.Languages["english"].FontFaceSize;

			float cachedScale = scale;
			float x = 32f;

			TimeSpan t = TimeSpan.FromMilliseconds(ms);
			// Under a minute the format is ss.fff, otherwise mm:ss.fff, e.g. 75250 ms gives
			// 01:15.250; the hours component is not shown.
			string text = t.ToString(t.TotalMinutes < 1 ? "ss\\.fff" : "mm\\:ss\\.fff");

			font.DrawOutline(fontFaceSize, prefix, new Vector2(x, y), new Vector2(0.0f, 1f),
				Vector2.One * scale, color, 2f, Color.Black);

			x += font.Get(fontFaceSize).Measure(prefix).X * scale;

			for (int i = 0; i < text.Length; ++i)
			{
				char c = text[i];
				// From the decimal point on, characters are raised by 5 units at the current scale
				// and drawn at 70% size.
				if (c == '.')
				{
					y -= 5 * scale;
					scale = cachedScale * 0.7f;
				}
				// Each character advances by the display's fixed digit or separator width plus 4,
				// scaled, and is centred in that slot.
				float characterWidth = (((c == ':' || c == '.') ? SpeedrunTimerDisplay.spacerWidth : SpeedrunTimerDisplay.numberWidth) + 4f) * scale;

				font.DrawOutline(fontFaceSize, c.ToString(), new Vector2(x + characterWidth / 2f, y), new Vector2(0.5f, 1f),
					Vector2.One * scale, color, 2f, Color.Black);

				x += characterWidth;
			}	
		}

	    private static void OnRenderTimer(On.Celeste.SpeedrunTimerDisplay.orig_Render orig, SpeedrunTimerDisplay timer)
	    {
			Level level = timer.SceneAs<Level>();
			Timer custom = level.Tracker.GetEntity<Timer>();
			// The original timer draws unless this room has a Timer that has started or holds
			// time, or the speedrun clock setting is Off.
			if (custom == null || !(custom.started || custom.time != 0 || Settings.Instance.SpeedrunClock == SpeedrunType.Off))
			{
				orig(timer);
				return;
			}

			int height = 38;
			int j = 0;

			timer.bg.Draw(new Vector2(32.0f, timer.Y));
			DrawTime(timer.Y+44, "", custom.time, Color.White, 1.0f);

			string key = getKey(level);
			if (Main.SaveData.PBs.ContainsKey(key))
			{
				int PB = Main.SaveData.PBs[key];
				timer.bg.Draw(new Vector2(32.0f, timer.Y+height), Vector2.Zero, Color.White, 0.6f);

				DrawTime(timer.Y + height + 29, "PB: ", PB, Color.White * 0.6f, 0.6f);
				height += 23;

				// Skips the medals the PB already beats, so the next row shows the first unbeaten
				// medal; with no PB, j stays 0 and bronze is shown.
				for (; j < 4 && PB <= custom.medalTimes[j]; j++);
			}

			// No medal row is drawn once all four medals are beaten.
			if (j < 4)
			{
				timer.bg.Draw(new Vector2(32.0f, timer.Y+height), Vector2.Zero, Color.White, 0.7f);

				DrawTime(timer.Y + height + 32, medalNames[j] + ": ", custom.medalTimes[j], medalColors[j], 0.6f);
				height += 27;
			}

			// Fills the 32-unit strip left of the backgrounds over the combined height of the rows
			// drawn.
			Draw.Rect(0f, timer.Y, 32f, height, Color.Black);
		}

		static Color[] medalColors = new Color[]{new Color(205,127,50), Color.Silver, Color.Gold, new Color(15, 127, 57)};
		static string[] medalNames = new string[]{"Bronze", "Silver", "Gold", "Author"};

		public IEnumerator MedalCoroutine(Player player, int medals, int oldMedals)
		{
			bool pb;
			// A new PB without a new medal still plays one unlock: with no medals it plays index
			// 0, otherwise it replays the highest medal held, and pb switches the text to New PB.
			if (pb = (medals == oldMedals))
			{
				if (medals == 0) medals++;
				else oldMedals--;
			}

			for (int i = oldMedals; i < medals; i++)
			{
				// The i-th character of 1356 picks the sound suffix, e.g. gold at index 2 plays
				// gem_unlock_5.
				Audio.Play("event:/game/07_summit/gem_unlock_" + "1356"[i]);

                // One exclamation mark per medal rank, e.g. three for gold.
                unlockText = (pb ? "New PB" : medalNames[i] + " medal obtained") + new string('!', i + 1);
				unlockColor = medalColors[i];

				Scene.Add(new StrawberryPoints(player.Position - 16 * Vector2.UnitY, pb, i, i == 3));

				Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);

				// Approach advances the lerp by frame time, so each unlock animates for about one
				// second and then holds for half a second.
				for (unlockLerp = 0; unlockLerp != 1; unlockLerp = Calc.Approach(unlockLerp, 1, Engine.DeltaTime))
				{
					yield return null;
	            }
				yield return 0.5f;
			}

			// The text clears 1.5 seconds after the last unlock.
			yield return 1.5f;
			this.unlockText = null;
        }

	    /// <summary>
	    /// Key shared by PBs and PBGhosts. It throws when not inside a level, so the commands fail
	    /// with a message.
	    /// </summary>
	    public static string getKey(Level level)
	    {
			if (level == null)
			{
				throw new Exception("This command must be used from inside a map.");
			}
			return level.Session.Area.GetSID() + "!" + level.Session.Level;
		}

		/// <summary>
		/// Uses the ID of the medal-th non-golden strawberry in the room; when there are too few,
		/// it builds an ID from the room name and the medal index.
		/// </summary>
		private static EntityID berryID(Level level, int medal)
		{
			List<Strawberry> berries = level.Entities.FindAll<Strawberry>().Where(berry => !berry.Golden).ToList();
			if (berries.Count <= medal)
			{
				return new EntityID(level.Session.Level, medal);
			}
			return berries[medal].ID;
		}

		private void OnPlayer(Player player)
		{
			// Finishes only once, only while unlocked, and only after time has been counted.
			if (!this.done && !this.locked && this.time > 0)
			{
				this.done = true;
				// Steps the player back along one frame's motion in 17 parts of about a
				// millisecond each. The time first gains a full interval, then loses 1 ms per step
				// while the player still overlaps the flag, e.g. at 1000 ms, overlap ending on the
				// sixth step gives 1017 - 5 = 1012. The player stays at the first non-overlapping
				// position.
				Vector2 add = -player.Speed * Engine.DeltaTime / interval;

				this.time += interval;
				for (int i = 1; i <= interval; i++)
				{
					player.MoveV(add.Y);
					player.MoveH(add.X);

					if (!this.CollideCheck(player))
					{
						break;
					}
					this.time--;
				}

				Level level = this.SceneAs<Level>();

				// Counts the medal times this time meets or beats; that many berries are added to
				// the session.
				int medals = this.medalTimes.Count(medalTime => this.time <= medalTime);

				for (int i = 0; i < medals; i++)
				{
					level.Session.Strawberries.Add(berryID(level, i));
				}
				string key = level.Session.Area.GetSID() + "!" + level.Session.Level;
				// Without a saved PB, 999999 ms is compared, so any shorter run becomes the PB.
				int oldPB = Main.SaveData.PBs.GetValueOrDefault(key, 999999);
				// Only a strictly faster run updates the PB and ghost, adds save-file strawberries
				// for newly beaten medals, writes the save data and starts the unlock animation.
				if (time < oldPB)
				{
					Main.SaveData.PBs[key] = time;
					Main.SaveData.PBGhosts[key] = System.Convert.ToBase64String(this.ghost.Recording.ToArray());

					int oldMedals = this.medalTimes.Count(medalTime => oldPB <= medalTime);
					for (int i = oldMedals; i < medals; i++)
					{
						SaveData.Instance.AddStrawberry(berryID(level, i), false);
					}

					Main.Instance.WriteSaveData(SaveData.Instance.FileSlot, Main.Instance.SerializeSaveData(SaveData.Instance.FileSlot));

					Add(new Coroutine(this.MedalCoroutine(player, medals, oldMedals), true));
				}


				this.Activated = true;

				level.Displacement.AddBurst(this.Position, 0.5f, 4f, 24f, 0.5f, null, null);
				this.Scene.Add(new SummitCheckpoint.ConfettiRenderer(this.Position));
				Audio.Play("event:/game/07_summit/checkpoint_confetti", this.Position);
			}
		}

		/// <summary>
		/// In rooms with a Timer, the strawberry counter is held at height 196 after its own
		/// update.
		/// </summary>
		static void OnStrawberryUpdate(On.Celeste.TotalStrawberriesDisplay.orig_Update orig, TotalStrawberriesDisplay strawb)
		{
			orig(strawb);
			if (strawb.Scene.Tracker.GetEntity<Timer>() != null)
			{
				strawb.Y = 196f;
			}
	    }

		/// <summary>
		/// Removes the room's PB and takes back the four medal strawberries from the session, save
		/// stats, HUD counter and global stats, plus the session's old stats when present, then
		/// writes the save data.
		/// </summary>
		[Command("linja-clear-pb", "delete your PB for the current room")]
		public static void LinjaClearPB()
		{
			Level level = Engine.Scene as Level;

			Main.SaveData.PBs.Remove(getKey(level));

			AreaKey area = level.Session.Area;
			AreaModeStats modeStats = SaveData.Instance.Areas_Safe[area.ID].Modes[(int) area.Mode];
			AreaModeStats modeStatsOld = level.Session.OldStats.Modes[(int) area.Mode];

			for (int i = 0; i < 4; i++)
			{
				EntityID berry = berryID(level, i);
				if (modeStats.Strawberries.Contains(berry))
				{
					level.Session.Strawberries.Remove(berry);
					modeStats.Strawberries.Remove(berry);
					modeStats.TotalStrawberries--;
					SaveData.Instance.TotalStrawberries_Safe--;
					level.strawberriesDisplay.strawberries.amount--;
					level.strawberriesDisplay.strawberries.UpdateStrings();
					Stats.Increment(Stat.STRAWBERRIES, -1);
				}
				if (modeStatsOld != null && modeStatsOld.Strawberries.Contains(berry))
				{
					modeStatsOld.Strawberries.Remove(berry);
					modeStatsOld.TotalStrawberries--;
				}
			}
			Main.Instance.WriteSaveData(SaveData.Instance.FileSlot, Main.Instance.SerializeSaveData(SaveData.Instance.FileSlot));
		}

		[Command("linja-copy-ghost", "copy your PB ghost to clipboard.")]
		public static void LinjaCopyGhost()
		{
			string ghost = null;
			Timer timer = Engine.Scene.Tracker.GetEntity<Timer>();
			// A finished run in this room is copied in preference to the saved PB ghost, even if
			// the run was slower.
			if (timer != null && timer.done)
			{
				ghost = System.Convert.ToBase64String(timer.ghost.Recording.ToArray());
			}
			if (ghost == null)
			{	
				ghost = Main.SaveData.PBGhosts.GetValueOrDefault(getKey(Engine.Scene as Level));
			}
			if (ghost != null)
			{
				TextInput.SetClipboardText(ghost);
				Engine.Commands.Log("Copied ghost to clipboard!");
			}
			else
			{
				Engine.Commands.Log("No ghost found for the current room.");
			}
		}
	}
}
