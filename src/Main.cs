/*
 * Declares the mod's user settings, its per-session grapple state and its saved personal bests,
 * plus the module that exposes them through static accessors. On load the module hooks each
 * feature class, and on unload it unhooks them. ParseSurfaceList turns a semicolon list of surface
 * numbers into a bitmask, which the grapple trigger and the linja-set command write to the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;


namespace Celeste.Mod.Linja
{
	public enum QuickRestartModes
	{
		Off,
		TimedRoomsOnly,
		On,
	}

	public enum GhostModes
	{
		Off,
		CurrentMedal,
		NextMedal,
		PB, // Refers to the player's personal best run
		Author,
	}

	public class LinjaSettings : EverestModuleSettings
	{
		public QuickRestartModes EnableQuickRestart {get; set;} = QuickRestartModes.TimedRoomsOnly;

		public GhostModes GhostMode {get; set;} = GhostModes.NextMedal;
	}

	public class LinjaSession : EverestModuleSession
	{
		public bool EnableGrapple {get; set;}
		/// <summary>
		/// Bitmask in the same layout ParseSurfaceList builds, one bit per surface number.
		/// </summary>
		public ulong NonGrapSurfaces {get; set;} = 0x10000000180;
		public bool ExtraJump = true;
	}

	public class LinjaSaveData : EverestModuleSaveData
	{
		/// <summary>
		/// Keyed by Timer.getKey (area SID, '!', room name); PBs holds times in milliseconds and
		/// PBGhosts the matching ghost recording as Base64.
		/// </summary>
		public Dictionary<string, int> PBs = [];
		public Dictionary<string, string> PBGhosts = [];
	}

	public class Main : EverestModule
	{
		public static Main Instance;

		public override Type SettingsType => typeof(LinjaSettings);
		public override Type SessionType => typeof(LinjaSession);
		public override Type SaveDataType => typeof(LinjaSaveData);

		public static LinjaSettings Settings => (LinjaSettings) Instance._Settings;
		public static LinjaSession Session => (LinjaSession) Instance._Session;
		public static LinjaSaveData SaveData => (LinjaSaveData) Instance._SaveData;

		public Main()
		{
			Instance = this;
		}

		public static void Log(string arg)
		{
			Logger.Log("Linja", arg);
		}

		public override void Load()
		{
			Logger.SetLogLevel("Linja", LogLevel.Verbose);
			Hint.Load();
			Hook.Load();
			Timer.Load();
			SandRefill.Load();
		}

		public override void Unload()
		{
			Hint.Unload();
			Hook.Unload();
			Timer.Unload();
			SandRefill.Unload();
		}

		/// <summary>
		/// Sets bit n for each number n in the list, e.g. "1;3" gives binary 1010 = 10. Empty
		/// entries are skipped, so an empty list gives 0. Non-numeric entries make int.Parse throw,
		/// and C# masks the shift count to six bits, so 64 sets bit 0.
		/// </summary>
		public static ulong ParseSurfaceList(string list)
		{
			ulong surfaces = 0x0;
			foreach(string str in list.Split(';', StringSplitOptions.RemoveEmptyEntries))
			{
				surfaces |= 1UL << int.Parse(str);
			}
			return surfaces;
		}

		/// <summary>
		/// Writes straight to the session, overriding any value a trigger has set, until something
		/// else writes it again.
		/// </summary>
		[Command("linja-set", "change linja settings. \nlinja-set <enable> <nongrap surfaces> <extra jump>")]
		public static void LinjaSet(bool enable = true, string nongrap = "7;8;40", bool extraJump = true)
		{
			Session.EnableGrapple = enable;
			Session.NonGrapSurfaces = ParseSurfaceList(nongrap);
			Session.ExtraJump = extraJump;
		}
	}
}
