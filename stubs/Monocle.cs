// Stand-in for the game's engine (Monocle), written from the mod's calls: scene, entities, components,
// tracker, colliders, coroutines, the state machine, math helpers and the console. Drawing does nothing;
// text drawn through PixelFont is kept so that a host can print what the HUD shows.
using System.Collections;
using System.Globalization;
using System.Reflection;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public static class Engine
{
	/// <summary>
	/// Both values are fixed in this stub: DeltaTime stays one sixtieth of a second and TimeRate is
	/// never applied to it, whereas Monocle recomputes DeltaTime each frame from the elapsed time
	/// scaled by its time rates.
	/// </summary>
	public static float DeltaTime = 1 / 60f, TimeRate = 1;
	public static Scene Scene;
	public static readonly Commands Commands = new();
	public static readonly GraphicsStandIn Graphics = new();
}

public class GraphicsStandIn
{
	public GraphicsStandIn GraphicsDevice => this;
	public void SetRenderTarget(VirtualRenderTarget target) { }
	public void Clear(Color color) { }
}

[AttributeUsage(AttributeTargets.Method)]
public class Command(string name, string help) : Attribute
{
	public string Name = name, Help = help;
}

public class Commands
{
	public void Log(object text) => Console.WriteLine(text);

	// A typed line: the command's name, then its arguments parsed to the parameter types; missing ones
	// take their defaults, and an error is printed as the console prints it.
	public void Run(string line)
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		MethodInfo method = Everest.Modules.SelectMany(m => m.GetType().Assembly.GetTypes())
			.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			.FirstOrDefault(m => m.GetCustomAttribute<Command>()?.Name == words[0]);
		if (method == null)
		{
			Log($"Unknown command: {words[0]}");
			return;
		}
		try
		{
			object[] args = method.GetParameters().Select((p, i) => i + 1 < words.Length ?
				Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture) : p.DefaultValue).ToArray();
			method.Invoke(null, args);
		}
		catch (Exception e)
		{
			Log((e.InnerException ?? e).Message);
		}
	}
}

public class Entity(Vector2 position)
{
	public Vector2 Position = position;
	public Scene Scene;
	public readonly ComponentList Components = [];
	public bool Active = true, Visible = true, Collidable = true;
	public int Depth, Tag;
	private Collider collider;

	public Entity() : this(Vector2.Zero) { }

	public float X { get => Position.X; set => Position.X = value; }
	public float Y { get => Position.Y; set => Position.Y = value; }
	public Collider Collider { get => collider; set { collider = value; if (value != null) value.Entity = this; } }
	public float Left => X + (collider?.Left ?? 0);
	public float Top => Y + (collider?.Top ?? 0);
	public float Right => Left + (collider?.Width ?? 0);
	public float Bottom => Top + (collider?.Height ?? 0);
	public Vector2 Center => new((Left + Right) / 2, (Top + Bottom) / 2);

	public virtual void Added(Scene scene) => Scene = scene;
	public virtual void Removed(Scene scene) => Scene = null;
	public virtual void Awake(Scene scene) { }
	public virtual void Update() => Components.Update();
	public virtual void Render() => Components.Render();

	public void Add(Component component)
	{
		Components.Add(component);
		component.Entity = this;
	}

	public void RemoveSelf() => Scene?.Remove(this);
	public T SceneAs<T>() where T : Scene => Scene as T;

	public bool CollideCheck(Entity other) =>
		other != this && other.Collidable && collider != null && other.collider != null && collider.Collide(other.collider);

	public bool CollideCheck(Entity other, Vector2 at)
	{
		Vector2 old = Position;
		Position = at;
		bool hit = CollideCheck(other);
		Position = old;
		return hit;
	}

	public T CollideFirst<T>(Vector2 at) where T : Entity => (T) Scene?.Tracker.GetEntities<T>().FirstOrDefault(e => CollideCheck(e, at));
	public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;
	public List<Entity> CollideAll<T>() where T : Entity => Scene.Tracker.GetEntities<T>().Where(CollideCheck).ToList();
	public List<T> CollideAllByComponent<T>() where T : Component =>
		Scene.Tracker.GetComponents<T>().Where(c => CollideCheck(c.Entity)).Cast<T>().ToList();
}

public class ComponentList : List<Component>
{
	public void Update()
	{
		foreach (Component c in ToArray()) if (c.Active && c.Entity != null) c.Update();
	}

	public void Render()
	{
		foreach (Component c in ToArray()) if (c.Visible) c.Render();
	}
}

public class Component(bool active, bool visible)
{
	public Entity Entity;
	public bool Active = active, Visible = visible;
	public Scene Scene => Entity?.Scene;
	public virtual void Update() { }
	public virtual void Render() { }

	public void RemoveSelf()
	{
		Entity?.Components.Remove(this);
		Entity = null;
	}
}

[AttributeUsage(AttributeTargets.Class)]
public class Tracked : Attribute { }

// Filters the scene's lists by type; entities added during this frame are found already.
public class Tracker(Scene scene)
{
	private IEnumerable<Entity> All => scene.Entities.Concat(scene.Adding).Except(scene.Removing);
	public T GetEntity<T>() where T : Entity => All.OfType<T>().FirstOrDefault();
	/// <summary>
	/// Any entity type is found here, tracked or not, along with its subclasses, while Monocle's
	/// tracker answers only for types marked Tracked.
	/// </summary>
	public List<Entity> GetEntities<T>() where T : Entity => All.Where(e => e is T).ToList();
	public List<Component> GetComponents<T>() where T : Component => All.SelectMany(e => e.Components).Where(c => c is T).ToList();
}

public class Scene
{
	public readonly EntityList Entities = [];
	public readonly List<Entity> Adding = [], Removing = [];
	public readonly Tracker Tracker;
	public Action OnEndOfFrame;
	public float TimeActive;

	public Scene() => Tracker = new Tracker(this);

	public void Add(Entity entity)
	{
		if (!Adding.Contains(entity) && !Entities.Contains(entity)) Adding.Add(entity);
	}

	public void Remove(Entity entity)
	{
		Adding.Remove(entity);
		if (Entities.Contains(entity) && !Removing.Contains(entity)) Removing.Add(entity);
	}

	public bool OnInterval(float interval) => (int) ((TimeActive - Engine.DeltaTime) / interval) < (int) (TimeActive / interval);

	// Entities added or removed during a frame take effect at its end, then the end-of-frame actions run once.
	public virtual void Update()
	{
		TimeActive += Engine.DeltaTime;
		foreach (Entity e in Entities.ToArray()) if (e.Active && e.Scene == this) e.Update();
		UpdateLists();
		Action end = OnEndOfFrame;
		OnEndOfFrame = null;
		end?.Invoke();
	}

	public void UpdateLists()
	{
		while (Adding.Count + Removing.Count > 0)
		{
			Entity[] removed = Removing.ToArray(), added = Adding.ToArray();
			Removing.Clear();
			Adding.Clear();
			foreach (Entity e in removed) if (Entities.Remove(e)) e.Removed(this);
			Entities.AddRange(added);
			foreach (Entity e in added) e.Added(this);
			foreach (Entity e in added) e.Awake(this);
		}
	}
}

public class EntityList : List<Entity>
{
	public List<T> FindAll<T>() where T : Entity => this.OfType<T>().ToList();
}

public abstract class Collider
{
	public Entity Entity;
	public Vector2 Position;
	public abstract float Width { get; }
	public abstract float Height { get; }
	public virtual float Left => Position.X;
	public virtual float Top => Position.Y;
	public float AbsLeft => Entity.X + Left;
	public float AbsTop => Entity.Y + Top;
	public float AbsRight => AbsLeft + Width;
	public float AbsBottom => AbsTop + Height;

	public virtual bool Collide(Collider other) => other.Collide(this);

	public bool Overlaps(Collider other) =>
		AbsLeft < other.AbsRight && AbsRight > other.AbsLeft && AbsTop < other.AbsBottom && AbsBottom > other.AbsTop;
}

public class Hitbox : Collider
{
	private readonly float width, height;

	public Hitbox(float width, float height, float x = 0, float y = 0)
	{
		(this.width, this.height) = (width, height);
		Position = new Vector2(x, y);
	}

	public override float Width => width;
	public override float Height => height;
	public override bool Collide(Collider other) => other is Hitbox ? Overlaps(other) : other.Collide(this);
}

public class Circle : Collider
{
	public float Radius;

	public Circle(float radius, float x = 0, float y = 0)
	{
		Radius = radius;
		Position = new Vector2(x, y);
	}

	public override float Width => Radius * 2;
	public override float Height => Radius * 2;
	public override float Left => Position.X - Radius;
	public override float Top => Position.Y - Radius;

	/// <summary>
	/// Every collider except a grid is treated as its bounding box, so two circles meet here as
	/// circle and box, unlike Monocle, which tests circle against circle by the distance between
	/// centers.
	/// </summary>
	public override bool Collide(Collider other)
	{
		if (other is Grid) return other.Collide(this);
		Vector2 center = Entity.Position + Position;
		Vector2 closest = new(Calc.Clamp(center.X, other.AbsLeft, other.AbsRight), Calc.Clamp(center.Y, other.AbsTop, other.AbsBottom));
		return (closest - center).LengthSquared() < Radius * Radius;
	}
}

public class Grid(int cellsX, int cellsY, float cellWidth, float cellHeight) : Collider
{
	public readonly bool[,] Data = new bool[cellsX, cellsY];
	public int CellsX => cellsX;
	public int CellsY => cellsY;
	public override float Width => cellsX * cellWidth;
	public override float Height => cellsY * cellHeight;

	public override bool Collide(Collider other)
	{
		int x0 = Math.Max(0, (int) Math.Floor((other.AbsLeft - AbsLeft) / cellWidth));
		int y0 = Math.Max(0, (int) Math.Floor((other.AbsTop - AbsTop) / cellHeight));
		int x1 = Math.Min(cellsX, (int) Math.Ceiling((other.AbsRight - AbsLeft) / cellWidth));
		int y1 = Math.Min(cellsY, (int) Math.Ceiling((other.AbsBottom - AbsTop) / cellHeight));
		for (int x = x0; x < x1; x++)
			for (int y = y0; y < y1; y++)
				if (Data[x, y]) return true;
		return false;
	}
}

public class Coroutine : Component
{
	private readonly Stack<IEnumerator> stack = new();
	private readonly bool removeOnComplete;
	private float wait;

	public Coroutine(IEnumerator routine = null, bool removeOnComplete = true) : base(true, false)
	{
		this.removeOnComplete = removeOnComplete;
		Replace(routine);
	}

	public void Replace(IEnumerator routine)
	{
		stack.Clear();
		wait = 0;
		Active = routine != null;
		if (routine != null) stack.Push(routine);
	}

	public override void Update()
	{
		if ((wait -= Engine.DeltaTime) > 0 || stack.Count == 0) return;
		IEnumerator top = stack.Peek();
		bool more = top.MoveNext();
		// The routine may have replaced itself while it ran.
		if (!stack.TryPeek(out IEnumerator still) || still != top) return;
		if (more && top.Current is IEnumerator inner) stack.Push(inner);
		else if (more && top.Current is float seconds) wait = seconds;
		else if (!more) stack.Pop();
		if (stack.Count > 0) return;
		Active = false;
		if (removeOnComplete) RemoveSelf();
	}
}

// Setting State keeps the old state in PreviousState and writes the new one to `state` before it calls
// the old state's end and then the current state's begin; writing `state` directly calls neither.
public class StateMachine() : Component(true, false)
{
	public int state, PreviousState;
	private readonly List<Func<Entity, int>> updates = [];
	private readonly List<Func<Entity, IEnumerator>> coroutines = [];
	private readonly List<Action<Entity>> begins = [], ends = [];
	private readonly Coroutine coroutine = new(null, false);

	public int AddState<T>(string name, Func<T, int> update, Func<T, IEnumerator> routine = null, Action<T> begin = null, Action<T> end = null) where T : Entity
	{
		updates.Add(update == null ? null : e => update((T) e));
		coroutines.Add(routine == null ? null : e => routine((T) e));
		begins.Add(begin == null ? null : e => begin((T) e));
		ends.Add(end == null ? null : e => end((T) e));
		return updates.Count - 1;
	}

	public int State
	{
		get => state;
		set
		{
			if (value == state) return;
			PreviousState = state;
			state = value;
			ends[PreviousState]?.Invoke(Entity);
			begins[state]?.Invoke(Entity);
			coroutine.Replace(coroutines[state]?.Invoke(Entity));
		}
	}

	public override void Update()
	{
		if (updates[state] != null) State = updates[state](Entity);
		if (coroutine.Active) coroutine.Update();
	}
}

public class Wiggler() : Component(false, false)
{
	/// <summary>
	/// Start only switches the component on; no value oscillates or settles, unlike Monocle's
	/// Wiggler.
	/// </summary>
	public void Start() => Active = true;
}

public static class Calc
{
	public static float Approach(float value, float target, float step) =>
		value > target ? Math.Max(value - step, target) : Math.Min(value + step, target);

	public static Vector2 Approach(Vector2 value, Vector2 target, float step) =>
		(target - value).Length() <= step ? target : value + Vector2.Normalize(target - value) * step;

	public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
	public static Vector2 SafeNormalize(Vector2 v, float length = 1) => v == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(v) * length;
	public static Vector2 Perpendicular(Vector2 v) => new(-v.Y, v.X);
	public static float Angle(this Vector2 v) => MathF.Atan2(v.Y, v.X);
	public static Vector2 AngleToVector(float angle, float length) => new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * length;
	public static Vector2 Abs(Vector2 v) => new(Math.Abs(v.X), Math.Abs(v.Y));
}

// Drawing stand-ins: each call returns at once.
public static class Draw
{
	public static readonly SpriteBatchStandIn SpriteBatch = new();
	public static void Line(Vector2 from, Vector2 to, Color color) { }
	public static void Point(Vector2 at, Color color) { }
	public static void Circle(Vector2 at, float radius, Color color, int resolution) { }
	public static void Rect(float x, float y, float width, float height, Color color) { }
}

public class SpriteBatchStandIn
{
	public void Begin(SpriteSortMode sort, BlendState blend, SamplerState sampler, DepthStencilState depth, RasterizerState raster, Effect effect, Matrix matrix) { }
	public void End() { }
	public void Draw(VirtualRenderTarget target, Vector2 position, Color color) { }
}

public class VirtualRenderTarget
{
	public void Dispose() => VirtualContent.Targets.Remove(this);
}

// Keeps the render targets made and not yet disposed, as the game's content list does.
public static class VirtualContent
{
	public static readonly List<VirtualRenderTarget> Targets = [];

	/// <summary>
	/// The name and size are ignored and no texture is made.
	/// </summary>
	public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height)
	{
		VirtualRenderTarget target = new();
		Targets.Add(target);
		return target;
	}
}

public class MTexture
{
	public void Draw(Vector2 position) { }
	public void Draw(Vector2 position, Vector2 origin, Color color, float scale) { }
}

public class BeforeRenderHook(Action callback) : Component(false, true)
{
	public readonly Action Callback = callback;
}

public class TileGrid() : Component(false, true)
{
	public float Alpha = 1;
}

public class Sprite() : Component(false, true)
{
	public Color Color = Color.White;
	public Vector2 Scale = Vector2.One;
}

public struct SimpleCurve(Vector2 begin, Vector2 end, Vector2 control)
{
	public Vector2 Begin = begin, End = end, Control = control;
	public readonly Vector2 GetPoint(float t) => (1 - t) * (1 - t) * Begin + 2 * (1 - t) * t * Control + t * t * End;
	public readonly void Render(Color color, int resolution) { }
}

public class ParticleType
{
	public enum ColorModes { Choose }
	public Color Color, Color2;
	public ColorModes ColorMode;

	public ParticleType() { }
	public ParticleType(ParticleType copy) => (Color, Color2, ColorMode) = (copy.Color, copy.Color2, copy.ColorMode);
}

// Text drawn in a frame is kept; a draw left of or at the last one starts a new row.
public class PixelFont
{
	public static readonly List<string> Rows = [];
	private static float lastX = float.MaxValue;

	/// <summary>
	/// The size is ignored and a new size object comes back on each call, where Monocle picks among
	/// the font's loaded sizes.
	/// </summary>
	public PixelFontSize Get(float size) => new();

	public void DrawOutline(float size, string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
		Get(size).DrawOutline(text, position, justify, scale, color, stroke, strokeColor);

	public static void Keep(string text, float x)
	{
		if (x > lastX && Rows.Count > 0) Rows[^1] += text;
		else Rows.Add(text);
		lastX = x;
	}

	// A row of its own.
	public static void Row(string text) => Keep(text, lastX = float.MaxValue);
}

public class PixelFontSize
{
	/// <summary>
	/// Width is a fixed 20 per character and height a fixed 40, not measured from glyphs as in
	/// Monocle.
	/// </summary>
	public Vector2 Measure(string text) => new(text.Length * 20, 40);

	/// <summary>
	/// Only the x of the position reaches the kept rows; justify, scale, colours and stroke are
	/// ignored and nothing is drawn.
	/// </summary>
	public void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
		PixelFont.Keep(text, position.X);
}
