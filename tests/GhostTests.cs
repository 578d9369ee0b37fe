/*
 * Checks the ghost that replays a timed room. The first test records the player's position,
 * animation and hook state each frame on a scripted run to the timer flag, then retries in PB mode
 * and compares the ghost against that record frame by frame. The second test checks which stored
 * replay the ghost loads under each ghost mode. Private Ghost fields are read by name through
 * Field, so renaming hookState, hookPos or target in Ghost breaks these tests only at run time.
 */
using System.Reflection;
using Celeste;
using Celeste.Mod.Linja;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

public class GhostTests : Run
{
	/// <summary>
	/// Shared flag entity; Start appends it to Room so the room has a flag that stops the clock.
	/// </summary>
	private const string Flag = "Linja/TimerFlag 208 88 width=16 height=16 bronzeTime=6 goldTime=2.5";

	/// <summary>
	/// GetField returns null for a misspelt name, so a wrong name fails with a
	/// NullReferenceException rather than a clear assertion.
	/// </summary>
	private static T Field<T>(Ghost ghost, string name) => (T) typeof(Ghost).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ghost);

	[Fact]
	public void TheGhostReplaysTheRecordedRunFrameForFrame()
	{
		Start(Room + Flag);
		List<(Vector2 position, string animation, int hook, Vector2 hookAt)> run = [];
		void Step(int n, params string[] held)
		{
			// Stops early once confetti exists, which marks the finish, so Step calls made after
			// the flag add nothing to the record.
			for (int i = 0; i < n && !Level.Entities.FindAll<SummitCheckpoint.ConfettiRenderer>().Any(); i++)
			{
				Frames(1, held);
				// The frame on which confetti first appears is left out of the record.
				if (Level.Entities.FindAll<SummitCheckpoint.ConfettiRenderer>().Any()) return;
				// A pulling hook is stored as 4 to tell it apart from the plain states; the replay
				// loop compares only StFixed frames.
				run.Add((Player.Position, Player.Sprite.CurrentAnimationID, Hook.PullSpeed > 0 ? 4 : Hook.State, Hook.Position));
			}
		}
		Frames(1);
		Step(20, "right");
		Step(1, "left", "dash");
		Step(15);
		Step(90, "left");
		Step(8, "left", "grab");
		Step(10);
		// Turns the grapple on mid-run with default settings, so only the rest of the run uses the
		// hook.
		Line("linja-set");
		Step(14, "right", "grab");
		Step(30);
		Step(200, "right");
		// These prove the scripted inputs really climbed and fixed the hook, so the replay
		// comparison covers both cases.
		Assert.Contains(run, frame => frame.animation == "climbUp");
		Assert.Contains(run, frame => frame.hook == Hook.StFixed);

		// PB mode makes the retried room load the run just finished as its ghost.
		Main.Settings.GhostMode = GhostModes.PB;
		Line("retry");
		Ghost ghost = Get<Ghost>();
		// This idle frame mirrors the Frames(1) before recording, keeping run[i] aligned with the
		// ghost's i-th frame.
		Frames(1);
		for (int i = 0; i < run.Count; i++)
		{
			Frames(1, "right");
			Assert.Equal((run[i].position, run[i].animation), (ghost.Position, ghost.Sprite.CurrentAnimationID));
			// the clock records the hook as the frame before left it
			if (i > 0 && run[i - 1].hook == Hook.StFixed) Assert.Equal((2, run[i - 1].hookAt), (Field<int>(ghost, "hookState"), Field<Vector2>(ghost, "hookPos")));
		}
		// After the last recorded frame the ghost's hook state is back at 0.
		Assert.Equal(0, Field<int>(ghost, "hookState"));
		Assert.True(ghost.Visible);

		// the next retry removes this ghost and disposes of its image
		VirtualRenderTarget target = Field<VirtualRenderTarget>(ghost, "target");
		Line("retry");
		Assert.DoesNotContain(target, VirtualContent.Targets);
	}

	[Fact]
	public void TheTimerPicksTheMedalOrPBGhost()
	{
		// This assertion fixes the replay that the default mode picks before any setting changes.
		Start(Room + Flag + " bronzeGhost=oA== authorGhost=YA==\n");
		Assert.Equal([0xA0], Get<Ghost>().Replay);
		// With a stored PB of 5000 and a PB ghost present, NextMedal ends up loading the same
		// replay as PB mode.
		Main.SaveData.PBs["t!a-00"] = 5000;
		Main.SaveData.PBGhosts["t!a-00"] = "kA==";
		(GhostModes, byte[])[] choices = [(GhostModes.Author, [0x60]), (GhostModes.NextMedal, [0x90]), (GhostModes.PB, [0x90]), (GhostModes.Off, [])];
		foreach ((GhostModes mode, byte[] replay) in choices)
		{
			Main.Settings.GhostMode = mode;
			// Each mode is checked on a freshly reloaded level.
			Level.Reload();
			Assert.Equal(replay, Get<Ghost>().Replay);
		}
		Frames(1);
		Frames(1, "right");
		// With mode Off the replay is empty, and the ghost stays hidden even after the player
		// moves.
		Assert.False(Get<Ghost>().Visible);
	}
}
