using Celeste;
using Celeste.Mod.Linja;
using Microsoft.Xna.Framework;
using Xunit;

public class HookTests : Run
{
	private static (bool, ulong, bool) Grapple => (Main.Session.EnableGrapple, Main.Session.NonGrapSurfaces, Main.Session.ExtraJump);

	[Fact]
	public void TriggersAndWallsFollowTheGrappleSetting()
	{
		Start(Room + "Linja/EnableGrappleTrigger 64 64 width=32 height=48 enable=true revertOnLeave=true nonGrapSurfaces=9 extraJump=false\n" +
			Tall + "Linja/EnableGrappleTrigger 0 0 width=8 height=8 coverScreen=true enable=true revertOnLeave=true\n");
		Frames(30, "left");
		Frames(3, "left", "grab");
		Assert.Equal(Player.StClimb, Player.StateMachine.State);
		Assert.Null(Get<Hook>());
		Frames(40, "right");
		Assert.Equal((true, 0x200UL, false), Grapple);
		Frames(30, "right");
		Assert.Equal((false, 0x200UL, false), Grapple);
		Level.TeleportTo(Player, "b-00", Player.IntroTypes.Respawn, null);
		Assert.Equal((true, 0x10000000180UL, true), Grapple);
		Level.TeleportTo(Player, "a-00", Player.IntroTypes.Respawn, null);
		Assert.False(Main.Session.EnableGrapple);

		// With the grapple on, grab against the wall climbs only from a wall slide.
		Line("linja-set");
		Frames(30, "left");
		Frames(3, "left", "grab");
		Assert.Equal(Player.StNormal, Player.StateMachine.State);
		Frames(20, "left");
		Frames(1, "left", "jump");
		Frames(22, "left");
		Assert.NotEqual(0, Player.wallSlideDir);
		Frames(1, "left", "grab");
		Assert.Equal(Player.StClimb, Player.StateMachine.State);
	}

	[Fact]
	public void TheHookFliesHoldsAndComesBack()
	{
		Start(Room + "invisibleBarrier 48 64 width=8 height=8\nclimbBlocker 136 36 width=24 height=8\nwater 184 72 width=24 height=32\n" + Tall);
		Line("linja-set");
		Frames(1, "grab");
		Assert.Equal((Hook.StFlying, new Vector2(1, -1)), (Hook.State, Hook.Direction));
		Frames(6, "grab");
		Assert.Equal(Hook.StWayBackOff, Hook.State);
		Frames(30, "grab");
		Assert.Equal((Hook.StDefault, Player.Position + Hook.Offset), (Hook.State, Hook.Position));

		// a grappable tile holds it; held grab does not shoot again; released, it comes back
		ShootFrom(40, 12);
		Assert.Equal((Hook.StFixed, Hook.StHooked, 40f), (Hook.State, Player.StateMachine.State, Hook.Y));
		Frames(20);
		Assert.Equal((Hook.StDefault, Player.StNormal), (Hook.State, Player.StateMachine.State));

		// the mask tile, on the wall or on the ceiling, and the climb blocker throw it back
		ShootFrom(40, 6, "left");
		Assert.Equal((Hook.StWayBackOff, new Vector2(-1, -1)), (Hook.State, Hook.Direction));
		Frames(40, "grab");
		Assert.Equal(Hook.StDefault, Hook.State);
		ShootFrom(110, 12);
		Assert.Equal(Hook.StWayBackOff, Hook.State);
		ShootFrom(84, 12);
		Assert.Equal(Hook.StWayBackOff, Hook.State);

		// under water no hook comes out
		ShootFrom(196, 3);
		Assert.Equal(Hook.StDefault, Hook.State);

		// a flight past 90 px turns back
		Level.TeleportTo(Player, "b-00", Player.IntroTypes.Respawn, null);
		Frames(14, "grab");
		Assert.Equal(Hook.StWayBack, Hook.State);
	}

	[Fact]
	public void TheHookedPlayerSwingsPullsInDashesAndJumps()
	{
		Start(Room);
		Line("linja-set");
		ShootFrom(40, 12);
		Frames(1, "grab", "jump", "left");
		Assert.Equal((Hook.StHooked, -105f), (Player.StateMachine.State, Player.Speed.Y));
		Frames(18, "grab", "left");
		Frames(12, "grab");
		Assert.InRange((Player.Position + Hook.Offset - Hook.Position).Length(), Hook.Length - 1, Hook.Length + 1);
		Assert.True(Player.Speed.X > 0 && !Player.onGround);
		Assert.Equal((Hook.StHooked, Player.Speed.Y < 0 ? "jumpFast" : "fallFast"), (Player.StateMachine.State, Player.Sprite.CurrentAnimationID));

		// holding up pulls in until the rope is under 8 px
		Frames(30, "grab");
		float length = Hook.Length;
		Frames(1, "grab", "up");
		Assert.Equal((220f, length - 220f / 60), (Hook.PullSpeed, Hook.Length), new Tolerance());
		Frames(40, "grab", "up");
		Assert.Equal(Player.StNormal, Player.StateMachine.State);

		// the hooked dash, pulled in at 330 px/s, becomes a dash once grab is released
		ShootFrom(40, 12);
		Frames(1, "grab", "dash", "up");
		Assert.Equal((Hook.StHooked, 330f, 0.2f - 1 / 60f), (Player.StateMachine.State, Hook.PullSpeed, Hook.DashTimer), new Tolerance());
		Frames(3, "grab", "up");
		Frames(1, "up");
		Assert.Equal((Player.StDash, true), (Player.StateMachine.State, Hook.AirJumpOK));
		Frames(60);
		Assert.False(Hook.AirJumpOK);

		// leaving the hook in the air gives one more jump
		ShootFrom(40, 12);
		Frames(1, "grab", "jump");
		Frames(3, "grab");
		Frames(1);
		Assert.True(Hook.AirJumpOK);
		Frames(1, "jump");
		Assert.Equal((false, -105f), (Hook.AirJumpOK, Player.Speed.Y));

		// a wall jump from the hooked state
		ShootFrom(14, 12);
		Player.Position = new Vector2(12, 80);
		Frames(8, "grab");
		Frames(1, "grab", "jump");
		Assert.Equal((Hook.StHooked, 130f), (Player.StateMachine.State, Player.Speed.X));

		// a slow grounded player whose rope is overstretched straight down steps under the hook
		ShootFrom(40, 12);
		Player.Position = new Vector2(Hook.X + 2, 104);
		Hook.Length = Player.Y + Hook.Offset.Y - Hook.Y - 1;
		Frames(1, "grab");
		Assert.Equal((Hook.StHooked, new Vector2(Hook.X, 104)), (Player.StateMachine.State, Player.Position));
	}

	[Fact]
	public void TheRopeAndTheExtraJumpMarkRender()
	{
		Start(Room);
		Line("linja-set");
		ShootFrom(40, 12);
		Hook.AirJumpOK = true;
		Hook.Render();
		Frames(1);
		Hook.Render();
		Assert.Equal(Hook.StWayBackOff, Hook.State);
	}
}

// Compares tuples of floats to within 0.001.
public class Tolerance : IEqualityComparer<(float, float)>, IEqualityComparer<(int, float, float)>
{
	public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) < 1e-3 && Math.Abs(a.Item2 - b.Item2) < 1e-3;
	public bool Equals((int, float, float) a, (int, float, float) b) => a.Item1 == b.Item1 && Equals((a.Item2, a.Item3), (b.Item2, b.Item3));
	public int GetHashCode((float, float) obj) => 0;
	public int GetHashCode((int, float, float) obj) => 0;
}
