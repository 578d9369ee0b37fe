/*
 * Covers restarts and the pause menu. Quick restart reloads at once, with no pause and no dead
 * body, unless a golden berry is carried or the room has no timer under TimedRoomsOnly. The Hint
 * entry shows only in a room that has a hint dialog, and the sand refill drops one falling block
 * on the next dash.
 */
using Celeste;
using Celeste.Mod.Linja;
using Monocle;
using Xunit;

public class RestartTests : Run
{
	// The floor has a pit from x 80 to 104.
	private static readonly string Pit = Room.Replace("333333333333333333333333333333\n333333333333333333333333333333\n\nplayer",
		"333333333300033333333333333333\n333333333300033333333333333333\n\nplayer");

	// Walks right until the player falls out of the room and is gone.
	private static void FallInThePit()
	{
		// Ends as soon as Player refers to a new object, which happens when the room reloads or
		// the player respawns.
		for (Player player = Player; Player == player;) Frames(1, "right");
	}

	[Fact]
	public void QuickRestartReloadsAtOnceWhereAllowed()
	{
		// Quick restart is switched on through the settings JSON passed to Start.
		Start(Pit + "strawberry 60 40 golden=true\n", """{"EnableQuickRestart": "On"}""");
		Frames(10, "right");
		Line("retry");
		// Retry neither pauses nor waits; the player is back at the spawn, x 24.
		Assert.Equal((false, 24f), (Level.Paused, Player.X));
		FallInThePit();
		// Falling in the pit reloads at once and leaves no dead body.
		Assert.Empty(Level.Entities.FindAll<PlayerDeadBody>());
		Assert.Equal((24f, 104f), (Player.X, Player.Y));

		// carrying the golden berry, the game's own pause and death run
		Player.Position = new(60, 50);
		Frames(30);
		// Thirty idle frames let the golden berry be collected and follow the player.
		Assert.Single(Player.Leader.Followers);
		Line("retry");
		Assert.True(Level.Paused);
		Line("menu Resume");
		FallInThePit();
		Assert.Single(Level.Entities.FindAll<PlayerDeadBody>());
		// Seventy frames cover the death animation and the respawn.
		Frames(70);
		Assert.Equal(24f, Player.X);

		// The pit room has no timer flag, so under TimedRoomsOnly retry opens the pause menu
		// again.
		Main.Settings.EnableQuickRestart = QuickRestartModes.TimedRoomsOnly;
		Line("retry");
		Assert.True(Level.Paused);
	}

	[Fact]
	public void TheHintButtonShowsTheRoomsHint()
	{
		Start("dialog t_hint_a_00 Swing from the rock.\n" + Room + Tall);
		Line("pause");
		Assert.Contains("menu: Resume, Retry, Options, Hint, Save & Quit", Out.ToString());
		Line("menu Hint");
		Assert.False(Level.Paused);
		Frames(1);
		// Choosing Hint closes the pause menu, and the hint text is drawn on the next frame.
		Assert.Contains("Swing from the rock.", PixelFont.Rows);
		Level.TeleportTo(Player, "b-00", Player.IntroTypes.Respawn, null);
		Line("pause");
		// The hint dialog is keyed to room a-00, so the menu in b-00 has no Hint entry.
		Assert.Contains("menu: Resume, Retry, Options, Save & Quit", Out.ToString());
	}

	[Fact]
	public void TheSandRefillDropsABlockOnTheNextDash()
	{
		Start(Room + "Linja/SandRefill 120 60 tiletype=m sandWidth=24 sandHeight=8\n");
		void FallThroughTheRefill(int dashes)
		{
			// Each pass first waits 200 frames, then puts the player straight inside the refill
			// with a set dash count.
			Frames(200);
			Player.Position = new(120, 70);
			Player.Dashes = dashes;
			Frames(1);
		}
		FallThroughTheRefill(0);
		// Touching it with no dashes gives one back.
		Assert.Equal(1, Player.Dashes);
		Frames(1, "dash");
		FallingBlock block = Assert.Single(Level.Entities.FindAll<FallingBlock>());
		// The block takes its tile type and size from the refill's tiletype, sandWidth and
		// sandHeight, and appears at the player's height.
		Assert.Equal(('m', 24f, 8f, Player.Y), (block.TileType, block.Collider.Width, block.Collider.Height, block.Y));
		Frames(60);
		// A second dash sixty frames later adds no block, so one refill drops one block.
		Frames(1, "dash");
		Assert.Single(Level.Entities.FindAll<FallingBlock>());

		// Entering with a dash already held still leaves just the one block after dashing.
		FallThroughTheRefill(1);
		Frames(1, "dash");
		Assert.Single(Level.Entities.FindAll<FallingBlock>());
	}
}
