// Stand-in for the game's level, session, map file, save data, HUD displays, pause menu, dialog and
// input, written from the mod's calls. Rooms load one at a time from the plain-text map file.
using System.Globalization;
using System.Reflection;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class Level : Scene
{
	public Session Session;
	public bool Paused, Transitioning, InCutscene, InSpace;
	public Vector2 Wind;
	public Rectangle Bounds;
	public TextMenu PauseMenu;
	public TotalStrawberriesDisplay strawberriesDisplay;
	public readonly DisplacementRenderer Displacement = new();

	// A new map gets a new session for each module.
	public static Level LoadMap(string path)
	{
		foreach (EverestModule module in Everest.Modules) module.CreateSession();
		Level level = new() { Session = new Session(MapData.Load(path)) };
		Engine.Scene = level;
		level.LoadLevel();
		return level;
	}

	public void LoadLevel()
	{
		foreach (Entity e in Entities.ToArray()) e.Removed(this);
		Entities.Clear();
		Adding.Clear();
		Removing.Clear();
		LevelData room = Session.LevelData;
		SolidTiles tiles = new(room, Session.MapData);
		Bounds = new Rectangle(0, 0, (int) tiles.Collider.Width, (int) tiles.Collider.Height);
		Session.RespawnPoint = room.Entities.First(e => e.Name == "player").Position;
		Add(new Player(Session.RespawnPoint.Value, PlayerSpriteMode.Madeline));
		Add(tiles);
		Add(new SpeedrunTimerDisplay());
		Add(strawberriesDisplay = new TotalStrawberriesDisplay());
		Dictionary<string, Type> types = Everest.Modules.Select(m => m.GetType().Assembly).Append(typeof(Level).Assembly)
			.SelectMany(a => a.GetTypes()).SelectMany(t => (t.GetCustomAttribute<CustomEntityAttribute>()?.IDs ?? []).Select(id => (id, t)))
			.ToDictionary(p => p.id, p => p.t);
		foreach (EntityData data in room.Entities)
		{
			if (data.Name != "player" && !Session.DoNotLoad.Contains(data.EntityID))
				Add((Entity) Activator.CreateInstance(types[data.Name], data, Vector2.Zero));
		}
		UpdateLists();
	}

	public override void Update()
	{
		if (Paused) return;
		Session.Time += TimeSpan.TicksPerSecond / 60;
		base.Update();
	}

	// Before-render hooks, then the entities without the HUD tag, then those with it.
	public void Render()
	{
		PixelFont.Rows.Clear();
		foreach (Component hook in Tracker.GetComponents<BeforeRenderHook>())
			if (hook.Entity.Visible) ((BeforeRenderHook) hook).Callback();
		foreach (Entity e in Entities.ToArray()) if (e.Visible && (e.Tag & Tags.HUD) == 0) e.Render();
		foreach (Entity e in Entities.ToArray()) if (e.Visible && (e.Tag & Tags.HUD) != 0) e.Render();
	}

	public void Reload() => LoadLevel();

	public void TeleportTo(Player player, string nextLevel, Player.IntroTypes introType, Vector2? nearestSpawn)
	{
		// introType and nearestSpawn are ignored. The room reloads from scratch and the player
		// always starts at its player line, while the game uses them to place the player and play
		// the entry.
		Session.Level = nextLevel;
		LoadLevel();
	}

	public void Pause(int startIndex = 0, bool minimal = false, bool quickReset = false) => On.Celeste.Level.Run(this, startIndex, minimal, quickReset);

	public void orig_Pause(int startIndex, bool minimal, bool quickReset)
	{
		Paused = true;
		PauseMenu = new TextMenu();
		PauseMenu.Add(new TextMenu.Button("Resume").Pressed(Unpause));
		PauseMenu.Add(new TextMenu.Button("Retry").Pressed(() => {
			Unpause();
			Tracker.GetEntity<Player>()?.Die(Vector2.Zero, true);
		}));
		PauseMenu.Add(new TextMenu.Button("Options"));
		PauseMenu.Add(new TextMenu.Button("Save & Quit"));
		Everest.Events.Level.CreatePauseMenuButtons(this, PauseMenu, minimal);
	}

	public void Unpause()
	{
		Paused = false;
		PauseMenu = null;
	}

	public bool IsInBounds(Vector2 position, float threshold) =>
		position.X >= Bounds.Left - threshold && position.X <= Bounds.Right + threshold &&
		position.Y >= Bounds.Top - threshold && position.Y <= Bounds.Bottom + threshold;

	/// <summary>
	/// Does nothing in this stub, while the game's Shake shakes the camera for the given time.
	/// </summary>
	public void Shake(float time) { }
}

public class Session
{
	public AreaKey Area;
	public MapData MapData;
	public string Level;
	public Vector2? RespawnPoint;
	public long Time;
	public AreaStats OldStats;
	public readonly HashSet<EntityID> DoNotLoad = [], Strawberries = [];

	public Session(MapData map)
	{
		(MapData, Level, Area) = (map, map.Levels[0].Name, new AreaKey { SID = map.SID });
		OldStats = SaveData.Instance.Areas_Safe[Area.ID].Clone();
		SaveData.Instance.CurrentSession = this;
	}

	public LevelData LevelData => MapData.Levels.First(l => l.Name == Level);
}

public enum AreaMode { Normal }

public struct AreaKey
{
	public int ID;
	public AreaMode Mode;
	public string SID;
	public readonly string GetSID() => SID;
}

public record struct EntityID(string Level, int ID);

public class MapData
{
	public string SID;
	public readonly List<LevelData> Levels = [];
	public readonly Dictionary<char, int> SurfaceIndex = [];

	// The map file: `tile C N`, `dialog KEY text`, `room NAME` followed by its tile rows up to a blank
	// line, and entity lines `name x y key=value...`; `#` starts a comment outside the rows.
	public static MapData Load(string path)
	{
		MapData map = new() { SID = Path.GetFileNameWithoutExtension(path) };
		LevelData room = null;
		bool rows = false;
		int number = 0;
		foreach (string line in File.ReadLines(path).Select(l => l.Trim()))
		{
			number++;
			if (rows && line != "") room.Tiles.Add(line);
			rows = rows && line != "";
			if (rows || line == "" || line.StartsWith('#')) continue;
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			switch (words[0])
			{
				case "tile": map.SurfaceIndex[words[1][0]] = int.Parse(words[2]); break;
				case "dialog": Dialog.Entries[words[1]] = string.Join(' ', words.Skip(2)); break;
				case "room": map.Levels.Add(room = new LevelData { Name = words[1] }); rows = true; break;
				default: room.Entities.Add(new EntityData(words, room, number)); break;
			}
		}
		return map;
	}
}

public class LevelData
{
	public string Name;
	public readonly List<string> Tiles = [];
	public readonly List<EntityData> Entities = [];
}

public class EntityData
{
	public string Name;
	public int ID, Width, Height;
	public Vector2 Position;
	public LevelData Level;
	public readonly Dictionary<string, string> Values = [];

	// Its ID is its line number in the map file.
	public EntityData(string[] words, LevelData level, int id)
	{
		(Name, Level, ID) = (words[0], level, id);
		Position = new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
		foreach (string[] pair in words.Skip(3).Select(w => w.Split('=', 2))) Values[pair[0]] = pair[1];
		(Width, Height) = (Int("width"), Int("height"));
	}

	public EntityID EntityID => new(Level.Name, ID);
	public string Attr(string key, string defaultValue = "") => Values.GetValueOrDefault(key, defaultValue);
	public bool Bool(string key, bool defaultValue = false) => Values.TryGetValue(key, out string v) ? bool.Parse(v) : defaultValue;
	public int Int(string key, int defaultValue = 0) => Values.TryGetValue(key, out string v) ? int.Parse(v) : defaultValue;
	public char Char(string key, char defaultValue = 'A') => Values.TryGetValue(key, out string v) ? v[0] : defaultValue;

	public float Float(string key, float defaultValue = 0) =>
		Values.TryGetValue(key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
}

// The game's save file, kept in memory.
public class SaveData
{
	public static SaveData Instance = new();
	public int FileSlot, TotalStrawberries_Safe;
	public Assists Assists;
	public Session CurrentSession;
	public readonly List<AreaStats> Areas_Safe = [new()];

	public void AddStrawberry(EntityID strawberry, bool golden)
	{
		AreaModeStats stats = Areas_Safe[CurrentSession.Area.ID].Modes[(int) CurrentSession.Area.Mode];
		if (!stats.Strawberries.Add(strawberry)) return;
		stats.TotalStrawberries++;
		TotalStrawberries_Safe++;
	}
}

public struct Assists
{
	public bool Invincible;
}

public class AreaStats
{
	public AreaModeStats[] Modes = [new()];

	public AreaStats Clone() => new() { Modes = Modes.Select(m => new AreaModeStats { Strawberries = [.. m.Strawberries], TotalStrawberries = m.TotalStrawberries }).ToArray() };
}

public class AreaModeStats
{
	public HashSet<EntityID> Strawberries = [];
	public int TotalStrawberries;
}

public enum Stat { STRAWBERRIES }

public static class Stats
{
	public static readonly Dictionary<Stat, int> Values = [];
	public static void Increment(Stat stat, int increment = 1) => Values[stat] = Values.GetValueOrDefault(stat) + increment;
}

public enum SpeedrunType { Off, Chapter }

public class Settings
{
	public static Settings Instance = new();
	public SpeedrunType SpeedrunClock = SpeedrunType.Chapter;
}

public class SpeedrunTimerDisplay : Entity
{
	public static float spacerWidth = 12, numberWidth = 16;
	public readonly MTexture bg = new();

	public SpeedrunTimerDisplay()
	{
		Tag = Tags.HUD;
		Y = 60;
	}

	public override void Render() => On.Celeste.SpeedrunTimerDisplay.Run(this);

	// The game's own clock shows the session's time, unless the speedrun clock is off.
	public void orig_Render()
	{
		if (Settings.Instance.SpeedrunClock != SpeedrunType.Off)
			PixelFont.Row(TimeSpan.FromTicks(SceneAs<Level>().Session.Time).ToString(@"m\:ss\.fff"));
	}
}

public class TotalStrawberriesDisplay : Entity
{
	public readonly StrawberriesCounter strawberries = new();

	public TotalStrawberriesDisplay()
	{
		Tag = Tags.HUD;
		Y = 96;
		strawberries.amount = SaveData.Instance.TotalStrawberries_Safe;
		strawberries.UpdateStrings();
	}

	public override void Update() => On.Celeste.TotalStrawberriesDisplay.Run(this);

	public void orig_Update()
	{
		if (strawberries.amount >= SaveData.Instance.TotalStrawberries_Safe) return;
		strawberries.amount++;
		strawberries.UpdateStrings();
	}

	public override void Render() => PixelFont.Row(strawberries.text);
}

public class StrawberriesCounter
{
	public int amount;
	public string text;
	public void UpdateStrings() => text = "x" + amount;
}

public class TextMenu : Entity
{
	public readonly List<Item> Items = [];
	public void Add(Item item) => Items.Add(item);
	public void Insert(int index, Item item) => Items.Insert(index, item);

	public class Item
	{
		public string Label;
		public Action OnPressed;
	}

	public class Button : Item
	{
		public Button(string label) => Label = label;

		public Button Pressed(Action action)
		{
			OnPressed = action;
			return this;
		}
	}
}

public class MiniTextbox : Entity
{
	private readonly string text;

	public MiniTextbox(string dialogId)
	{
		Tag = Tags.HUD;
		text = Dialog.Clean(dialogId);
	}

	public override void Render() => PixelFont.Row(text);
}

public static class Dialog
{
	public static readonly Dictionary<string, string> Entries = [];
	public static readonly Dictionary<string, Language> Languages = new() { ["english"] = new Language() };
	public static bool Has(string key) => Entries.ContainsKey(key);
	public static string Clean(string key) => Entries.GetValueOrDefault(key, key);
}

public class Language
{
	public float FontFaceSize = 64;
	public PixelFont Font = new();
}

public class VirtualButton
{
	public bool Check, Pressed;

	public void Set(bool held)
	{
		Pressed = held && !Check;
		Check = held;
	}
}

public static class Input
{
	public static readonly VirtualButton Jump = new(), Dash = new(), Grab = new(), Talk = new();
	public static int MoveX, MoveY;
	public static bool GrabCheck => Grab.Check;

	public static Vector2 GetAimVector(Facings facing) =>
		MoveX == 0 && MoveY == 0 ? new Vector2((int) facing, 0) : Vector2.Normalize(new Vector2(MoveX, MoveY));

	/// <summary>
	/// Does nothing in this stub, while the game rumbles the controller.
	/// </summary>
	public static void Rumble(RumbleStrength strength, RumbleLength length) { }
}

public enum RumbleStrength { Medium, Strong }
public enum RumbleLength { Medium }

public static class Tags
{
	public const int HUD = 1, TransitionUpdate = 2;
}

// Sound, particles, freeze frames and screen effects do nothing here.
public class Celeste
{
	public static void Freeze(float time) { }
}

public static class Audio
{
	public static void Play(string path, Vector2 position = default) { }
}

public static class Dust
{
	public static void Burst(Vector2 position, float direction, int count, ParticleType type) { }
}

public static class SlashFx
{
	public static void Burst(Vector2 position, float direction) { }
}

public static class ParticleTypes
{
	public static readonly ParticleType Dust = new();
}

public static class TextInput
{
	public static string Clipboard;

	/// <summary>
	/// Only stored and printed in this stub, while the game puts the text on the system clipboard.
	/// </summary>
	public static void SetClipboardText(string text)
	{
		Clipboard = text;
		Console.WriteLine("clipboard: " + text);
	}
}

public static class TrailManager
{
	public static void Add(Vector2 position, PlayerSprite sprite, PlayerHair hair, Vector2 scale, Color color, int depth, float duration) { }
}

public class DisplacementRenderer
{
	public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha, Func<float, float> alphaEase, Func<float, float> radiusEase) { }
}
