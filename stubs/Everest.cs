// Stand-in for the mod loader: modules with their settings, session and save data, its events, custom
// entities, the dependency check, the logger, and the generated hooks under On.Celeste. Written from the
// mod's calls.
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Monocle;
using Microsoft.Xna.Framework;
using P = Celeste.Player;

namespace Celeste.Mod
{
	public class EverestModuleSettings { }
	public class EverestModuleSession { }
	public class EverestModuleSaveData { }

	public class EverestModuleMetadata
	{
		public string Name;
	}

	public enum LogLevel { Verbose }

	public static class Logger
	{
		/// <summary>
		/// Levels are ignored in this stub: Log always writes the message to standard error, while
		/// Everest drops messages below the level set for the tag.
		/// </summary>
		public static void SetLogLevel(string tag, LogLevel level) { }
		public static void Log(string tag, string message) => Console.Error.WriteLine($"[{tag}] {message}");
	}

	public abstract class EverestModule
	{
		private static readonly JsonSerializerOptions json = new() { IncludeFields = true, WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

		public EverestModuleSettings _Settings;
		public EverestModuleSession _Session;
		public EverestModuleSaveData _SaveData;

		public abstract Type SettingsType { get; }
		public abstract Type SessionType { get; }
		public abstract Type SaveDataType { get; }
		public string Name => GetType().Assembly.GetName().Name;

		public abstract void Load();
		public abstract void Unload();

		/// <summary>
		/// Settings and save data are JSON files here, named after the assembly. Everest keeps
		/// module settings and saves as YAML.
		/// </summary>
		public void LoadSettings() => _Settings = (EverestModuleSettings) Read($"Saves/modsettings-{Name}.json", SettingsType);
		public void LoadSaveData(int index) => _SaveData = (EverestModuleSaveData) Read($"Saves/{index}-{Name}.json", SaveDataType);
		public void CreateSession() => _Session = (EverestModuleSession) Activator.CreateInstance(SessionType);
		public byte[] SerializeSaveData(int index) => JsonSerializer.SerializeToUtf8Bytes(_SaveData, SaveDataType, json);

		public void WriteSaveData(int index, byte[] data)
		{
			Directory.CreateDirectory("Saves");
			File.WriteAllBytes($"Saves/{index}-{Name}.json", data);
		}

		private static object Read(string path, Type type) =>
			File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), type, json) : Activator.CreateInstance(type);
	}

	public static class Everest
	{
		public static readonly List<EverestModule> Modules = [];

		public static class Loader
		{
			// True for loaded modules, and for VortexHelper, whose stand-in is always loaded.
			public static bool DependencyLoaded(EverestModuleMetadata dependency) =>
				dependency.Name == "VortexHelper" || Modules.Any(m => m.Name == dependency.Name);
		}

		public static class Events
		{
			public static class Player
			{
				public static event Action<P> OnRegisterStates;
				internal static void RegisterStates(P player) => OnRegisterStates?.Invoke(player);
			}

			public static class Level
			{
				public delegate void CreatePauseMenuButtonsHandler(global::Celeste.Level level, TextMenu menu, bool minimal);
				public static event CreatePauseMenuButtonsHandler OnCreatePauseMenuButtons;
				internal static void CreatePauseMenuButtons(global::Celeste.Level level, TextMenu menu, bool minimal) =>
					OnCreatePauseMenuButtons?.Invoke(level, menu, minimal);
			}
		}
	}
}

namespace Celeste.Mod.Entities
{
	[AttributeUsage(AttributeTargets.Class)]
	public class CustomEntityAttribute(params string[] ids) : Attribute
	{
		public readonly string[] IDs = ids;
	}
}

namespace On.Celeste
{
	using global::Celeste;

	internal static class Chain
	{
		private static readonly Dictionary<Delegate, Delegate> built = [];

		// The handler added last runs first; its orig calls the one added before, and the innermost orig
		// is the stand-in's own body.
		public static T Of<T>(Delegate hooks, T body) where T : Delegate
		{
			if (hooks == null) return body;
			if (built.TryGetValue(hooks, out Delegate chain)) return (T) chain;
			T orig = body;
			foreach (Delegate hook in hooks.GetInvocationList())
			{
				ParameterExpression[] args = typeof(T).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
				orig = Expression.Lambda<T>(Expression.Invoke(Expression.Constant(hook), args.Prepend<Expression>(Expression.Constant(orig))), args).Compile();
			}
			built[hooks] = orig;
			return orig;
		}
	}

	public static class Player
	{
		public delegate void orig_NormalBegin(P self);
		public delegate void hook_NormalBegin(orig_NormalBegin orig, P self);
		public static event hook_NormalBegin NormalBegin;
		internal static void RunNormalBegin(P self) => Chain.Of<orig_NormalBegin>(NormalBegin, p => p.orig_NormalBegin())(self);

		public delegate int orig_NormalUpdate(P self);
		public delegate int hook_NormalUpdate(orig_NormalUpdate orig, P self);
		public static event hook_NormalUpdate NormalUpdate;
		internal static int RunNormalUpdate(P self) => Chain.Of<orig_NormalUpdate>(NormalUpdate, p => p.orig_NormalUpdate())(self);

		public delegate int orig_DashUpdate(P self);
		public delegate int hook_DashUpdate(orig_DashUpdate orig, P self);
		public static event hook_DashUpdate DashUpdate;
		internal static int RunDashUpdate(P self) => Chain.Of<orig_DashUpdate>(DashUpdate, p => p.orig_DashUpdate())(self);

		public delegate int orig_SwimUpdate(P self);
		public delegate int hook_SwimUpdate(orig_SwimUpdate orig, P self);
		public static event hook_SwimUpdate SwimUpdate;
		internal static int RunSwimUpdate(P self) => Chain.Of<orig_SwimUpdate>(SwimUpdate, p => p.orig_SwimUpdate())(self);

		public delegate void orig_UpdateSprite(P self);
		public delegate void hook_UpdateSprite(orig_UpdateSprite orig, P self);
		public static event hook_UpdateSprite UpdateSprite;
		internal static void RunUpdateSprite(P self) => Chain.Of<orig_UpdateSprite>(UpdateSprite, p => p.orig_UpdateSprite())(self);

		public delegate void orig_DashBegin(P self);
		public delegate void hook_DashBegin(orig_DashBegin orig, P self);
		public static event hook_DashBegin DashBegin;
		internal static void RunDashBegin(P self) => Chain.Of<orig_DashBegin>(DashBegin, p => p.orig_DashBegin())(self);

		public delegate bool orig_IsRiding_Solid(P self, global::Celeste.Solid solid);
		public delegate bool hook_IsRiding_Solid(orig_IsRiding_Solid orig, P self, global::Celeste.Solid solid);
		public static event hook_IsRiding_Solid IsRiding_Solid;
		internal static bool RunIsRiding(P self, global::Celeste.Solid solid) =>
			Chain.Of<orig_IsRiding_Solid>(IsRiding_Solid, (p, s) => p.orig_IsRiding(s))(self, solid);

		public delegate bool orig_IsRiding_JumpThru(P self, JumpThru jumpThru);
		public delegate bool hook_IsRiding_JumpThru(orig_IsRiding_JumpThru orig, P self, JumpThru jumpThru);
		public static event hook_IsRiding_JumpThru IsRiding_JumpThru;
		internal static bool RunIsRiding(P self, JumpThru jumpThru) =>
			Chain.Of<orig_IsRiding_JumpThru>(IsRiding_JumpThru, (p, j) => p.orig_IsRiding(j))(self, jumpThru);

		public delegate PlayerDeadBody orig_Die(P self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
		public delegate PlayerDeadBody hook_Die(orig_Die orig, P self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
		public static event hook_Die Die;
		internal static PlayerDeadBody RunDie(P self, Vector2 direction, bool evenIfInvincible, bool register) =>
			Chain.Of<orig_Die>(Die, (p, d, e, r) => p.orig_Die(d, e, r))(self, direction, evenIfInvincible, register);
	}

	public static class ClimbBlocker
	{
		public delegate bool orig_Check_Scene_Entity(Scene scene, Entity entity);
		public delegate bool hook_Check_Scene_Entity(orig_Check_Scene_Entity orig, Scene scene, Entity entity);
		public static event hook_Check_Scene_Entity Check_Scene_Entity;
		internal static bool RunCheck(Scene scene, Entity entity) =>
			Chain.Of<orig_Check_Scene_Entity>(Check_Scene_Entity, global::Celeste.ClimbBlocker.orig_Check)(scene, entity);
	}

	public static class Solid
	{
		public delegate P orig_GetPlayerClimbing(global::Celeste.Solid self);
		public delegate P hook_GetPlayerClimbing(orig_GetPlayerClimbing orig, global::Celeste.Solid self);
		public static event hook_GetPlayerClimbing GetPlayerClimbing;
		internal static P Run(global::Celeste.Solid self) => Chain.Of<orig_GetPlayerClimbing>(GetPlayerClimbing, s => s.orig_GetPlayerClimbing())(self);
	}

	public static class BounceBlock
	{
		public delegate P orig_WindUpPlayerCheck(global::Celeste.BounceBlock self);
		public delegate P hook_WindUpPlayerCheck(orig_WindUpPlayerCheck orig, global::Celeste.BounceBlock self);
		public static event hook_WindUpPlayerCheck WindUpPlayerCheck;
		internal static P Run(global::Celeste.BounceBlock self) => Chain.Of<orig_WindUpPlayerCheck>(WindUpPlayerCheck, b => b.orig_WindUpPlayerCheck())(self);
	}

	public static class Cloud
	{
		public delegate void orig_Update(global::Celeste.Cloud self);
		public delegate void hook_Update(orig_Update orig, global::Celeste.Cloud self);
		public static event hook_Update Update;
		internal static void Run(global::Celeste.Cloud self) => Chain.Of<orig_Update>(Update, c => c.orig_Update())(self);
	}

	public static class FakeWall
	{
		public delegate void orig_Awake(global::Celeste.FakeWall self, Scene scene);
		public delegate void hook_Awake(orig_Awake orig, global::Celeste.FakeWall self, Scene scene);
		public static event hook_Awake Awake;
		/// <summary>
		/// The innermost orig is empty in this stub, so with no hooks the entity's Awake does
		/// nothing at all. The game's own Awake work for these four entities, base call included,
		/// never runs here.
		/// </summary>
		internal static void Run(global::Celeste.FakeWall self, Scene scene) => Chain.Of<orig_Awake>(Awake, (e, s) => { })(self, scene);
	}

	public static class HeartGem
	{
		public delegate void orig_Awake(global::Celeste.HeartGem self, Scene scene);
		public delegate void hook_Awake(orig_Awake orig, global::Celeste.HeartGem self, Scene scene);
		public static event hook_Awake Awake;
		internal static void Run(global::Celeste.HeartGem self, Scene scene) => Chain.Of<orig_Awake>(Awake, (e, s) => { })(self, scene);
	}

	public static class FakeHeart
	{
		public delegate void orig_Awake(global::Celeste.FakeHeart self, Scene scene);
		public delegate void hook_Awake(orig_Awake orig, global::Celeste.FakeHeart self, Scene scene);
		public static event hook_Awake Awake;
		internal static void Run(global::Celeste.FakeHeart self, Scene scene) => Chain.Of<orig_Awake>(Awake, (e, s) => { })(self, scene);
	}

	public static class Seeker
	{
		public delegate void orig_Awake(global::Celeste.Seeker self, Scene scene);
		public delegate void hook_Awake(orig_Awake orig, global::Celeste.Seeker self, Scene scene);
		public static event hook_Awake Awake;
		internal static void Run(global::Celeste.Seeker self, Scene scene) => Chain.Of<orig_Awake>(Awake, (e, s) => { })(self, scene);
	}

	public static class Refill
	{
		public delegate void orig_OnPlayer(global::Celeste.Refill self, P player);
		public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.Refill self, P player);
		public static event hook_OnPlayer OnPlayer;
		internal static void Run(global::Celeste.Refill self, P player) => Chain.Of<orig_OnPlayer>(OnPlayer, (r, p) => r.orig_OnPlayer(p))(self, player);
	}

	public static class SpeedrunTimerDisplay
	{
		public delegate void orig_Render(global::Celeste.SpeedrunTimerDisplay self);
		public delegate void hook_Render(orig_Render orig, global::Celeste.SpeedrunTimerDisplay self);
		public static event hook_Render Render;
		internal static void Run(global::Celeste.SpeedrunTimerDisplay self) => Chain.Of<orig_Render>(Render, d => d.orig_Render())(self);
	}

	public static class TotalStrawberriesDisplay
	{
		public delegate void orig_Update(global::Celeste.TotalStrawberriesDisplay self);
		public delegate void hook_Update(orig_Update orig, global::Celeste.TotalStrawberriesDisplay self);
		public static event hook_Update Update;
		internal static void Run(global::Celeste.TotalStrawberriesDisplay self) => Chain.Of<orig_Update>(Update, d => d.orig_Update())(self);
	}

	public static class Level
	{
		public delegate void orig_Pause(global::Celeste.Level self, int startIndex, bool minimal, bool quickReset);
		public delegate void hook_Pause(orig_Pause orig, global::Celeste.Level self, int startIndex, bool minimal, bool quickReset);
		public static event hook_Pause Pause;
		internal static void Run(global::Celeste.Level self, int startIndex, bool minimal, bool quickReset) =>
			Chain.Of<orig_Pause>(Pause, (l, i, m, q) => l.orig_Pause(i, m, q))(self, startIndex, minimal, quickReset);
	}
}
