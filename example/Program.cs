// The start: it does the host's part. It makes the module, gives it its settings, a session and its save
// data, loads it, loads the map file named on the command line, then runs the typed lines from standard
// input: `N BUTTON...`, `pause`, `retry`, `menu LABEL`, or a console command.
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Linja;
using Monocle;

// Takes the map path from the first command-line argument, then runs one input line at a time
// until standard input ends.
Host.Start(args[0]);
for (string line; (line = Console.ReadLine()) != null;) Host.Run(line);
Main.Instance.Unload();

public static class Host
{
	/// <summary>
	/// Counts the frames stepped since Start; Status reports it.
	/// </summary>
	private static int frame;
	/// <summary>
	/// Holds the entity type names from the last Status, so the next Status can list what appeared
	/// or vanished.
	/// </summary>
	private static List<string> seen = [];

	public static Level Level => Engine.Scene as Level;

	public static void Start(string mapPath)
	{
		Main main = new();
		Everest.Modules.Clear();
		Everest.Modules.Add(main);
		main.LoadSettings();
		main.CreateSession();
		main.LoadSaveData(0);
		main.Load();
		Celeste.Level.LoadMap(mapPath);
		frame = 0;
		// Sets the baseline to the loaded map's entities, so the first Status shows only what
		// changed after loading.
		seen = Names();
	}

	public static void Run(string line)
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) return;
		// A leading number steps that many frames holding the other words, then prints one status:
		// "10 right jump" holds right and jump for ten frames.
		if (int.TryParse(words[0], out int frames))
		{
			for (int i = 0; i < frames; i++) Frame(words[1..]);
			Console.WriteLine(Status());
			return;
		}
		if (words[0] == "pause" || words[0] == "retry") Level.Pause(0, false, words[0] == "retry");
		else if (words[0] == "menu") Level.PauseMenu?.Items.FirstOrDefault(item => item.Label == line[5..])?.OnPressed?.Invoke();
		else
		{
			// Console commands print no status here.
			Engine.Commands.Run(line);
			return;
		}
		Console.WriteLine(Level.PauseMenu == null ? Status() : "menu: " + string.Join(", ", Level.PauseMenu.Items.Select(item => item.Label)));
	}

	// One frame with the buttons held: update, then render.
	public static void Frame(params string[] held)
	{
		// Holding both left and right gives 0.
		Input.MoveX = (held.Contains("right") ? 1 : 0) - (held.Contains("left") ? 1 : 0);
		Input.MoveY = (held.Contains("down") ? 1 : 0) - (held.Contains("up") ? 1 : 0);
		// Set is called every frame, so any button not named on this line counts as released.
		Input.Jump.Set(held.Contains("jump"));
		Input.Dash.Set(held.Contains("dash"));
		Input.Grab.Set(held.Contains("grab"));
		Input.Talk.Set(held.Contains("talk"));
		Level.Update();
		Level.Render();
		frame++;
	}

	public static string Status()
	{
		Player p = Level.Tracker.GetEntity<Player>();
		Hook hook = Level.Tracker.GetEntities<Hook>().Cast<Hook>().FirstOrDefault(h => h.Player == p);
		LinjaSession s = Main.Session;
		// Remove drops one match at a time, so counts matter: two "Dust" before and three now
		// reports one "+Dust".
		List<string> now = Names(), added = [.. now], removed = [.. seen];
		now.ForEach(name => removed.Remove(name));
		seen.ForEach(name => added.Remove(name));
		seen = now;
		return $"frame {frame} room {Level.Session.Level}" +
			(p == null ? " | no player" : $" | player ({p.X},{p.Y}) speed ({p.Speed.X:0},{p.Speed.Y:0}) state {p.StateMachine.State} dashes {p.Dashes}") +
			(hook == null ? "" : $" | hook {hook.State} ({hook.X},{hook.Y}) length {hook.Length:0.#}") +
			(Level.Tracker.GetEntity<Ghost>() is { Visible: true } ghost ? $" | ghost ({ghost.X},{ghost.Y})" : "") +
			$" | grapple {(s.EnableGrapple ? "on" : "off")} mask 0x{s.NonGrapSurfaces:X} extra jump {(s.ExtraJump ? "on" : "off")}" +
			$" | hud {string.Join(" / ", PixelFont.Rows)}" +
			string.Concat(added.Select(name => " +" + name).Concat(removed.Select(name => " -" + name)));
	}

	/// <summary>
	/// Keeps duplicates, one name per entity.
	/// </summary>
	private static List<string> Names() => Level.Entities.Select(e => e.GetType().Name).ToList();
}
