/*
 * Tests how the grappling hook acts on level objects: fake walls, hearts and seekers it meets in
 * flight, dash switches, platforms it is fixed to, boosters, and surfaces it will not hold. Each
 * test builds a room from Room plus entity lines and turns the grapple on with linja-set. It then
 * fires with ShootFrom and checks the hook state and the object afterwards.
 */
using Celeste;
using Celeste.Mod.Linja;
using Celeste.Mod.VortexHelper.Entities;
using Xunit;

public class ObjectTests : Run
{
	/// <summary>
	/// Picks the entity of type T whose X equals x, for rooms holding several of one kind; First
	/// throws if none matches.
	/// </summary>
	private static T At<T>(float x) where T : Monocle.Entity => Level.Entities.FindAll<T>().First(e => e.X == x);

	[Fact]
	public void TheFlyingHookRevealsCollectsAndStuns()
	{
		Start(Room + "fakeWall 64 56 width=16 height=16\nheartGem 132 64\nfakeHeart 174 64\nseeker 222 64\n");
		Line("linja-set");
		FakeWall wall = Get<FakeWall>();
		ShootFrom(40, 5);
		// The struck fake wall fades and its ID is added to DoNotLoad, so it stays gone on reload.
		Assert.True(wall.fade);
		Assert.Contains(wall.eid, Level.Session.DoNotLoad);
		ShootFrom(100, 6);
		Assert.Null(Get<HeartGem>());
		ShootFrom(142, 6);
		Assert.Null(Get<FakeHeart>());
		// By this point the wall has also left the entity list.
		Assert.Null(Get<FakeWall>());

		Seeker seeker = Get<Seeker>();
		// A regenerating seeker is not stunned: the hook stays fixed on it and its state is left
		// alone.
		seeker.State.State = Seeker.StRegenerate;
		ShootFrom(190, 10);
		Assert.Equal((Hook.StFixed, Seeker.StRegenerate), (Hook.State, seeker.State.State));
		// After the pause the seeker is set to state 0 so that the second shot can stun it.
		Frames(40);
		seeker.State.State = 0;
		ShootFrom(190, 6);
		Assert.Equal((Hook.StWayBackOff, Seeker.StStunned), (Hook.State, seeker.State.State));
		// The stun knocks the seeker away at a speed between 115 and 120 along a diagonal, with X
		// equal to minus Y.
		Assert.InRange(seeker.Speed.Length(), 115, 120);
		Assert.Equal(seeker.Speed.X, -seeker.Speed.Y, 1);
	}

	[Fact]
	public void TheHookPressesADashSwitchOnlyOnItsPressingSide()
	{
		Start(Room + "dashSwitch 64 40 width=48 height=8 pressY=-1\ndashSwitch 144 40 width=48 height=8 pressX=1\n");
		Line("linja-set");
		ShootFrom(40, 10);
		Assert.True(At<DashSwitch>(64).Pressed);
		ShootFrom(120, 10);
		// The switch facing sideways (pressX=1) is not pressed from below; the hook just fixes to
		// it.
		Assert.Equal((false, Hook.StFixed), (At<DashSwitch>(144).Pressed, Hook.State));
	}

	[Fact]
	public void HookedPlatformsMoveAndCarryTheHook()
	{
		Start(Room + "zipMover 64 40 width=48 height=8 moveX=20\nfallingBlock 136 40 width=32 height=8\nbounceBlock 200 40 width=32 height=8\n" +
			Tall + "cloud 48 60 width=24\n");
		Line("linja-set");
		ZipMover zip = Get<ZipMover>();
		ShootFrom(40, 10);
		// The hook's offset from the zip mover's left edge, checked again after the move to prove
		// the hook rides along.
		float offset = Hook.X - zip.X;
		Frames(10, "grab");
		Assert.Equal((Hook.StFixed, zip, true), (Hook.State, Hook.Platform, zip.Moving));
		Assert.True(zip.X > 64);
		Assert.Equal((zip.Bottom, offset), (Hook.Y, Hook.X - zip.X));

		FallingBlock block = Get<FallingBlock>();
		ShootFrom(110, 20);
		// Hooking the falling block starts its fall, and the hook stays on the block's bottom
		// edge.
		Assert.True(block.Falling && block.Y > 40);
		Assert.Equal(block.Bottom, Hook.Y);

		BounceBlock bounce = Get<BounceBlock>();
		ShootFrom(180, 10);
		// The bounce block starts winding up when hooked.
		Assert.True(bounce.WindingUp);

		// the hook catches the cloud's top on its way back, and the cloud's launch reaches the player
		Level.TeleportTo(Player, "b-00", Player.IntroTypes.Respawn, null);
		Frames(19, "grab");
		Assert.Equal((Hook.StFixed, Get<Cloud>()), (Hook.State, Hook.Platform));
		Frames(1, "grab");
		// One more grab frame puts the player in the hooked state with the cloud's launch speed of
		// -200.
		Assert.Equal((Hook.StHooked, -200f), (Player.StateMachine.State, Player.Speed.Y));
	}

	[Fact]
	public void BoostersCarryAFixedHook()
	{
		Start(Room + "wallBooster 228 48 width=4 height=40\nVortexHelper/FloorBooster 80 36 width=32 height=8 ceiling=true\n" +
			"VortexHelper/FloorBooster 128 36 width=24 height=8 ceiling=true iceMode=true\n");
		Line("linja-set");
		ShootFrom(200, 8);
		float y = Hook.Y;
		Frames(10, "grab");
		// The wall booster carries the fixed hook up 10 pixels over 10 frames, one pixel per
		// frame.
		Assert.Equal((Hook.StFixed, y - 10), (Hook.State, Hook.Y));
		ShootFrom(40, 12);
		float x = Hook.X;
		Frames(10, "grab");
		// The ceiling floor booster carries it right by 10 in the same way.
		Assert.Equal((Hook.StFixed, x + 10), (Hook.State, Hook.X));
		ShootFrom(84, 12);
		// The iceMode booster gives the hook no hold, so it comes back.
		Assert.Equal(Hook.StWayBackOff, Hook.State);
	}

	[Fact]
	public void TileTypesAndBlocksGiveTheSurface()
	{
		// The Replace calls put i tiles into the ceiling row and a b tile at the end of a row, so
		// the shots from 24 and 200 bounce back while the zip mover holds.
		Start(Room.Replace("33333333333333333333mmm", "333333iiiiii33333333mmm").Replace("0003\n", "000b\n") + "zipMover 120 40 width=32 height=8\n");
		Line("linja-set");
		ShootFrom(24, 12);
		Assert.Equal(Hook.StWayBackOff, Hook.State);
		ShootFrom(200, 8);
		Assert.Equal(Hook.StWayBackOff, Hook.State);
		ShootFrom(90, 12);
		Assert.Equal(Hook.StFixed, Hook.State);
		// Passing 9 as the list makes the zip mover's surface non-grappable too, so the same shot
		// now bounces.
		Line("linja-set true 9");
		ShootFrom(90, 12);
		Assert.Equal(Hook.StWayBackOff, Hook.State);
	}
}
