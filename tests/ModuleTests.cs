/*
 * Checks module loading, unloading and the linja-set command. HooksAdded counts every non-null
 * static delegate field on the game assembly's On.Celeste types and nested Events types, which
 * stands for the number of live hooks. The demo test expects 23 after loading and 0 after Unload,
 * so adding or removing a hook means changing that number.
 */
using System.Reflection;
using Celeste.Mod.Linja;
using Xunit;

public class ModuleTests : Run
{
	private static int HooksAdded() => typeof(Celeste.Level).Assembly.GetTypes()
		.Where(t => t.Namespace == "On.Celeste" || t.DeclaringType?.Name == "Events")
		.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
		.Count(f => typeof(Delegate).IsAssignableFrom(f.FieldType) && f.GetValue(null) != null);

	[Fact]
	public void DemoRunsAndUnloadRemovesEveryHook()
	{
		// These relative paths climb four directories from the test's working directory to reach
		// the example folder.
		Start(File.ReadAllText("../../../../example/demo.map"));
		Assert.Equal(23, HooksAdded());
		foreach (string line in File.ReadAllLines("../../../../example/demo.txt")) Line(line);
		// The demo script must print at least one frame report.
		Assert.Contains("frame", Out.ToString());
		Main.Instance.Unload();
		Assert.Equal(0, HooksAdded());
	}

	[Fact]
	public void LinjaSetChangesTheSessionAndReportsBadLists()
	{
		Start(Room);
		Line("linja-set false 1;3 false");
		Assert.Equal((false, 0xAUL, false), (Main.Session.EnableGrapple, Main.Session.NonGrapSurfaces, Main.Session.ExtraJump));
		Line("linja-set");
		Assert.Equal((true, 0x10000000180UL, true), (Main.Session.EnableGrapple, Main.Session.NonGrapSurfaces, Main.Session.ExtraJump));
		// A bad list entry prints the parse error and leaves the console working, shown by the
		// following 10 still producing its frame output.
		Line("linja-set true 7;x");
		Line("10");
		Assert.Contains("The input string 'x' was not in a correct format.", Out.ToString());
		Assert.Contains("frame 10", Out.ToString());
	}
}
