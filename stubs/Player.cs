// Stand-in for the game's actors and player, written from the mod's calls: pixel-by-pixel movement,
// and the states normal, climb, dash and swim with plain physics. Other state numbers exist without
// behaviour.
using System.Collections;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public enum Facings { Left = -1, Right = 1 }
public enum PlayerSpriteMode { Madeline, Playback }
public enum DashCollisionResults { NormalCollision, Rebound }

public struct CollisionData
{
	public Vector2 Direction;
	public Platform Hit;
}

public delegate void Collision(CollisionData data);

[Tracked]
public class Actor(Vector2 position) : Entity(position)
{
	public Vector2 movementCounter, LiftSpeed;
	public bool TreatNaive;
	public Vector2 ExactPosition => Position + movementCounter;

	public virtual bool IsRiding(Solid solid) => CollideCheck(solid, Position + Vector2.UnitY);
	public virtual bool IsRiding(JumpThru jumpThru) => !CollideCheck(jumpThru) && CollideCheck(jumpThru, Position + Vector2.UnitY);

	public bool MoveH(float amount, Collision onCollide = null) => Move(ref movementCounter.X, amount, Vector2.UnitX, onCollide);
	public bool MoveV(float amount, Collision onCollide = null) => Move(ref movementCounter.Y, amount, Vector2.UnitY, onCollide);

	// Moves pixel by pixel against solids, and jump-throughs from above; a hit calls onCollide and stops that axis.
	private bool Move(ref float counter, float amount, Vector2 axis, Collision onCollide)
	{
		counter += amount;
		int pixels = (int) Math.Round(counter);
		counter -= pixels;
		Vector2 step = axis * Math.Sign(pixels);
		for (int i = Math.Abs(pixels); i > 0; i--)
		{
			Platform hit = (Platform) CollideFirst<Solid>(Position + step) ?? (step.Y > 0 ? JumpThruBelow(Position + step) : null);
			if (hit != null)
			{
				counter = 0;
				onCollide?.Invoke(new CollisionData { Direction = step, Hit = hit });
				return true;
			}
			Position += step;
		}
		return false;
	}

	// A jump-through met at `at` from above.
	public JumpThru JumpThruBelow(Vector2 at) =>
		Scene.Tracker.GetEntities<JumpThru>().Cast<JumpThru>().FirstOrDefault(j => !CollideCheck(j) && CollideCheck(j, at));

	public void NaiveMove(Vector2 amount)
	{
		Vector2 target = ExactPosition + amount;
		Position = new Vector2(MathF.Round(target.X), MathF.Round(target.Y));
		movementCounter = target - Position;
	}
}

[Tracked]
public class Player : Actor
{
	public const int StNormal = 0, StClimb = 1, StDash = 2, StSwim = 3, StLaunch = 7, StPickup = 8, StDreamDash = 9, StStarFly = 19, StAttract = 22;
	public enum IntroTypes { Respawn }

	public static readonly Color NormalHairColor = new(172, 50, 50), UsedHairColor = new(68, 183, 255), TwoDashesHairColor = new(255, 109, 239);

	public Vector2 Speed, DashDir, lastAim, beforeDashSpeed, gliderBoostDir;
	public Facings Facing = Facings.Right;
	public int moveX, Dashes = 1, MaxDashes = 1, wallSlideDir, climbTriggerDir;
	public float Stamina = 110, maxFall = 160, varJumpSpeed, varJumpTimer, jumpGraceTimer, dashCooldownTimer, dashRefillCooldownTimer,
		dashAttackTimer, dashTrailTimer, gliderBoostTimer, wallSlideTimer, AutoJumpTimer;
	public bool onGround, Dead, Ducking, demoDashed, calledDashEvents, dashStartedOnGround, fastJump, AutoJump, dreamJump;
	public Holdable Holding;
	public readonly StateMachine StateMachine = new();
	public readonly PlayerSprite Sprite;
	public readonly PlayerHair Hair;
	public readonly Leader Leader = new();
	private readonly HashSet<Trigger> triggers = [];

	public Player(Vector2 position, PlayerSpriteMode mode) : base(position)
	{
		Collider = new Hitbox(8, 11, -4, -11);
		Sprite = new PlayerSprite(mode);
		Hair = new PlayerHair(Sprite);
		Add(Hair);
		Add(Sprite);
		Add(Leader);
		Add(StateMachine);
		StateMachine.AddState<Player>("Normal", p => p.NormalUpdate(), null, p => p.NormalBegin());
		StateMachine.AddState<Player>("Climb", p => p.ClimbUpdate());
		StateMachine.AddState<Player>("Dash", p => p.DashUpdate(), p => p.DashCoroutine(), p => p.DashBegin());
		StateMachine.AddState<Player>("Swim", p => p.SwimUpdate());
		while (StateMachine.AddState<Player>("", null) < StAttract) { }
		Everest.Events.Player.RegisterStates(this);
	}

	public bool CanDash => Input.Dash.Pressed && dashCooldownTimer <= 0 && Dashes > 0;
	public bool CanUnDuck => !CollideCheck<Solid>(Position - Vector2.UnitY * 4);

	public override void Update()
	{
		float dt = Engine.DeltaTime;
		moveX = Input.MoveX;
		lastAim = Input.GetAimVector(Facing);
		dashCooldownTimer -= dt;
		dashRefillCooldownTimer -= dt;
		dashAttackTimer -= dt;
		varJumpTimer -= dt;
		jumpGraceTimer -= dt;
		gliderBoostTimer -= dt;
		wallSlideTimer -= dt;
		onGround = Speed.Y >= 0 && (CollideCheck<Solid>(Position + Vector2.UnitY) || JumpThruBelow(Position + Vector2.UnitY) != null);
		if (onGround)
		{
			jumpGraceTimer = 0.1f;
			Stamina = 110;
			if (dashRefillCooldownTimer <= 0 && StateMachine.State != StDash) RefillDash();
		}
		base.Update();
		MoveH(Speed.X * dt, d => Speed.X = 0);
		MoveV(Speed.Y * dt, d => Speed.Y = 0);
		// Falling below the room kills the player.
		if (Top > SceneAs<Level>().Bounds.Bottom)
		{
			Die(Vector2.UnitY);
			return;
		}
		foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>().Cast<Trigger>())
		{
			bool inside = CollideCheck(trigger);
			if (inside && triggers.Add(trigger)) trigger.OnEnter(this);
			else if (!inside && triggers.Remove(trigger)) trigger.OnLeave(this);
		}
		foreach (PlayerCollider collider in Scene.Tracker.GetComponents<PlayerCollider>().Cast<PlayerCollider>())
			if (!Dead && collider.Check(this)) collider.OnCollide(this);
		Hair.Color = Dashes > 0 ? NormalHairColor : UsedHairColor;
		UpdateSprite();
		LiftSpeed = Vector2.Zero;
	}

	public void NormalBegin() => On.Celeste.Player.RunNormalBegin(this);
	public void orig_NormalBegin() => maxFall = 160;
	public int NormalUpdate() => On.Celeste.Player.RunNormalUpdate(this);

	public int orig_NormalUpdate()
	{
		float dt = Engine.DeltaTime;
		if (SwimCheck()) return StSwim;
		// Grab against a wall climbs unless a climb blocker says no.
		if (Input.GrabCheck && !Ducking && CollideCheck<Solid>(Position + Vector2.UnitX * (int) Facing) && !ClimbBlocker.Check(Scene, this))
		{
			Speed = Vector2.Zero;
			return StClimb;
		}
		if (CanDash) return StartDash();
		Ducking = onGround && Input.MoveY == 1;
		if (moveX != 0) Facing = (Facings) moveX;
		Speed.X = Calc.Approach(Speed.X, Ducking ? 0 : moveX * 90, (onGround ? 1000 : 650) * dt);
		maxFall = Calc.Approach(maxFall, 160, 300 * dt);
		wallSlideDir = !onGround && Speed.Y >= 0 && moveX != 0 && CollideCheck<Solid>(Position + Vector2.UnitX * moveX) ? moveX : 0;
		if (!onGround) Speed.Y = Calc.Approach(Speed.Y, wallSlideDir != 0 ? 20 : maxFall, 900 * dt);
		if (varJumpTimer > 0)
		{
			if (Input.Jump.Check) Speed.Y = Math.Min(Speed.Y, varJumpSpeed);
			else varJumpTimer = 0;
		}
		if (Input.Jump.Pressed)
		{
			if (jumpGraceTimer > 0) Jump();
			else if (WallJumpCheck(1)) WallJump(-1);
			else if (WallJumpCheck(-1)) WallJump(1);
		}
		return StNormal;
	}

	private int ClimbUpdate()
	{
		if (!Input.GrabCheck || !CollideCheck<Solid>(Position + Vector2.UnitX * (int) Facing)) return StNormal;
		if (Input.Jump.Pressed)
		{
			Jump();
			return StNormal;
		}
		if (CanDash) return StartDash();
		Speed = new Vector2(0, Input.MoveY * (Input.MoveY < 0 ? 45 : 80));
		return StClimb;
	}

	public int StartDash()
	{
		Dashes = Math.Max(0, Dashes - 1);
		demoDashed = false;
		return StDash;
	}

	public void DashBegin() => On.Celeste.Player.RunDashBegin(this);

	public void orig_DashBegin()
	{
		calledDashEvents = false;
		dashStartedOnGround = onGround;
		dashCooldownTimer = 0.2f;
		dashRefillCooldownTimer = 0.1f;
		dashAttackTimer = 0.3f;
		beforeDashSpeed = Speed;
		Speed = DashDir = Vector2.Zero;
	}

	public int DashUpdate() => On.Celeste.Player.RunDashUpdate(this);

	public int orig_DashUpdate()
	{
		if (DashDir.Y == 0 && DashDir != Vector2.Zero && Input.Jump.Pressed && jumpGraceTimer > 0)
		{
			SuperJump();
			return StNormal;
		}
		return StDash;
	}

	// The dash takes its direction a frame after it starts, goes at 240 px/s and ends after 0.15 s.
	private IEnumerator DashCoroutine()
	{
		yield return null;
		DashDir = CorrectDashPrecision(lastAim);
		Speed = DashDir * 240;
		if (beforeDashSpeed.X * Speed.X > Speed.X * Speed.X) Speed.X = beforeDashSpeed.X;
		CallDashEvents();
		yield return 0.15f;
		if (DashDir.Y <= 0) Speed = DashDir * 160;
		StateMachine.State = StNormal;
	}

	public void CallDashEvents() => calledDashEvents = true;
	/// <summary>
	/// Returns the aim unchanged, where the game's player adjusts it before it becomes the dash
	/// direction.
	/// </summary>
	public Vector2 CorrectDashPrecision(Vector2 dir) => dir;
	/// <summary>
	/// No trail is made; the body is empty.
	/// </summary>
	public void CreateTrail() { }

	public bool SwimCheck() => CollideCheck<Water>(Position - Vector2.UnitY * 8) && CollideCheck<Water>(Position);
	public bool SwimUnderwaterCheck() => CollideCheck<Water>(Position - Vector2.UnitY * 9);
	public int SwimUpdate() => On.Celeste.Player.RunSwimUpdate(this);

	public int orig_SwimUpdate()
	{
		if (!SwimCheck()) return StNormal;
		RefillDash();
		if (CanDash) return StartDash();
		Speed = Calc.Approach(Speed, new Vector2(moveX, Input.MoveY) * 60, 600 * Engine.DeltaTime);
		if (Input.Jump.Pressed && !SwimUnderwaterCheck())
		{
			Jump();
			return StNormal;
		}
		return StSwim;
	}

	/// <summary>
	/// The particles and playSfx flags are ignored, and no dust or sound is made.
	/// </summary>
	public void Jump(bool particles = true, bool playSfx = true)
	{
		jumpGraceTimer = 0;
		varJumpTimer = 0.2f;
		AutoJump = false;
		wallSlideTimer = 1.2f;
		Speed.X += 40 * moveX;
		Speed.Y = -105;
		Speed += LiftSpeed;
		varJumpSpeed = Speed.Y;
	}

	public void SuperJump()
	{
		Jump();
		Speed.X = 260 * (int) Facing;
	}

	public bool WallJumpCheck(int dir) => CollideCheck<Solid>(Position + Vector2.UnitX * dir * 3);

	public void WallJump(int dir)
	{
		Jump();
		Speed.X = 130 * dir;
		Facing = (Facings) dir;
	}

	public bool RefillDash()
	{
		if (Dashes >= MaxDashes) return false;
		Dashes = MaxDashes;
		return true;
	}

	public override bool IsRiding(Solid solid) => On.Celeste.Player.RunIsRiding(this, solid);
	public override bool IsRiding(JumpThru jumpThru) => On.Celeste.Player.RunIsRiding(this, jumpThru);

	public bool orig_IsRiding(Solid solid) =>
		base.IsRiding(solid) || StateMachine.State == StClimb && CollideCheck(solid, Position + Vector2.UnitX * (int) Facing);

	public bool orig_IsRiding(JumpThru jumpThru) => base.IsRiding(jumpThru);

	public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
		On.Celeste.Player.RunDie(this, direction, evenIfInvincible, registerDeathInStats);

	/// <summary>
	/// evenIfInvincible and registerDeathInStats are ignored in this stub: any live player dies and
	/// no death is counted.
	/// </summary>
	public PlayerDeadBody orig_Die(Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
	{
		if (Dead) return null;
		Dead = true;
		PlayerDeadBody body = new(this, direction);
		Scene.Add(body);
		RemoveSelf();
		return body;
	}

	public void UpdateSprite() => On.Celeste.Player.RunUpdateSprite(this);

	// The animation follows the state.
	public void orig_UpdateSprite() => Sprite.Play(StateMachine.State switch {
		StClimb => "climbUp",
		StDash => "dash",
		StSwim => "swim",
		StNormal when !onGround => Speed.Y < 0 ? "jumpFast" : "fallFast",
		StNormal => Ducking ? "duck" : moveX != 0 ? "runFast" : "idle",
		_ => Sprite.CurrentAnimationID,
	});
}

public class PlayerSprite(PlayerSpriteMode mode) : Sprite
{
	public int HairCount = 4;
	public string CurrentAnimationID = "idle";
	/// <summary>
	/// Play only records the id; no frames advance.
	/// </summary>
	public void Play(string id) => CurrentAnimationID = id;
}

public class PlayerHair(PlayerSprite sprite) : Component(true, true)
{
	public Facings Facing = Facings.Right;
	public Color Color = Player.NormalHairColor;
	/// <summary>
	/// Does nothing, so the hair never follows the sprite.
	/// </summary>
	public void AfterUpdate() { }
}

// The dead body reloads the room after a moment.
public class PlayerDeadBody(Player player, Vector2 direction) : Entity(player.Position)
{
	private float timer = 1;

	public override void Update()
	{
		if ((timer -= Engine.DeltaTime) <= 0) SceneAs<Level>().Reload();
	}
}

public class DeathEffect(Color color, Vector2? offset = null) : Component(true, true);

public class Holdable() : Component(false, false)
{
	public bool SlowFall, SlowRun;
}

public class Leader() : Component(false, false)
{
	public readonly List<Follower> Followers = [];

	public void GainFollower(Follower follower)
	{
		Followers.Add(follower);
		follower.Leader = this;
	}
}

public class Follower() : Component(false, false)
{
	public Leader Leader;
}

public class PlayerCollider(Action<Player> onCollide, Collider collider = null, Collider featherCollider = null) : Component(false, false)
{
	public readonly Action<Player> OnCollide = onCollide;

	/// <summary>
	/// featherCollider is never used here, while the game's PlayerCollider switches to it when the
	/// player is in the feather state.
	/// </summary>
	public bool Check(Player player)
	{
		Collider own = Entity.Collider;
		if (collider != null) Entity.Collider = collider;
		bool hit = player.CollideCheck(Entity);
		Entity.Collider = own;
		return hit;
	}
}

// The talk button inside the box calls onTalk.
public class TalkComponent(Rectangle bounds, Vector2 drawAt, Action<Player> onTalk) : Component(true, false)
{
	public Entity UI;

	public override void Update()
	{
		if (Input.Talk.Pressed && Scene?.Tracker.GetEntity<Player>() is { } p && p.Right > Entity.X + bounds.Left &&
			p.Left < Entity.X + bounds.Right && p.Bottom > Entity.Y + bounds.Top && p.Top < Entity.Y + bounds.Bottom)
			onTalk(p);
	}
}
