// Stand-ins for the game's platforms and objects that the mod's hook meets, each with plain behaviour and
// placeable from a map line by its name. Written from the mod's calls.
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
	[Tracked]
	public abstract class Platform(Vector2 position) : Entity(position)
	{
		public Vector2 LiftSpeed;
		public int SurfaceSoundIndex = 8;
		private Vector2 counter;

		public virtual DashCollisionResults OnDashCollide(Player player, Vector2 direction) => DashCollisionResults.NormalCollision;

		public override void Update()
		{
			base.Update();
			LiftSpeed = Vector2.Zero;
		}

		public bool Ridden(Actor actor) => this is Solid solid ? actor.IsRiding(solid) : actor.IsRiding((JumpThru) this);
		public Player GetPlayerRider() => Scene.Tracker.GetEntities<Player>().Cast<Player>().FirstOrDefault(Ridden);
		public bool HasPlayerRider() => GetPlayerRider() != null;

		public void MoveH(float amount) => Move(new Vector2(amount, 0));
		public void MoveV(float amount) => Move(new Vector2(0, amount));

		// A moving platform carries the actors riding it.
		private void Move(Vector2 amount)
		{
			// Only riders move with the platform here, shifted by whole pixels while the platform
			// is not collidable. The game's Solid also pushes and squishes actors in its path,
			// which this stub never does.
			LiftSpeed = amount / Engine.DeltaTime;
			counter += amount;
			Vector2 move = new(MathF.Round(counter.X), MathF.Round(counter.Y));
			counter -= move;
			List<Actor> riders = Scene.Tracker.GetEntities<Actor>().Cast<Actor>().Where(Ridden).ToList();
			Collidable = false;
			foreach (Actor actor in riders)
			{
				actor.MoveH(move.X);
				actor.MoveV(move.Y);
				actor.LiftSpeed = LiftSpeed;
			}
			Collidable = true;
			Position += move;
		}
	}

	[Tracked]
	public class Solid : Platform
	{
		public Solid(Vector2 position, float width, float height, bool safe) : base(position) => Collider = new Hitbox(width, height);
		public Solid(EntityData data, Vector2 offset) : this(data.Position + offset, data.Width, data.Height, true) { }

		public Player GetPlayerClimbing() => On.Celeste.Solid.Run(this);

		public Player orig_GetPlayerClimbing() => Scene.Tracker.GetEntities<Player>().Cast<Player>()
			.FirstOrDefault(p => p.StateMachine.State == Player.StClimb && p.CollideCheck(this, p.Position + Vector2.UnitX * (int) p.Facing));
	}

	[Tracked]
	public class JumpThru : Platform
	{
		public JumpThru(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, 5);
	}

	// The room's tiles; a map's `tile` line gives a tile type its surface sound index, others have 0.
	public class SolidTiles : Solid
	{
		public readonly Grid Grid;
		public readonly char[,] tileTypes;
		private readonly Dictionary<char, int> surfaces;

		public SolidTiles(LevelData room, MapData map) : base(Vector2.Zero, 0, 0, true)
		{
			Collider = Grid = new Grid(room.Tiles.Max(r => r.Length), room.Tiles.Count, 8, 8);
			tileTypes = new char[Grid.CellsX, Grid.CellsY];
			surfaces = map.SurfaceIndex;
			for (int x = 0; x < Grid.CellsX; x++)
				for (int y = 0; y < Grid.CellsY; y++)
					Grid.Data[x, y] = (tileTypes[x, y] = x < room.Tiles[y].Length ? room.Tiles[y][x] : '0') != '0';
		}

		public int SurfaceSoundIndexAt(Vector2 at)
		{
			int x = (int) (at.X - X) / 8, y = (int) (at.Y - Y) / 8;
			return x < 0 || y < 0 || x >= Grid.CellsX || y >= Grid.CellsY ? 0 : surfaces.GetValueOrDefault(tileTypes[x, y]);
		}
	}

	[CustomEntity("invisibleBarrier")]
	public class InvisibleBarrier(EntityData data, Vector2 offset) : Solid(data, offset);

	[CustomEntity("introCrusher")]
	public class IntroCrusher(EntityData data, Vector2 offset) : Solid(data, offset);

	[CustomEntity("starJumpBlock")]
	public class StarJumpBlock(EntityData data, Vector2 offset) : Solid(data, offset);

	// A block of tiles sounds as its tile type does.
	public class TiledSolid : Solid
	{
		public char tileType;

		public TiledSolid(Vector2 position, int width, int height, char tile) : base(position, width, height, true)
		{
			tileType = tile;
			SurfaceSoundIndex = (Engine.Scene as Level)?.Session.MapData.SurfaceIndex.GetValueOrDefault(tile) ?? 0;
		}

		public TiledSolid(EntityData data, Vector2 offset) : this(data.Position + offset, data.Width, data.Height, data.Char("tiletype", '3')) { }
	}

	[CustomEntity("floatySpaceBlock")]
	public class FloatySpaceBlock(EntityData data, Vector2 offset) : TiledSolid(data, offset);

	[CustomEntity("crumbleWallOnRumble")]
	public class CrumbleWallOnRumble(EntityData data, Vector2 offset) : TiledSolid(data, offset);

	[CustomEntity("exitBlock")]
	public class ExitBlock(EntityData data, Vector2 offset) : TiledSolid(data, offset);

	[CustomEntity("dashBlock")]
	public class DashBlock(EntityData data, Vector2 offset) : TiledSolid(data, offset);

	[CustomEntity("finalBossMovingBlock")]
	public class FinalBossMovingBlock(EntityData data, Vector2 offset) : Solid(data, offset)
	{
		public TileGrid highlight = new() { Alpha = 0 };
	}

	[CustomEntity("movingPlatform")]
	public class MovingPlatform(EntityData data, Vector2 offset) : JumpThru(data, offset);

	[CustomEntity("sinkingPlatform")]
	public class SinkingPlatform(EntityData data, Vector2 offset) : JumpThru(data, offset);

	// Launches a rider up at 200 px/s.
	[CustomEntity("cloud")]
	public class Cloud(EntityData data, Vector2 offset) : JumpThru(data, offset)
	{
		public override void Update() => On.Celeste.Cloud.Run(this);

		public void orig_Update()
		{
			base.Update();
			if (GetPlayerRider() is { } player && player.Speed.Y >= 0) player.Speed.Y = -200;
		}
	}

	// Winds up when WindUpPlayerCheck returns a player.
	[CustomEntity("bounceBlock")]
	public class BounceBlock(EntityData data, Vector2 offset) : Solid(data, offset)
	{
		public bool WindingUp;
		public Player WindUpPlayerCheck() => On.Celeste.BounceBlock.Run(this);
		/// <summary>
		/// Only a rider winds the block up in this stub. The game's check also counts a player
		/// climbing either side of it.
		/// </summary>
		public Player orig_WindUpPlayerCheck() => GetPlayerRider();

		public override void Update()
		{
			base.Update();
			WindingUp |= WindUpPlayerCheck() != null;
		}
	}

	// Moves by (moveX, moveY) at 60 px/s once ridden or climbed.
	[CustomEntity("zipMover")]
	public class ZipMover : Solid
	{
		public bool Moving;
		private readonly Vector2 target;

		public ZipMover(EntityData data, Vector2 offset) : base(data, offset)
		{
			SurfaceSoundIndex = 7;
			target = Position + new Vector2(data.Int("moveX"), data.Int("moveY"));
		}

		public override void Update()
		{
			base.Update();
			Moving |= HasPlayerRider() || GetPlayerClimbing() != null;
			Vector2 step = Calc.Approach(Position, target, 60 * Engine.DeltaTime) - Position;
			if (!Moving || step == Vector2.Zero) return;
			MoveH(step.X);
			MoveV(step.Y);
		}
	}

	// Falls once ridden or climbed, until it lands on a solid.
	[CustomEntity("fallingBlock")]
	public class FallingBlock : TiledSolid
	{
		public TileGrid highlight;
		public char TileType => tileType;
		public bool Falling;
		private float speed;

		/// <summary>
		/// finalBoss, behind and climbFall are ignored here, so a climbing player always starts the
		/// fall. In the game, climbing sets it off only when climbFall is true.
		/// </summary>
		public FallingBlock(Vector2 position, char tile, int width, int height, bool finalBoss, bool behind, bool climbFall) : base(position, width, height, tile) { }

		public FallingBlock(EntityData data, Vector2 offset) : this(data.Position + offset, data.Char("tiletype", '3'), data.Width, data.Height, false, false, true) { }

		public override void Update()
		{
			base.Update();
			Falling |= HasPlayerRider() || GetPlayerClimbing() != null;
			if (!Falling) return;
			if (CollideCheck<Solid>(Position + Vector2.UnitY))
			{
				speed = 0;
				return;
			}
			speed = Calc.Approach(speed, 160, 500 * Engine.DeltaTime);
			MoveV(speed * Engine.DeltaTime);
		}
	}

	// Pressed by a hit on its pressing side, moving along pressX, pressY.
	[CustomEntity("dashSwitch")]
	public class DashSwitch(EntityData data, Vector2 offset) : Solid(data, offset)
	{
		public Vector2 pressDirection = new(data.Int("pressX"), data.Int("pressY"));
		public bool Pressed;

		public override DashCollisionResults OnDashCollide(Player player, Vector2 direction)
		{
			Pressed |= direction == pressDirection;
			return DashCollisionResults.Rebound;
		}
	}

	public class ClimbBlocker(bool edge) : Component(false, false)
	{
		public bool Blocking = true;

		public static bool Check(Scene scene, Entity entity) => On.Celeste.ClimbBlocker.RunCheck(scene, entity);

		// A blocking climb blocker beside the entity, on either side.
		public static bool orig_Check(Scene scene, Entity entity) => scene.Tracker.GetComponents<ClimbBlocker>().Any(c => ((ClimbBlocker) c).Blocking &&
			(entity.CollideCheck(c.Entity, entity.Position + Vector2.UnitX) || entity.CollideCheck(c.Entity, entity.Position - Vector2.UnitX)));
	}

	[CustomEntity("climbBlocker")]
	public class ClimbBlockerZone : Entity
	{
		public ClimbBlockerZone(EntityData data, Vector2 offset) : base(data.Position + offset)
		{
			Collider = new Hitbox(data.Width, data.Height);
			Add(new ClimbBlocker(false));
		}
	}

	// An entity whose box is the map line's width and height.
	public class Box : Entity
	{
		public Box(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);
	}

	[CustomEntity("water")]
	public class Water(EntityData data, Vector2 offset) : Box(data, offset);

	[CustomEntity("wallBooster")]
	public class WallBooster(EntityData data, Vector2 offset) : Box(data, offset)
	{
		public Facings Facing = data.Bool("left") ? Facings.Left : Facings.Right;
		public bool IceMode = data.Bool("iceMode");
	}

	// Fades once revealed, then leaves the room.
	[CustomEntity("fakeWall")]
	public class FakeWall(EntityData data, Vector2 offset) : Box(data, offset)
	{
		public bool fade;
		public EntityID eid = data.EntityID;
		private float alpha = 1;

		public override void Awake(Scene scene) => On.Celeste.FakeWall.Run(this, scene);

		public override void Update()
		{
			base.Update();
			if (fade && (alpha -= Engine.DeltaTime) <= 0) RemoveSelf();
		}
	}

	[CustomEntity("heartGem")]
	public class HeartGem : Entity
	{
		public bool collected;

		public HeartGem(EntityData data, Vector2 offset) : base(data.Position + offset)
		{
			Collider = new Hitbox(16, 16, -8, -8);
			Add(new PlayerCollider(p => Collect(p)));
		}

		public override void Awake(Scene scene) => On.Celeste.HeartGem.Run(this, scene);

		public void Collect(Player player)
		{
			collected = true;
			RemoveSelf();
		}
	}

	[CustomEntity("fakeHeart")]
	public class FakeHeart : Entity
	{
		public FakeHeart(EntityData data, Vector2 offset) : base(data.Position + offset)
		{
			Collider = new Hitbox(16, 16, -8, -8);
			Add(new PlayerCollider(p => Collect(p, 0)));
		}

		public override void Awake(Scene scene) => On.Celeste.FakeHeart.Run(this, scene);

		public void Collect(Player player, float angle)
		{
			Visible = false;
			RemoveSelf();
		}
	}

	// Drifts at its speed, which slows to a stop.
	[CustomEntity("seeker")]
	public class Seeker : Actor
	{
		public const int StStunned = 1, StRegenerate = 2;
		public readonly StateMachine State = new();
		public readonly Wiggler scaleWiggler = new();
		public Vector2 Speed;

		public Seeker(EntityData data, Vector2 offset) : base(data.Position + offset)
		{
			Collider = new Hitbox(12, 12, -6, -6);
			while (State.AddState<Seeker>("", null) < StRegenerate) { }
			Add(State);
			Add(scaleWiggler);
		}

		public override void Awake(Scene scene) => On.Celeste.Seeker.Run(this, scene);

		public override void Update()
		{
			base.Update();
			Speed = Calc.Approach(Speed, Vector2.Zero, 60 * Engine.DeltaTime);
			MoveH(Speed.X * Engine.DeltaTime);
			MoveV(Speed.Y * Engine.DeltaTime);
		}
	}

	// Follows the player who touches it.
	[CustomEntity("strawberry")]
	public class Strawberry : Entity
	{
		public bool Golden;
		public EntityID ID;
		public readonly Follower Follower = new();

		public Strawberry(EntityData data, Vector2 offset) : base(data.Position + offset)
		{
			(Golden, ID) = (data.Bool("golden"), data.EntityID);
			Collider = new Hitbox(14, 14, -7, -7);
			Add(Follower);
			Add(new PlayerCollider(p => { if (Follower.Leader == null) p.Leader.GainFollower(Follower); }));
		}

		public override void Update()
		{
			base.Update();
			if (Follower.Leader?.Entity is { } leader) Position = Calc.Approach(Position, leader.Position - Vector2.UnitY * 16, 200 * Engine.DeltaTime);
		}
	}

	// Gives back the dash and stamina, then comes back after 2.5 s.
	[CustomEntity("refill")]
	public class Refill : Entity
	{
		public Sprite sprite = new();
		private float respawnTimer;

		public Refill(EntityData data, Vector2 offset) : base(data.Position + offset)
		{
			Collider = new Hitbox(16, 16, -8, -8);
			Add(sprite);
			Add(new PlayerCollider(p => On.Celeste.Refill.Run(this, p)));
		}

		public void orig_OnPlayer(Player player)
		{
			if (player.Dashes >= player.MaxDashes && player.Stamina >= 20) return;
			player.Dashes = player.MaxDashes;
			player.Stamina = 110;
			Collidable = false;
			respawnTimer = 2.5f;
		}

		public override void Update()
		{
			base.Update();
			if (!Collidable && (respawnTimer -= Engine.DeltaTime) <= 0) Collidable = true;
		}
	}

	[Tracked]
	public class Trigger : Entity
	{
		public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);
		public virtual void OnEnter(Player player) { }
		public virtual void OnLeave(Player player) { }
	}

	// Its respawn point is the room's spawn point.
	public class SummitCheckpoint : Entity
	{
		public Vector2 respawn;
		public bool Activated;

		public SummitCheckpoint(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);

		public override void Added(Scene scene)
		{
			base.Added(scene);
			respawn = (scene as Level)?.Session.RespawnPoint ?? Position;
		}

		public class ConfettiRenderer(Vector2 position) : Entity(position);
	}

	public class StrawberryPoints(Vector2 position, bool ghostberry, int index, bool moonberry) : Entity(position);
}

namespace Celeste.Mod.VortexHelper.Entities
{
	// Stand-in for the optional VortexHelper mod's floor booster.
	[CustomEntity("VortexHelper/FloorBooster")]
	public class FloorBooster(EntityData data, Vector2 offset) : Box(data, offset)
	{
		public Facings Facing = data.Bool("left") ? Facings.Left : Facings.Right;
		public bool IceMode = data.Bool("iceMode"), Ceiling = data.Bool("ceiling");
	}
}
