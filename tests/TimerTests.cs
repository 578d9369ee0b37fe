/*
 * Checks the room timer driven by Linja/TimerFlag: when the clock starts and stops, the medal
 * berries and PB saving on finish, the HUD rows, talking at a finished flag, and the PB and ghost
 * commands. Clock reads the first captured PixelFont row, which tests parse as seconds. RunToFlag
 * walks right until confetti marks the finish.
 */
using Celeste;
using Celeste.Mod.Linja;
using Monocle;
using Xunit;

public class TimerTests : Run
{
	/// <summary>
	/// Medal times in seconds, bronze 6 down to author 2.
	/// </summary>
	private const string Flag = "Linja/TimerFlag 208 88 width=16 height=16 bronzeTime=6 silverTime=4 goldTime=2.5 authorTime=2\n";

	private static string Clock => PixelFont.Rows[0];

	// Walks right from the spawn point until the flag stops the clock.
	private static void RunToFlag()
	{
		Frames(1);
		// At most 200 frames of walking, then ten more so the finish effects have run.
		for (int i = 0; i < 200 && !Level.Entities.FindAll<SummitCheckpoint.ConfettiRenderer>().Any(); i++) Frames(1, "right");
		Frames(10);
	}

	[Fact]
	public void TheClockStartsOnTheFirstMoveAndStopsAtTheFlag()
	{
		Start(Room + Flag);
		Frames(10);
		// Before any input the row still shows the game's chapter clock, starting 0:00.
		Assert.StartsWith("0:00.", Clock);
		Frames(1, "grab");
		// The clock adds 17 ms per frame, so one frame reads 00.017 and sixty read 60 × 0.017 =
		// 01.020.
		Assert.Equal("00.017", Clock);
		Frames(59);
		Assert.Equal("01.020", Clock);
		while (Player.Right < 207) Frames(1, "right");
		// Across the step onto the flag the clock gains at most one frame's time, then stays
		// frozen.
		float before = float.Parse(Clock);
		Frames(1, "right");
		float after = float.Parse(Clock);
		Frames(5, "right");
		Assert.Equal(after, float.Parse(Clock));
		Assert.InRange(after - before, 0.001f, 0.016f);

		// away from the spawn point it stays locked
		Level.Reload();
		// Starting at x 40 instead of the spawn, the room clock never starts and the game's clock
		// is shown.
		Player.X = 40;
		Frames(20, "right");
		Assert.StartsWith("0:", Clock);
	}

	[Fact]
	public void FinishingGivesMedalBerriesAndStoresOnlyAFasterPB()
	{
		Start(Room + "strawberry 100 60\nstrawberry 140 60 golden=true\n" + Flag);
		EntityID berry = Get<Strawberry>().ID;
		RunToFlag();
		EntityID[] medals = [berry, new("a-00", 1), new("a-00", 2)];
		Assert.Equal(medals, Level.Session.Strawberries);
		Assert.Equal(medals, SaveData.Instance.Areas_Safe[0].Modes[0].Strawberries);
		Assert.Contains("Bronze medal obtained!", PixelFont.Rows);
		string save = File.ReadAllText("Saves/0-Linja.json");
		// The PB is stored under key t!a-00 as 2084, with the ghost recording saved beside it in
		// base64.
		Assert.Contains("\"t!a-00\": 2084", save);
		Assert.Contains(Convert.ToBase64String(Get<Ghost>().Recording.ToArray()), save);

		Line("retry");
		Frames(10);
		Frames(30);
		// An equal or slower run leaves the PB at 2084 and adds no medal or New PB row, though
		// confetti still appears.
		RunToFlag();
		Assert.Equal(2084, Main.SaveData.PBs["t!a-00"]);
		Assert.DoesNotContain(PixelFont.Rows, row => row.Contains("medal") || row.Contains("New PB"));
		Assert.Single(Level.Entities.FindAll<SummitCheckpoint.ConfettiRenderer>());
	}

	[Fact]
	public void TheHudShowsTheTimePBAndNextMedal()
	{
		Start(Room + Flag);
		Frames(1);
		Frames(1, "right");
		// Before any PB the HUD shows the time, the next medal and the berry count.
		Assert.Equal(["00.017", "Bronze: 06.000", "x0"], PixelFont.Rows);
		Assert.Equal(196, Level.strawberriesDisplay.Y);
		RunToFlag();
		// After finishing, the PB row equals the run time and the next target is Author.
		Assert.Equal([Clock, "PB: " + Clock, "Author: 02.000", "x3"], PixelFont.Rows.Take(4));
		// A PB of 1900 beats the author time of 02.000, so no Author row is shown.
		Main.SaveData.PBs["t!a-00"] = 1900;
		Frames(1);
		Assert.DoesNotContain(PixelFont.Rows, row => row.StartsWith("Author"));

		Settings.Instance.SpeedrunClock = SpeedrunType.Off;
		Line("retry");
		Frames(1);
		// With the speedrun clock off the room clock reads 00.000; turning the Chapter clock back
		// on shows the game's clock instead.
		Assert.Equal("00.000", Clock);
		Settings.Instance.SpeedrunClock = SpeedrunType.Chapter;
		Frames(1);
		Assert.StartsWith("0:", Clock);
	}

	[Fact]
	public void TalkingAtAFinishedFlagGoesToTheNextRoom()
	{
		Start(Room + Flag + Tall + Flag.Replace("208", "88"));
		// Talking before the flag is finished does nothing, so the room is still a-00 after the
		// run.
		Frames(1, "talk");
		Frames(125, "right");
		Assert.Equal("a-00", Level.Session.Level);
		Frames(1, "talk");
		Frames(1);
		Assert.Equal("b-00", Level.Session.Level);
		Frames(1);
		while (Player.Right < 87) Frames(1, "right");
		Frames(10);
		Frames(1, "talk");
		Frames(1);
		// At the last room's flag, talking respawns the player in b-00 at x 24 instead of moving
		// on.
		Assert.Equal(("b-00", 24f), (Level.Session.Level, Player.X));
	}

	[Fact]
	public void CommandsClearThePBAndCopyTheGhost()
	{
		Start(Room + Flag);
		Level level = Level;
		// With no scene, linja-clear-pb reports that it needs a map.
		Engine.Scene = null;
		Line("linja-clear-pb");
		Assert.Contains("This command must be used from inside a map.", Out.ToString());
		Engine.Scene = level;
		Line("linja-copy-ghost");
		Assert.Contains("No ghost found for the current room.", Out.ToString());
		RunToFlag();
		string ghost = Convert.ToBase64String(Get<Ghost>().Recording.ToArray());
		Line("linja-copy-ghost");
		// The copied text is the base64 recording, and it is still found after a retry.
		Assert.Equal(ghost, TextInput.Clipboard);
		Line("retry");
		TextInput.Clipboard = null;
		Line("linja-copy-ghost");
		Assert.Equal(ghost, TextInput.Clipboard);

		// t.map records 3 berries in OldStats; clearing the PB zeroes the save total, the old
		// stats and the HUD count, and writes an empty PBs object to the save file.
		Level.LoadMap("t.map");
		Assert.Equal(3, Level.Session.OldStats.Modes[0].TotalStrawberries);
		Line("linja-clear-pb");
		Assert.Empty(Main.SaveData.PBs);
		Assert.Equal((0, 0, 0), (SaveData.Instance.TotalStrawberries_Safe, Level.Session.OldStats.Modes[0].TotalStrawberries, Level.strawberriesDisplay.strawberries.amount));
		Assert.Empty(Level.Session.OldStats.Modes[0].Strawberries);
		Assert.Equal("x0", Level.strawberriesDisplay.strawberries.text);
		Assert.Contains("\"PBs\": {}", File.ReadAllText("Saves/0-Linja.json"));
	}
}
