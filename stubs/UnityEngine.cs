// Stand-in for the Unity engine (UnityEngine): the object/component/transform tree, the frame loop
// that calls Awake, Start, FixedUpdate and Update, coroutines, a plain rigidbody, per-frame input
// and time, and the math types. The host drives it through Engine.
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int _nextId;
    private readonly int _id = ++_nextId;
    internal bool destroyed;
    public string name = "";

    public int GetInstanceID() => _id;

    public static bool operator ==(Object? a, Object? b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? other) => ReferenceEquals(this, other);
    public override int GetHashCode() => _id;

    /// <summary>
    /// Does nothing here, so Engine.Reset destroys these objects too; in Unity they survive scene
    /// loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    /// <summary>
    /// Destroys at once in this stub, calling OnDestroy before returning; Unity delays the actual
    /// destruction until after the current Update loop.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is GameObject go)
        {
            go.DestroyTree();
        }
        else if (target is Component component && !component.destroyed)
        {
            component.gameObject.RemoveComponent(component);
        }
    }

    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
        Engine.Objects.ToArray()
            .Where(go => inactive == FindObjectsInactive.Include || go.activeInHierarchy)
            .SelectMany(go => go.Components.OfType<T>())
            .ToArray();
}

public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None }

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    private bool _active = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this;
        Components.Add(transform);
        Engine.Objects.Add(this);
        foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
        {
            AddComponent(type);
        }
    }

    public Transform transform { get; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only flips the flag here; Unity also sends OnEnable or OnDisable to the object's behaviours.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this;
        Components.Add(component);
        // Awake runs at once even on an inactive object in this stub; Unity waits until the object
        // is first active.
        Engine.Call(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault()!;

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy)
        {
            return;
        }
        found.AddRange(go.Components.OfType<T>());
        foreach (var child in go.transform.Children.ToArray())
        {
            Collect(child.gameObject, includeInactive, found);
        }
    }

    internal void RemoveComponent(Component component)
    {
        component.destroyed = true;
        Components.Remove(component);
        Engine.Call(component, "OnDestroy");
    }

    internal void DestroyTree()
    {
        if (destroyed)
        {
            return;
        }
        foreach (var child in transform.Children.ToArray())
        {
            child.gameObject.DestroyTree();
        }
        foreach (var component in Components.ToArray())
        {
            RemoveComponent(component);
        }
        destroyed = true;
        transform.SetParent(null);
        Engine.Objects.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent)
        {
            var found = t.gameObject.GetComponent<T>();
            if (found is not null)
            {
                return found;
            }
        }
        return default!;
    }
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    public Transform? parent { get; private set; }
    public Vector3 position { get; set; }
    public int childCount => Children.Count;

    public Transform GetChild(int index) => Children[index];

    /// <summary>
    /// worldPositionStays is ignored; position here is a plain stored value that no parent affects.
    /// </summary>
    public void SetParent(Transform? newParent, bool worldPositionStays = true)
    {
        parent?.Children.Remove(this);
        parent = newParent;
        newParent?.Children.Add(this);
    }
}

/// <summary>Its rect is sized by whoever builds the UI; screen space is rect moved by position.</summary>
public sealed class RectTransform : Transform
{
    public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    public Rect rect { get; set; }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool started;

    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
}

public sealed class Coroutine
{
    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        Owner = owner;
        Routine = routine;
    }

    internal MonoBehaviour Owner { get; }
    internal IEnumerator Routine { get; }
    internal int StartedFrame;
}

public sealed class WaitForSecondsRealtime
{
    internal readonly float Until;
    public WaitForSecondsRealtime(float seconds) => Until = Time.unscaledTime + seconds;
}

public sealed class Collider : Component
{
    public bool enabled { get; set; } = true;
}

/// <summary>Moves by its velocity on each physics step unless kinematic; no gravity or contacts.</summary>
public sealed class Rigidbody : Component
{
    public bool useGravity = true;
    public bool isKinematic;
    public Vector3 linearVelocity;
    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }
}

public sealed class Camera : Behaviour
{
    /// <summary>
    /// Always null here; Unity returns the first enabled camera tagged MainCamera.
    /// </summary>
    public static Camera? main => null;
}

public sealed class Canvas : Behaviour
{
    public Camera? worldCamera;
    public bool overrideSorting;
    public int sortingOrder;
}

public sealed class Texture2D : Object
{
    public static Texture2D whiteTexture { get; } = new() { width = 4, height = 4 };
    public int width, height;
}

public sealed class Sprite : Object
{
    /// <summary>
    /// Ignores all its arguments and returns an empty sprite, unlike Unity, whose sprite keeps the
    /// texture, rect and pivot.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new();
}

public static class RectTransformUtility
{
    /// <summary>
    /// The camera is ignored; the test uses only the stored rect moved by position.
    /// </summary>
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera? camera)
    {
        var r = rect.rect;
        var x = screenPoint.x - rect.position.x - r.x;
        var y = screenPoint.y - rect.position.y - r.y;
        return x >= 0 && y >= 0 && x <= r.width && y <= r.height;
    }
}

public enum KeyCode { None, Backspace, Tab, Return, Escape, UpArrow, DownArrow }

public static class Input
{
    internal static readonly HashSet<KeyCode> Down = new();
    public static Vector2 mouseScrollDelta { get; internal set; }
    public static Vector3 mousePosition { get; internal set; }
    public static string inputString { get; internal set; } = "";
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
}

public static class Time
{
    internal static int Frame;
    /// <summary>
    /// Fixed at 0.02 seconds a frame here, so time is Frame * 0.02; in Unity deltaTime is the
    /// measured frame time.
    /// </summary>
    public static float deltaTime => 0.02f;
    public static float fixedDeltaTime => 0.02f;
    public static float time => Frame * 0.02f;
    public static float unscaledTime => time;
}

/// <summary>The engine's player loop, run by the host one frame at a time.</summary>
public static class Engine
{
    internal static readonly List<GameObject> Objects = new();
    private static readonly List<Coroutine> Coroutines = new();

    public static void Press(KeyCode key)
    {
        Input.Down.Add(key);
        // Only Tab adds a character to inputString here; Unity's inputString also carries \b for
        // Backspace and \n for Return.
        if (key == KeyCode.Tab)
        {
            Input.inputString += "\t";
        }
    }

    public static void Type(string text) => Input.inputString += text;
    public static void Wheel(float delta) => Input.mouseScrollDelta = new Vector2(0f, delta);
    public static void MoveMouse(float x, float y) => Input.mousePosition = new Vector3(x, y, 0f);

    /// <summary>Destroys every object, as loading an empty scene does.</summary>
    public static void Reset()
    {
        foreach (var go in Objects.ToArray())
        {
            go.DestroyTree();
        }
        Coroutines.Clear();
    }

    public static void Frame()
    {
        Time.Frame++;
        foreach (var behaviour in Live())
        {
            StartOnce(behaviour);
        }
        // FixedUpdate and the physics step run exactly once per frame here; Unity may run zero or
        // several fixed steps in one frame.
        foreach (var behaviour in Live())
        {
            Call(behaviour, "FixedUpdate");
        }
        foreach (var body in Objects.ToArray().Where(go => go.activeInHierarchy).SelectMany(go => go.Components.OfType<Rigidbody>()))
        {
            if (!body.isKinematic)
            {
                body.position += body.linearVelocity * Time.fixedDeltaTime;
            }
        }
        foreach (var behaviour in Live())
        {
            StartOnce(behaviour);
            if (behaviour.isActiveAndEnabled)
            {
                Call(behaviour, "Update");
            }
        }
        foreach (var coroutine in Coroutines.ToArray())
        {
            if (coroutine.StartedFrame < Time.Frame)
            {
                Step(coroutine);
            }
        }
        Input.Down.Clear();
        Input.inputString = "";
        Input.mouseScrollDelta = default;
    }

    private static IEnumerable<MonoBehaviour> Live() =>
        Objects.ToArray().Where(go => go.activeInHierarchy)
            .SelectMany(go => go.Components.ToArray().OfType<MonoBehaviour>())
            .Where(b => b.isActiveAndEnabled).ToArray();

    private static void StartOnce(MonoBehaviour behaviour)
    {
        if (!behaviour.started && behaviour.isActiveAndEnabled)
        {
            behaviour.started = true;
            Call(behaviour, "Start");
        }
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        var coroutine = new Coroutine(owner, routine) { StartedFrame = Time.Frame };
        Coroutines.Add(coroutine);
        Step(coroutine);
        return coroutine;
    }

    private static void Step(Coroutine coroutine)
    {
        if (coroutine.Owner == null)
        {
            Coroutines.Remove(coroutine);
            return;
        }
        // Only WaitForSecondsRealtime makes a routine wait; any other yielded value, including a
        // nested coroutine, resumes on the next frame, unlike Unity.
        if (coroutine.Routine.Current is WaitForSecondsRealtime wait && Time.unscaledTime < wait.Until)
        {
            return;
        }
        try
        {
            if (coroutine.Routine.MoveNext())
            {
                return;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
        Coroutines.Remove(coroutine);
    }

    /// <summary>Calls a message method such as Update by name, as the engine does, logging what it throws.</summary>
    internal static void Call(Component component, string message)
    {
        for (var type = component.GetType(); type is not null; type = type.BaseType)
        {
            var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, System.Type.EmptyTypes);
            if (method is null)
            {
                continue;
            }
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
            }
            return;
        }
    }
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
    public static Vector2 one => new(1f, 1f);
    public float magnitude => MathF.Sqrt(x * x + y * y);
    public static Vector2 ClampMagnitude(Vector2 v, float max) => v.magnitude > max ? new Vector2(v.x / v.magnitude * max, v.y / v.magnitude * max) : v;
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default;
    public static Vector3 up => new(0f, 1f, 0f);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object? other) => other is Vector3 v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 ClampMagnitude(Vector3 v, float max) => v.magnitude > max ? v / v.magnitude * max : v;
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color black => new(0f, 0f, 0f);
    public static Color clear => default;
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public sealed class RectOffset
{
    public int left, right, top, bottom;
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
}

public static class Mathf
{
    public static float Abs(float v) => Math.Abs(v);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
}
