using Celeste;
using Celeste.Mod.Linja;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the module and a map as the example does, and unloads it at the end.
public abstract class Run : IDisposable
{
	private readonly TextWriter console = Console.Out;
	protected readonly StringWriter Out = new();

	protected Run()
	{
		if (Directory.Exists("Saves")) Directory.Delete("Saves", true);
		Directory.CreateDirectory("Saves");
		Console.SetOut(Out);
		SaveData.Instance = new SaveData();
		Settings.Instance = new Settings();
		Dialog.Entries.Clear();
	}

	public void Dispose()
	{
		Main.Instance?.Unload();
		Console.SetOut(console);
	}

	// A room 240 x 120 whose floor is at y 104 and whose ceiling, '3' on the left and 'm' from x 160,
	// is at y 40, with an 'm' wall on the left; the player starts at (24, 104).
	public const string Room = """
		tile m 8
		room a-00
		333333333333333333333333333333
		333333333333333333333333333333
		333333333333333333333333333333
		333333333333333333333333333333
		33333333333333333333mmmmmmmmmm
		m00000000000000000000000000003
		m00000000000000000000000000003
		m00000000000000000000000000003
		m00000000000000000000000000003
		m00000000000000000000000000003
		m00000000000000000000000000003
		m00000000000000000000000000003
		m00000000000000000000000000003
		333333333333333333333333333333
		333333333333333333333333333333

		player 24 104

		""";

	// A second room, 120 x 120 with its ceiling at y 8; the player starts at (24, 104).
	public const string Tall = """
		room b-00
		333333333333333
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		300000000000003
		333333333333333
		333333333333333

		player 24 104

		""";

	protected void Start(string map, string settings = null)
	{
		if (settings != null) File.WriteAllText("Saves/modsettings-Linja.json", settings);
		File.WriteAllText("t.map", map);
		Host.Start("t.map");
	}

	protected static void Line(string line) => Host.Run(line);

	protected static void Frames(int n, params string[] held)
	{
		for (int i = 0; i < n; i++) Host.Frame(held);
	}

	// Stands the player at x facing right, then shoots the hook holding grab and the buttons.
	protected static void ShootFrom(float x, int frames, params string[] held)
	{
		Frames(40);
		Player.Position = new Vector2(x, 104);
		Player.Facing = Facings.Right;
		Frames(frames, [.. held, "grab"]);
	}

	protected static Level Level => Host.Level;
	protected static Player Player => Level.Tracker.GetEntity<Player>();
	protected static Hook Hook => Hook.GetHook(Player);
	protected static T Get<T>() where T : Entity => Level.Tracker.GetEntity<T>();
}
