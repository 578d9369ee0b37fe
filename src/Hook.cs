using System;
using System.Collections;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using Monocle;

using Celeste.Mod.VortexHelper.Entities;


namespace Celeste.Mod.Linja;

[Tracked]
public partial class Hook : Actor {

	public static int StHooked;

	/// <summary>
	/// Offset from the player's position to the rope's end on the player.
	/// </summary>
	public static Vector2 Offset = new(0, -7);
	public static Color ropeLight = new(153, 102, 102);
	public static Color ropeDark = new(102, 51, 51);
	public static Color hookLight = new(204, 204, 204);
	public static Color hookDark = new(102, 102, 102);
	public static Color extraJumpColor = new(191, 64, 64);
	public static readonly int[] waterYSpeeds = [60, 60, 60, 60, 60, 60, 55, 44, 30, 0, -30, -44, -55, -60, -60, -60, -60, -60, -60];

	public const int StDefault = 0;
	public const int StFlying  = 1;
	public const int StFixed   = 2;
	public const int StWayBack = 3;
	public const int StWayBackOff = 4;

	public int State;
	public Player Player;
	public Platform Platform;

	public Vector2 Speed;
	public Vector2 Direction;

	public Vector2 SpeedFloor;
	public float SpeedReserve;

	public float PullSpeed;
	public float GrabTimer;
	public float DashTimer;
	public float Length;

	public bool AirJumpOK;

	private static System.Func<Player, int> HookedUpdate = HookedRoutine;

	///<summary> Returns `true` if the given state is a state in which the hook may stay fixed without switching to `StHooked`. </summary>
	///<param name="state"> One of the `Int32`s in `Player`(`StClimb`, `StRedDash`, etc.) </param>
	public static bool IsCompatibleState(int state) =>
		state == Player.StDreamDash || state == Player.StLaunch || state == Player.StPickup;

	public Vector2 End => this.Player.ExactPosition + Offset;

	public float Slack => this.Length - (this.ExactPosition - this.End).Length();

	public static void Load() {
		Everest.Events.Player.OnRegisterStates   += OnRegisterStates;

		On.Celeste.ClimbBlocker.Check_Scene_Entity  += OnClimbCheck;
		On.Celeste.Solid.GetPlayerClimbing          += OnGetPlayerClimbing;
		On.Celeste.Player.IsRiding_Solid            += OnIsRidingSolid;
		On.Celeste.Player.IsRiding_JumpThru         += OnIsRidingJumpThru;
		On.Celeste.Player.NormalBegin               += OnNormalBegin;
		On.Celeste.Player.NormalUpdate              += OnNormalUpdate;
		On.Celeste.Player.DashUpdate                += OnDashUpdate;
		On.Celeste.Player.SwimUpdate                += OnSwimUpdate;
		On.Celeste.Player.UpdateSprite              += OnUpdateSprite;
		On.Celeste.BounceBlock.WindUpPlayerCheck    += OnCoreBlockCheck;
		On.Celeste.Cloud.Update                     += OnCloudUpdate;
		// grapple objects
		On.Celeste.FakeWall.Awake                   += OnFakeWallAwake;
		On.Celeste.HeartGem.Awake                   += OnHeartGemAwake;
		On.Celeste.FakeHeart.Awake                  += OnFakeHeartAwake;
		On.Celeste.Seeker.Awake                     += OnSeekerAwake;
	}


	public static void Unload() {
		Everest.Events.Player.OnRegisterStates   -= OnRegisterStates;

		On.Celeste.ClimbBlocker.Check_Scene_Entity  -= OnClimbCheck;
		On.Celeste.Solid.GetPlayerClimbing          -= OnGetPlayerClimbing;
		On.Celeste.Player.IsRiding_Solid            -= OnIsRidingSolid;
		On.Celeste.Player.IsRiding_JumpThru         -= OnIsRidingJumpThru;
		On.Celeste.Player.NormalBegin               -= OnNormalBegin;
		On.Celeste.Player.NormalUpdate              -= OnNormalUpdate;
		On.Celeste.Player.DashUpdate                -= OnDashUpdate;
		On.Celeste.Player.SwimUpdate                -= OnSwimUpdate;
		On.Celeste.Player.UpdateSprite              -= OnUpdateSprite;
		On.Celeste.BounceBlock.WindUpPlayerCheck    -= OnCoreBlockCheck;
		On.Celeste.Cloud.Update                     -= OnCloudUpdate;
		On.Celeste.FakeWall.Awake                   -= OnFakeWallAwake;
		On.Celeste.HeartGem.Awake                   -= OnHeartGemAwake;
		On.Celeste.FakeHeart.Awake                  -= OnFakeHeartAwake;
		On.Celeste.Seeker.Awake                     -= OnSeekerAwake;
	}


	/// <summary> Gets the `Hook` entity that belongs to the specified `Player`. If not exists, creates a new `Hook`. </summary>
	// the only public entry point for `Hook`
	public static Hook GetHook(Player player) {
		// well, highly likely there is exactly 1 Hook in the room. but if there are more, we filter out the invalid onces.
		foreach(Hook entity in player.Scene.Tracker.GetEntities<Hook>()) {
			// One hook is kept per player; a hook for another player is skipped.
			if(entity.Player == player)
				return entity;
		}
		// if this is the first time accessing `Hook` for this player, we create it.
		Hook newHook = new Hook(player);
		player.Scene.Add(newHook);
		return newHook;
	}


	///<summary> Returns `true` when the grapple is enabled in the current session. </summary>
	public static bool Enabled => Main.Session.EnableGrapple;


	// registers the `StHooked` state with its update and end routines.
	private static void OnRegisterStates(Player player) {
		StHooked = player.StateMachine.AddState("Hooked", HookedUpdate, null, null, HookedEnd);
	}


	// On.Celeste.ClimbBlocker.Check_Scene_Entity
	// while the grapple is enabled, the blocker reports blocking if the player does not slide along a wall or presses jump.
	private static bool OnClimbCheck(On.Celeste.ClimbBlocker.orig_Check_Scene_Entity orig, Scene scene, Entity entity) {
		return
			Enabled && (scene.Tracker.GetEntity<Player>()?.wallSlideDir == 0 || Input.Jump.Pressed) ? true :
			orig(scene, entity);
	}

	// returns the player whose hook is fixed on the given platform.
	private static Player GetPlayerHooking(Platform platform) {
		foreach(Player player in platform.Scene.Tracker.GetEntities<Player>()) {
			if(player.StateMachine.State == StHooked && GetHook(player).Platform == platform)
				return player;
		}
		return null;
	}


	// On.Celeste.Player.IsRiding_*
	// the player counts as riding the platform the hook is fixed on.
	private static bool IsHooking(Player player, Platform platform) {
		if(player.StateMachine.State != StHooked)
			return false;
		Hook hook = GetHook(player);
		if(hook.Platform != platform)
			return false;
		// On some moving platforms the player rides only when hanging below the hook on a taut
		// rope and in the air; clouds and bounce blocks always count; other platforms count while
		// reeling or while the platform is still.
		return
			platform is FloatySpaceBlock or(StarJumpBlock or MovingPlatform or SinkingPlatform) ?
				hook.End.Y > hook.Position.Y && hook.Slack < 1 ? !player.onGround : false :
			platform is Cloud or BounceBlock ? true : hook.PullSpeed != 0 || platform.LiftSpeed == Vector2.Zero;
	}


	// On.Celeste.Solid.GetPlayerClimbing
	// `Solid` should return the player when the Hook is attached on it.
	private static Player OnGetPlayerClimbing(On.Celeste.Solid.orig_GetPlayerClimbing orig, Solid block) =>
		// we do not modify the original behavior
		orig(block) ??
		GetPlayerHooking(block);


	// On.Celeste.Player.IsRiding_*
	// resets whether the player is riding the platform on `Solid`s
	private static bool OnIsRidingSolid(On.Celeste.Player.orig_IsRiding_Solid orig, Player player, Solid platform) =>
		IsHooking(player, platform) || orig(player, platform);

	// On.Celeste.Player.IsRiding_*
	private static bool OnIsRidingJumpThru(On.Celeste.Player.orig_IsRiding_JumpThru orig, Player player, JumpThru platform) =>
		IsHooking(player, platform) || orig(player, platform);


	// coroutine for fake dash
	private static IEnumerator FakeDashCoroutine(Player player) {
		while(player.dashCooldownTimer > Engine.DeltaTime)
			yield return null;
		player.CreateTrail();
		// the player is still "kind of" in a dash; return to the normal state.
		if(player.StateMachine.State == Player.StDash)
			player.StateMachine.State = Player.StNormal;
	}


	// update routine of the `StHooked` state.
	private static int HookedRoutine(Player player) {
		Hook hook = GetHook(player);
		// the rope from the hook to the player
		Vector2 rope = player.Position - hook.Position + Offset + player.movementCounter;
		Vector2 speedBefore = player.Speed;
		bool swimming = player.SwimCheck();
		int nextState = Player.StNormal;

		// a dash while hooked starts a dash along the rope
		if(player.CanDash && player.Holding == null) {
			player.StartDash();
			player.calledDashEvents = false;
			player.dashStartedOnGround = player.onGround;
			player.dashAttackTimer = 0.3f;
			player.dashCooldownTimer = 0.2f;
			player.dashRefillCooldownTimer = 0.1f;
			player.dashTrailTimer = 0;
			player.gliderBoostTimer = 0.55f;
			hook.DashTimer = 0.2f;
			player.Ducking = player.Ducking ? player.onGround || !player.CanUnDuck : player.demoDashed || Input.MoveY == 1;
			player.DashDir = new Vector2(player.moveX != 0 ? player.moveX : (int)player.Facing, 0);
			if(swimming) {
				player.DashDir = Input.GetAimVector(player.Facing);
				player.Dashes++;
			}
			if(Engine.TimeRate > 0.25f)
				Celeste.Freeze(0.05f);
			Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
			SlashFx.Burst(player.Center, player.DashDir.Angle());
			player.CallDashEvents();
		}

		bool dashing = hook.DashTimer > 0;
		if(dashing)
			hook.DashTimer -= Engine.DeltaTime;

		// reeling in shortens the rope
		if(Input.MoveY < 0 && !swimming || hook.PullSpeed != 0) {
			// Pull speed scales down for ropes shorter than 16 pixels; e.g. Length 8 gives 220 *
			// 0.5 = 110, or 165 while dashing.
			float targetSpeed = (dashing ? 330 : 220) * Math.Min(hook.Length / 16, 1);
			// Once nonzero, PullSpeed never drops here, so reeling continues until the rope is
			// under 8 pixels or the hook ends.
			hook.PullSpeed = Math.Max(hook.PullSpeed, targetSpeed);
			float pull = hook.PullSpeed * Engine.DeltaTime;
			// Negative slack (an overstretched rope) takes off up to half a frame's pull on top of
			// the pull; positive slack adds nothing.
			hook.Length -= pull + Calc.Clamp(hook.Slack, -pull / 2, 0);
		}

		if(hook.PullSpeed != 0 && hook.Slack < 0) {
			player.Speed = Calc.SafeNormalize(hook.Center - 3.5f * hook.Direction - hook.End) * hook.PullSpeed;
			if(hook.Length < 8)
				return Player.StNormal;
		} else {
			// where the player would rest below the hook
			Vector2 rest = hook.Position - hook.End;
			if(swimming) {
				if(!dashing && player.dashRefillCooldownTimer <= 0)
					player.RefillDash();
				if(!dashing)
					nextState = player.SwimUpdate();
				else if(Vector2.Dot(player.Speed, player.DashDir) < 180)
					player.Speed = 180 * player.DashDir;
				if(Input.MoveY == 0 && player.Speed.Y < 0 && player.Speed.Y >= -60 && !player.CollideCheck<Water>(player.Position - Vector2.UnitY * 9))
					player.Speed.Y = 0;
			} else if(player.onGround) {
				if(!dashing)
					nextState = player.NormalUpdate();
				else if(player.Speed.X * player.DashDir.X < 240)
					player.Speed.X = 240 * player.DashDir.X;
			} else {
				Vector2 accel = new Vector2(480 * player.moveX, 720);
				if(player.SceneAs<Level>().InSpace)
					accel.Y *= 0.6f;
				if(player.Holding?.SlowFall ?? false)
					accel *= 0.5f;
				if(player.Holding?.SlowRun ?? false)
					accel = new Vector2(accel.X * 0.8f, accel.Y * 1.25f);
				rest = hook.Position + Calc.SafeNormalize(accel, hook.Length) - hook.End;
				if(dashing)
					accel.X += 480 * (player.moveX == 0 ? (int)player.Facing : player.moveX);
				else
					accel.X -= player.Speed.X;
				player.Speed += accel * Engine.DeltaTime;
			}

			if(Input.Jump.Pressed && player.jumpGraceTimer > 0)
				player.Jump();
			else if(Input.Jump.Pressed && player.CanUnDuck && player.WallJumpCheck(1))
				player.WallJump(-1);
			else if(Input.Jump.Pressed && player.CanUnDuck && player.WallJumpCheck(-1))
				player.WallJump(1);
			else if(Input.Jump.Check && player.varJumpTimer > 0)
				player.Speed.Y = Math.Min(player.Speed.Y, player.varJumpSpeed);
			else
				player.varJumpTimer = 0;
			player.fastJump = true;

			// the rope is taut: swing around the hook
			if((rope + player.Speed * Engine.DeltaTime).Length() > hook.Length) {
				bool slow = speedBefore.Length() < 90;
				if(slow && player.onGround && !swimming) {
					// Slow on the ground, the player slides horizontally to the point where the
					// rope is exactly Length long; this takes the square root of Length squared
					// minus rope.Y squared, or 0, straight under the hook, when rope.Y is longer.
					float reach = (float)Math.Sqrt(Math.Max(hook.Length * hook.Length - rope.Y * rope.Y, 0));
					player.Speed = new Vector2((reach * Math.Sign(rope.X) - rope.X) / Engine.DeltaTime, 0);
				} else {
					float tangential = Vector2.Dot(player.Speed, Calc.SafeNormalize(Calc.Perpendicular(rope)));
					// The angle step is the tangential distance divided by the radius, i.e. arc
					// length over Length in radians.
					float angle = rope.Angle() + tangential * Engine.DeltaTime / hook.Length;
					player.Speed = (Calc.AngleToVector(angle, hook.Length) - rope) / Engine.DeltaTime;
				}
				// A slow player within 8 pixels of the rest point who is not moving toward it is
				// nudged there at 120 pixels per second squared.
				if(slow && rest.Length() < 8 && Vector2.Dot(player.Speed, rest) < 0.001f)
					player.Speed = Calc.Approach(player.Speed, rest / Engine.DeltaTime, 120 * Engine.DeltaTime);
				if(rope.Y < 0)
					player.varJumpTimer = 0;
			}

			// Only a player who had no horizontal speed and is pushing into a wall clings to it
			// and slides; while dashing, one pixel per frame of push is kept.
			if(speedBefore.X == 0 && player.CollideCheck<Solid>(player.Position + Vector2.UnitX * Math.Sign(player.Speed.X))) {
				player.wallSlideDir = Math.Sign(player.Speed.X);
				player.Speed.X = dashing ? Math.Sign(player.Speed.X) / Engine.DeltaTime : 0;
				player.Speed.Y = Calc.Approach(player.Speed.Y, 0, 60 * Engine.DeltaTime);
			}
			if(speedBefore.Y == 0 && player.CollideCheck<Solid>(player.Position + Vector2.UnitY * Math.Sign(player.Speed.Y)))
				player.Speed = new Vector2(Calc.Approach(player.Speed.X, 0, 60 * Engine.DeltaTime), 0);
		}

		// SpeedFloor keeps the smallest absolute speed seen while hooked and drops to zero on any
		// axis whose sign flips, so HookedEnd only removes speed the swing did not gain.
		hook.SpeedFloor = Vector2.Min(hook.SpeedFloor, Calc.Abs(player.Speed));
		if(player.Speed.X * speedBefore.X < 0)
			hook.SpeedFloor.X = 0;
		if(player.Speed.Y * speedBefore.Y < 0)
			hook.SpeedFloor.Y = 0;

		if(dashing) {
			if(!player.onGround && !swimming)
				player.DashDir = Calc.SafeNormalize(player.Speed);
			player.dashTrailTimer -= Engine.DeltaTime;
			if(player.dashTrailTimer <= 0) {
				player.dashTrailTimer = 0.08f;
				player.CreateTrail();
			}
			// releasing the grab during the dash turns it into a regular dash
			if(!Input.GrabCheck) {
				// Ending the hooked dash sets the raw state to StDash first, so HookedEnd sees a
				// state other than StNormal and does not re-enter the hooked state.
				if(player.Speed.Length() < 240)
					player.Speed = player.DashDir * 240;
				player.StateMachine.state = Player.StDash;
				HookedEnd(player);
				// The coroutine ends the faked dash once the dash cooldown has run out.
				player.Add(new Coroutine(FakeDashCoroutine(player)));
				return Player.StDash;
			}
		}

		// Only dream dash, launch and pickup may replace the hooked state; any other state the
		// inner updates ask for is dropped, so the player stays hooked until the hook itself ends
		// the grapple.
		return IsCompatibleState(nextState) ? nextState : StHooked;
	}


	// player ends the `StHooked` state.
	// While the hook stays fixed, a switch to `StNormal` is turned back into `StHooked`.
	private static void HookedEnd(Player player) {
		Hook hook = GetHook(player);
		// While the hook is fixed and not reeling, leaving to StNormal is undone by writing the
		// raw state field, which skips the state machine's begin/end calls, so this method is not
		// entered again.
		if(hook.State == StFixed && hook.PullSpeed == 0) {
			if(player.StateMachine.State == Player.StNormal) {
				player.StateMachine.state = StHooked;
				return;
			} else if(IsCompatibleState(player.StateMachine.State))
				return;
		}
		// Don't use `Math.Min(Math.Max(...), ...)` if it is possible to break `min < max` contract.
		float speedX = Calc.Approach(player.Speed.X, 0, hook.SpeedFloor.X);
		// The product is positive only when speedX is nonzero and lies farther from zero than the
		// reserve on the same side, or the reserve is on the other side; e.g. reserve 30, speedX
		// 50 gives 50*20 > 0, so the reserve becomes 50.
		if(speedX * (speedX - hook.SpeedReserve) > 0)
			hook.SpeedReserve = speedX;
		float speedY = Calc.Approach(player.Speed.Y, 0, hook.SpeedFloor.Y);
		player.wallSlideTimer = 1.2f;
		player.maxFall = Math.Max(player.maxFall, speedY);
		player.AutoJump = speedY < -40;
		player.AutoJumpTimer = 0;
		if(speedY < -45f) {
			// The variable-jump time grows with upward speed and is capped at 0.06 s; e.g. speedY
			// -207 gives (-207+45)/-2700 = 0.06.
			player.varJumpTimer = Math.Max(player.varJumpTimer, Math.Min((speedY + 45) / -2700, 0.06f));
			player.varJumpSpeed = player.Speed.Y;
		}
		if(speedY < -105) {
			player.gliderBoostTimer = 0.55f;
			player.gliderBoostDir = -Vector2.UnitY;
		}
		player.Speed += player.LiftSpeed;

		hook.State = StWayBackOff;
		hook.AirJumpOK = Main.Session.ExtraJump && !player.onGround;
		hook.Platform = null;
		hook.TreatNaive = false;
		hook.GrabTimer = Input.GrabCheck ? 1 : 0;
	}


	private static void handleHook(Player player, Hook hook) {
		hook.GrabTimer = Input.GrabCheck ? hook.GrabTimer + Engine.DeltaTime : 0;
		// Only a grab press held for less than 0.1 s fires; setting GrabTimer to 1 stops the same
		// hold from firing again until grab is released.
		if(hook.GrabTimer > 0 && hook.GrabTimer < 0.1f && hook.State != StFlying && !player.SwimUnderwaterCheck()) {
			// prevents overriding the hook unless the hold button is released during grapple
			hook.GrabTimer = 1;
			Audio.Play("event:/Tordemex/hookshoot", hook.Position);
			hook.State = StFlying;
			hook.Position = player.Position + Offset;
			hook.movementCounter = player.movementCounter;
			hook.Direction = new Vector2(Input.MoveX != 0 ? (int)Input.MoveX : (int)player.Facing, -1);
			Vector2 speed = player.Speed;
			if(player.StateMachine.State == Player.StDash && player.DashDir == Vector2.Zero) {
				// the dash direction is not decided yet, so we use the aimed direction.
				speed = player.CorrectDashPrecision(player.lastAim) * 240;
				// A pre-dash horizontal speed larger than the aimed dash speed in the same
				// direction is kept.
				if(player.beforeDashSpeed.X * speed.X > speed.X * speed.X) {
					speed.X = player.beforeDashSpeed.X;
				}
				if(player.CollideCheck<Solid>(player.Position + Vector2.UnitX * Math.Sign(speed.X))) {
					speed.X = 0;
				}
				if(player.CollideCheck<Solid>(player.Position + Vector2.UnitY * Math.Sign(speed.Y))) {
					speed.Y = 0;
				}
			}
			speed += player.SceneAs<Level>()?.Wind * .1f ?? Vector2.Zero;
			// The hook leaves at 360 in the aim direction, always tilted upward since Direction.Y
			// is -1, added to the player's speed.
			hook.Speed = speed + 360 * hook.Direction;
		}
	}


	// On.Celeste.Player.NormalBegin     <---   Current -+
	//                                      "State = 0"  |
	//                                                   V
	// On.Celeste.Player.NormalUpdate    ---> HookedEnd -+
	// On.Celeste.Player.DashUpdate            |
	// On.Celeste.Player.SwimUpdate      ------+
	private static void OnNormalBegin(On.Celeste.Player.orig_NormalBegin orig, Player player) {
		if(!Enabled) orig(player);
		else if(IsCompatibleState(player.StateMachine.PreviousState) && GetHook(player).State == Hook.StFixed)
			// this means `get a hook` is success, just updated it's state.
			player.StateMachine.State = Hook.StHooked;
		else if(player.StateMachine.PreviousState != Hook.StHooked)
			orig(player);
	}


	private static int OnNormalUpdate(On.Celeste.Player.orig_NormalUpdate orig, Player player) {
		if(!Enabled) return orig(player);
		float speedX = player.Speed.X;
		int state = orig(player);
		player.climbTriggerDir = 0;
		Hook hook = GetHook(player);
		handleHook(player, hook);
		// The extra air jump only fires outside a long variable jump (varJumpTimer under 0.2 s)
		// and is used up once.
		if(Input.Jump.Pressed && hook.AirJumpOK && player.varJumpTimer < 0.2f) {
			hook.AirJumpOK = false;
			player.dreamJump = false;
			player.Jump();
		}
		// The reserve is dropped as soon as the input is neutral or points against it.
		if(Input.MoveX * hook.SpeedReserve <= 0) {
			hook.SpeedReserve = 0;
		}
		// 3f moves player in S(5, 3.5) (x^2/25 + y^2/9 = 1), 2f moves in S(sqrt 6, 2), 1f means L(1).
		if(Math.Abs(speedX) <= Math.Abs(hook.SpeedReserve) && Math.Abs(player.Speed.X) < Math.Abs(speedX)) {
			float force = (speedX - player.Speed.X) / 3f;
			player.Speed.X += 2 * force;
			hook.SpeedReserve -= force;
		}
		return state;
	}


	private static int OnDashUpdate(On.Celeste.Player.orig_DashUpdate orig, Player player) {
		if(!Enabled) return orig(player);
		int state = orig(player);
		Hook hook = GetHook(player);
		handleHook(player, hook);
		if(Input.Jump.Pressed && hook.AirJumpOK && player.varJumpTimer < 0.2f
			&& Math.Abs(player.DashDir.Y) < 0.1f && player.CanUnDuck) {
			hook.AirJumpOK = false;
			player.SuperJump();
			return Player.StNormal;
		}
		return state;
	}


	private static int OnSwimUpdate(On.Celeste.Player.orig_SwimUpdate orig, Player player) {
		if(Enabled) handleHook(player, GetHook(player));
		return orig(player);
	}


	// On.Celeste.Player.UpdateSprite
	// while hooked, the sprite is chosen as in the normal state; the raw state write skips begin/end.
	private static void OnUpdateSprite(On.Celeste.Player.orig_UpdateSprite orig, Player player) {
		if(player.StateMachine.State != StHooked) {
			orig(player);
			return;
		}
		player.StateMachine.state = Player.StNormal;
		orig(player);
		player.StateMachine.state = StHooked;
	}


	/// <summary>
	/// Lets core blocks react to a player whose hook is fixed on them.
	/// </summary>
	/// <returns>`Player` is climbing or hooking `block`; otherwise, `null`.</returns>
	// On.Celeste.BounceBlock.WindUpPlayerCheck
	private static Player OnCoreBlockCheck(On.Celeste.BounceBlock.orig_WindUpPlayerCheck orig, BounceBlock block) => 
		orig(block) is { } player ? player :
		!Enabled ? null :
		block.GetPlayerClimbing() is { } player2 && player2.StateMachine.State == StHooked ?
		player2 : null;


	// On.Celeste.Cloud.Update
	private static void OnCloudUpdate(On.Celeste.Cloud.orig_Update orig, Cloud cloud) {
		Player player = GetPlayerHooking(cloud);
		if(player == null) {
			orig(cloud);
			return;
		}

		float speedY = player.Speed.Y;
		player.Speed.Y = 0;
		orig(cloud);
		// A cloud launch sets Speed.Y to -200; this is detected after zeroing the player's speed,
		// so any other change restores the saved speed.
		if(player.Speed.Y == -200)
			player.StateMachine.State = Player.StNormal;
		else
			player.Speed.Y = speedY;
	}


	// On.Celeste.FakeWall.Awake
	private static void OnFakeWallAwake(On.Celeste.FakeWall.orig_Awake orig, FakeWall wall, Scene scene) {
		orig(wall, scene);
		wall.Add(new HookCollider(hook => {
			if(!wall.fade) {
				(scene as Level).Session.DoNotLoad.Add(wall.eid);
				wall.fade = true;
				Audio.Play("event:/game/general/secret_revealed", wall.Center);
			}
		}));
	}


	// On.Celeste.HeartGem.Awake
	private static void OnHeartGemAwake(On.Celeste.HeartGem.orig_Awake orig, HeartGem heart, Scene scene) {
		orig(heart, scene);
		heart.Add(new HookCollider(hook => { if(!heart.collected) heart.Collect(hook.Player); }));
	}


	// On.Celeste.FakeHeart.Awake
	private static void OnFakeHeartAwake(On.Celeste.FakeHeart.orig_Awake orig, FakeHeart heart, Scene scene) {
		orig(heart, scene);
		heart.Add(new HookCollider(hook => { if(heart.Visible) heart.Collect(hook.Player, hook.Speed.Angle()); })); // apparently `collected` cannot detect collacted fh
	}


	// On.Celeste.Seeker.Awake
	private static void OnSeekerAwake(On.Celeste.Seeker.orig_Awake orig, Seeker seeker, Scene scene) {
		orig(seeker, scene);
		seeker.Add(new HookCollider(hook => {
			if(seeker.State.State != Seeker.StRegenerate) {
				seeker.State.State = Seeker.StStunned;
				seeker.Speed = Calc.SafeNormalize(hook.Speed, 120);
				seeker.scaleWiggler.Start();
				hook.State = StWayBackOff;
			}
		}, new Circle(8)));
	}


	public void FloorBoosterInteraction() {
		foreach(FloorBooster fb in this.CollideAll<FloorBooster>()) {
			if(!fb.IceMode && this.Direction.Y == (fb.Ceiling ? -1 : 1)) {
				float speed = 60 * (int)fb.Facing;
				this.MoveH(speed * Engine.DeltaTime);
				this.Player.LiftSpeed = new Vector2(speed, 0);
			}
		}
	}

	public bool FloorIceCheck() {
		foreach(FloorBooster fb in this.CollideAll<FloorBooster>()) {
			if(fb.IceMode) {
				return false;
			}
		}
		return true;
	}


	public Hook(Player player) : base(player.Position) {
		this.Player = player;
		this.Depth  = -13000;
		this.Collider = new Hitbox(1, 1);
		this.Tag = Tags.TransitionUpdate;
	}


	public override bool IsRiding(Solid platform) =>
		this.Platform == platform;
	
	public override bool IsRiding(JumpThru platform) =>
		this.Platform == platform;


	public void MoveSmooth(Vector2 move, Collision onCollide = null) {
		// The movement is split into quarters so that the hook collides smoothly between solids, even if both col and row collide simultaneously.
		for(int i = 0; i < 4 ; i++) {
			// Moving stops at the first quarter step that collides, so OnCollision runs at most
			// once per call.
			if(this.MoveH(move.X * .25f, this.OnCollision) || this.MoveV(move.Y * .25f, this.OnCollision))
				break;
		}
	}


	/// <summary>
	/// The state is set to -1 first so HookedEnd, run by the state change, does not see StFixed and
	/// put the player back into the hooked state.
	/// </summary>
	public void EndGrapple(int nextState) {
		this.State = -1;
		if(this.Player.StateMachine.State == StHooked) this.Player.StateMachine.State = Player.StNormal;
		this.State = nextState;
	}


	// Hook
	public override void Update() {
		base.Update();

		// The extra jump is lost on landing or death.
		this.AirJumpOK = this.AirJumpOK && !this.Player.onGround && !this.Player.Dead;

		if(this.SpeedReserve * this.Player.Speed.X < 0)
			this.SpeedReserve = 0;

		if(this.State == StDefault) {
			// the idle hook follows the player.
			this.Position = this.Player.Position + Offset;
			this.movementCounter = this.Player.movementCounter;
			this.Length     = 0;
			return;
		}

		Level level = this.SceneAs<Level>();
		Vector2 pos = this.ExactPosition + (this.State == StFixed ? Vector2.Zero : this.Player.Speed * Engine.DeltaTime);
		// the rope snaps if it is stretched too far.
		if(this.Length - (pos - this.End).Length() < -16) this.EndGrapple(0);

		// currently input-bound.
		if(this.State != StWayBackOff)
			if(!Input.GrabCheck || level.Transitioning || level.InCutscene || this.Player.Dead || this.Player.StateMachine.State == Player.StAttract )
				this.EndGrapple(StWayBackOff);
		if(this.State == StFlying) {
			if(this.Length > 90) {
				this.State = StWayBack;
			} else {
				this.MoveSmooth(this.Speed * Engine.DeltaTime, this.OnCollision);
			}
			this.Length = (this.Position - this.End).Length();
		} else if(this.State == StFixed) {
			// if the fixed hook detaches from the platform, the grapple returns.
			if(!this.CollideCheck(this.Platform, this.Position + this.Direction) && !this.MoveH(this.Direction.X)) this.EndGrapple(StWayBackOff);

			if(IsCompatibleState(this.Player.StateMachine.State)) {
				// the taut rope pulls the player towards the hook.
				Vector2 vec = Calc.SafeNormalize(this.Position - this.End, Math.Max(-this.Slack, 0));
				this.Player.Speed += vec / Engine.DeltaTime;
				this.Player.NaiveMove(vec);
			}

			// wall boosters carry the hook upwards.
			foreach(WallBooster wb in this.CollideAll<WallBooster>()) {
				if(!wb.IceMode && this.Direction.X == (int)wb.Facing) {
					this.MoveV(-60 * Engine.DeltaTime);
					this.Player.LiftSpeed = new Vector2(0, -60);
				}
			}
			// the vortex helper's FloorBooster is handled here.
			if(Everest.Loader.DependencyLoaded(new EverestModuleMetadata() { Name = "VortexHelper"})) {
				this.FloorBoosterInteraction();
			}
			return;

		} else if(this.State == StWayBack || this.State == StWayBackOff) {
			// the rope is reeled back towards the player.
			this.Length = Calc.Approach(this.Length, 0, 480 * Engine.DeltaTime); // with this 480, 30 frames the rope gets 240px away
			// The hook closes at most the amount the rope is overstretched each frame, so it
			// follows the shrinking Length.
			Vector2 end = Calc.Approach(this.ExactPosition, this.End, Math.Max(-this.Slack, 0));
			this.Speed = (end - this.ExactPosition) / Engine.DeltaTime;
			if(this.State == StWayBack)
				this.MoveSmooth(end - this.ExactPosition, this.OnCollision);
			else
				this.NaiveMove(end - this.ExactPosition);
			// The return ends only when the hook reaches the player exactly.
			if(this.ExactPosition == this.End)
				this.State = StDefault;
		}
		foreach(HookCollider collider in level.Tracker.GetComponents<HookCollider>()) {
			if(collider.Check(this))
				collider.OnCollide(this);
		}
	}


	public char GetTile(Platform platform, Vector2 position) {
		// infers the character representing the tile type of the platform at the given position.

		switch (platform) {
			case SolidTiles solid:
				// Tile coordinates are 8-pixel cells relative to the grid; outside the grid the
				// tile is '\0'.
				int sx = (int)(position.X - solid.X) / 8, sy = (int)(position.Y - solid.Y) / 8;
				return sx < 0 || sy < 0 || sx >= solid.Grid.CellsX || sy >= solid.Grid.CellsY ?
					'\0' : solid.tileTypes[sx, sy];
			
			case FloatySpaceBlock fb:
				return fb.tileType;
			case CrumbleWallOnRumble cwor:
				return cwor.tileType;
			case ExitBlock ebk:
				return ebk.tileType;
			case DashBlock db:
				return db.tileType;
			case FallingBlock fb:
				// `highlight` shows darker colors when the Crushers begin to fall
				return (fb.highlight?.Alpha ?? 0) > .5f ? 'G' : fb.TileType;
			case FinalBossMovingBlock fb1:
				return fb1.highlight.Alpha > .5f ? 'G' : 'g';
			// `Solid` without tiles
			case IntroCrusher:
				return '3';
		}
		return ' ';
	}


	public void OnCollision(CollisionData data) {
		// stopping at the edge.
		if(!base.SceneAs<Level>().IsInBounds(this.Position + Vector2.UnitY, 7) || data.Hit is InvisibleBarrier) {
			this.State = StWayBackOff;
			return;
		}
		if(data.Hit is DashSwitch dashSwitch && dashSwitch.pressDirection == data.Direction) {
			dashSwitch.OnDashCollide(null, data.Direction);
			return;
		}
		
		this.Speed = Vector2.Zero;
		Vector2 contactPos = this.Position + data.Direction;
		char tile = this.GetTile(data.Hit, contactPos);
		int surface = (data.Hit as SolidTiles)?.SurfaceSoundIndexAt(contactPos) ?? data.Hit.SurfaceSoundIndex;
		// Certain tile characters hit from the side or from below count as surface 8.
		if((tile == 'i' || tile == 'b') && data.Direction.Y < 1)
			surface = 8;
		// Consider `d` and ` ` as a ground tile.
		else if(surface == 8 && (tile == 'd' || tile == ' '))
			surface = 6;
		else if(surface == 7 && data.Hit is ZipMover)
			surface = 9; // metal(7) used by: exit block, zip movers, (icicles), fake blocks. 

		// if the grapple lands on it, record the state, the type of surface, and the attached position.
		// The `Platform` will be attached to the grapple, which attracts the player in the next `Hook.Update`.
		// Otherwise the grapple returns back.
		bool grapOK = ((long)Main.Session.NonGrapSurfaces & 1L << surface) == 0;
		foreach(ClimbBlocker cb in this.CollideAllByComponent<ClimbBlocker>()) {
			if(cb.Blocking) grapOK = false;
		}
		if(Everest.Loader.DependencyLoaded(new EverestModuleMetadata() { Name = "VortexHelper" }))
			grapOK = grapOK && this.FloorIceCheck();
		if(grapOK) {
			this.State      = StFixed;
			this.Length     = (this.Position - this.End).Length();
			this.Platform   = data.Hit;
			this.TreatNaive = true;
			this.PullSpeed  = 0;
			this.Direction  = data.Direction;
			// A hook landing mid-dash keeps the remaining dash time less one frame for the hooked
			// dash.
			this.DashTimer  = this.Player.StateMachine.State == Player.StDash ?
				this.Player.dashCooldownTimer - Engine.DeltaTime : 0; // compensate the dash cooldown frame.
			if(this.Player.StateMachine.State != Player.StNormal)
				this.Player.varJumpTimer = 0;
			if(this.Player.StateMachine.State == Player.StDash && this.Player.DashDir == Vector2.Zero)
				this.Player.Speed = this.Player.beforeDashSpeed;
			if(!IsCompatibleState(this.Player.StateMachine.State))
				this.Player.StateMachine.State = StHooked;
			// Falling speed up to maxFall and the current reserve are kept out of SpeedFloor, so
			// they survive the hooked state.
			Vector2 stickyFuel = new Vector2(this.SpeedReserve, this.Player.Speed.Y >= 0 ? this.Player.maxFall : 0);
			this.SpeedFloor = Calc.Abs(this.Player.Speed - stickyFuel);
			Audio.Play("event:/Tordemex/hooklanded", this.Position);
		} else {
			this.State = StWayBackOff;
			Audio.Play("event:/Tordemex/non_grap_tile", this.Position);
		}
		
		Dust.Burst(this.Position, Calc.Angle(-this.Direction), 8,
			new ParticleType(ParticleTypes.Dust) { Color = grapOK ? ropeLight : hookDark, Color2 = Color.White, ColorMode = ParticleType.ColorModes.Choose });
	}


	public static SimpleCurve AddCurve(SimpleCurve curve, Vector2 d) => new SimpleCurve(curve.Begin + d, curve.End + d, curve.Control + d);


	public static void RenderHook(Vector2 position, Vector2 end, Vector2 direction, float length, float slack, Color? color = null) {
		// The rope sags at its midpoint by slack plus 3 pixels, never upward.
		SimpleCurve vanilla = new(position, end, (position + end) / 2 + Vector2.UnitY * Math.Max(slack + 3, 0));
		// the rope outline is drawn one pixel below the rope.
		vanilla = AddCurve(vanilla, Vector2.UnitX);
		SimpleCurve curve = AddCurve(vanilla, Vector2.UnitY);
		curve.Render(Color.Black, (int)length / 2);
		// the rope is drawn in segments of alternating colors.
		Vector2 last = vanilla.Begin;
		// Segments are 2 pixels long, coloured light for one segment and dark for the next two;
		// the outline uses half the length as its resolution.
		for(int i = 2; i <= length; i += 2) {
			Vector2 p = vanilla.GetPoint(i / length);
			Draw.Line(last, p, color ?? (i % 6 == 2 ? ropeLight : ropeDark));
			last = p;
		}
		// without a direction, the hook points away from the player.
		Vector2 next = position + direction;
		bool hasDirection = direction != Vector2.Zero;
		// Without a stick direction the hook points by sign from the player to the hook, e.g.
		// (1,-1) for up-right.
		direction = hasDirection ? direction : new Vector2(Math.Sign(position.X-end.X), Math.Sign(position.Y-end.Y));
		Vector2 ortho = hasDirection ?
			new(direction.Y - direction.X, direction.X - direction.Y) : new(-direction.X, 0);
		Vector2 more_ortho = hasDirection ?
			new(-direction.Y - direction.X, -direction.X - direction.Y) : Vector2.UnitY;
		Draw.Point(next, color ?? hookDark);
		Draw.Point(next + direction, color ?? hookLight);
		Draw.Point(next + direction + ortho, color ?? hookLight);
		Draw.Point(next + direction + more_ortho, color ?? hookLight);
		Draw.Point(next + 2*direction, Color.Black);
		Draw.Point(next + 2*direction +   ortho, Color.Black);
		Draw.Point(next + 2*direction + 2*ortho, Color.Black);
		Draw.Point(next + 2*direction + more_ortho, Color.Black);
		Draw.Point(next + 2*direction + 2*more_ortho, Color.Black);
	}
	

	public override void Render() {
		if(this.AirJumpOK && this.State != StFixed && Hook.Enabled) {
			Draw.Circle(this.Player.Position - 21*Vector2.UnitY, 2, Color.Black, 2);
			Draw.Circle(this.Player.Position - 21*Vector2.UnitY, 1, extraJumpColor, 2);
		}
		if(this.State != StDefault) RenderHook(this.Position, this.End, this.State == StFixed ? this.Direction : Vector2.Zero, this.Length, this.Slack);
	}
}
