// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: the members that the
// plug-in, the game's stand-in and the tests call. Physics sees each collider as an upright box.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    public float magnitude => (float)Math.Sqrt(x * x + y * y);
}

public struct Vector2Int
{
    public int x, y;

    public Vector2Int(int x, int y) => (this.x, this.y) = (x, y);
    public static Vector2Int zero => default;
    public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
    public override bool Equals(object other) => other is Vector2Int v && v == this;
    public override int GetHashCode() => x * 31 + y;
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public static Vector3 zero => default;
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    // as Unity: turned about z, then x, then y, in degrees
    public static Quaternion Euler(float x, float y, float z)
    {
        double hx = x * Mathf.Deg2Rad / 2f, hy = y * Mathf.Deg2Rad / 2f, hz = z * Mathf.Deg2Rad / 2f;
        float sx = (float)Math.Sin(hx), sy = (float)Math.Sin(hy), sz = (float)Math.Sin(hz), cx = (float)Math.Cos(hx), cy = (float)Math.Cos(hy), cz = (float)Math.Cos(hz);
        return new Quaternion(cy * sx * cz + sy * cx * sz, sy * cx * cz - cy * sx * sz, cy * cx * sz - sy * sx * cz, cy * cx * cz + sy * sx * sz);
    }

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

public static class Mathf
{
    public const float Deg2Rad = (float)(Math.PI / 180.0);
    public const float Rad2Deg = (float)(180.0 / Math.PI);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int i) => Math.Abs(i);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
}

public static class Random
{
    private static readonly System.Random Source = new System.Random();
    public static int Range(int min, int max) => Source.Next(min, max);
}

public enum KeyCode { Q, E, LeftAlt, RightAlt, LeftControl, RightControl, LeftShift, RightShift }

// what the game's host holds down, and what went down this frame
public static class Input
{
    public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
}

public struct LayerMask
{
    // the game's layers this stand-in knows, in a fixed order
    private static readonly string[] Names = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "ghost" };
    /// <summary>
    /// A layer's number here is its place in Names, not a project's layer setting as in Unity; an
    /// unknown name gives -1 in both.
    /// </summary>
    public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    /// <summary>
    /// The bits are summed here, so a name given twice counts twice and an unknown name adds 1
    /// &lt;&lt; -1, the sign bit; Unity ORs the bits and skips unknown names.
    /// </summary>
    public static int GetMask(params string[] names) => names.Sum(n => 1 << NameToLayer(n));
}

public class Object
{
    [NonSerialized] internal bool m_destroyed;

    public virtual string name { get; set; }

    private static bool Alive(Object o) => !(o is null) && !o.m_destroyed;
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    public static T Instantiate<T>(T original) where T : Object => original is GameObject g ? (T)(Object)Clone(g, null, true) : (T)Copy(original);

    public static GameObject Instantiate(GameObject original, Transform parent) => Clone(original, parent, true);

    /// <summary>
    /// Destruction happens at once here, where Unity waits for the end of the frame; a destroyed
    /// component also stays in its object's list, so GetComponent still finds it, and a destroyed
    /// object stays among its parent's children.
    /// </summary>
    public static void Destroy(Object o)
    {
        o.m_destroyed = true;
        if (o is GameObject g && GameObject.All.Remove(g))
        {
            g.m_components.ForEach(Destroy);
            g.transform.m_children.ForEach(t => Destroy(t.gameObject));
        }
    }

    public static T[] FindObjectsOfType<T>() where T : Component =>
        GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();

    // as Unity copies an object: a GameObject with its children and components, named NAME(Clone)
    private static GameObject Clone(GameObject from, Transform parent, bool root)
    {
        var to = new GameObject(root ? from.name + "(Clone)" : from.name) { layer = from.layer };
        to.activeSelf = from.activeSelf;
        to.transform.SetParent(parent);
        to.transform.m_local = from.transform.m_local;
        to.transform.rotation = from.transform.rotation;
        to.transform.localScale = from.transform.localScale;
        foreach (var component in from.m_components)
        {
            var copy = (Component)Copy(component);
            copy.m_gameObject = to;
            to.m_components.Add(copy);
        }
        foreach (var child in from.transform.m_children)
        {
            Clone(child.gameObject, to.transform, false);
        }
        if (root)
        {
            GameObject.Wake(to);
        }
        return to;
    }

    // the fields Unity serializes: [Serializable] classes, their arrays and lists are copied,
    // references to engine objects are kept
    private static object Copy(object from)
    {
        var to = Activator.CreateInstance(from.GetType(), true);
        for (var type = from.GetType(); type != null; type = type.BaseType)
        {
            // Private and readonly fields are copied as well, auto-property backing fields
            // included, where Unity serializes only public fields and those marked
            // [SerializeField], and never readonly ones.
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!field.IsNotSerialized)
                {
                    field.SetValue(to, Value(field.GetValue(from)));
                }
            }
        }
        return to;
    }

    private static object Value(object value)
    {
        switch (value)
        {
            case null:
            case Object _:
            case string _:
                return value;
            case Array array:
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(Value(array.GetValue(i)), i);
                }
                return copy;
            case IList list:
                var items = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                {
                    items.Add(Value(item));
                }
                return items;
        }
        // A struct is copied as one value, so lists or class objects held inside it stay shared
        // with the original, where Unity copies a serializable struct's fields one by one.
        return value.GetType().IsSerializable && !value.GetType().IsValueType ? Copy(value) : value;
    }
}

public sealed class GameObject : Object
{
    // every object that is not destroyed, prefabs under their inactive holders included
    public static readonly List<GameObject> All = new List<GameObject>();
    internal readonly List<Component> m_components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform(this);
        All.Add(this);
    }

    public int layer;
    public bool activeSelf { get; internal set; } = true;
    public Transform transform { get; }
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only Awake is run here; Unity also calls OnEnable and OnDisable.
    /// </summary>
    public void SetActive(bool value)
    {
        activeSelf = value;
        Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.m_gameObject = this;
        m_components.Add(component);
        Wake(this);
        return component;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

    public T GetComponentInParent<T>()
    {
        var found = GetComponent<T>();
        return found != null || transform.parent == null ? found : transform.parent.gameObject.GetComponentInParent<T>();
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) =>
        includeInactive || activeInHierarchy
            ? m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
            : new T[0];

    // Awake runs once, when a component's object is first active in the hierarchy
    internal static void Wake(GameObject g)
    {
        if (!g.activeInHierarchy)
        {
            return;
        }
        foreach (var component in g.m_components.Where(c => !c.m_awake).ToList())
        {
            component.m_awake = true;
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
        g.transform.m_children.ForEach(c => Wake(c.gameObject));
    }
}

// positions add up from parent to child, scales multiply; a parent's turn does not carry over
public class Transform
{
    internal readonly List<Transform> m_children = new List<Transform>();
    internal Vector3 m_local;

    internal Transform(GameObject owner) => gameObject = owner;

    public GameObject gameObject { get; }
    public Transform parent { get; private set; }
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

    public Vector3 position
    {
        // A parent's scale does not stretch its children's offsets here, unlike Unity.
        get => parent == null ? m_local : parent.position + m_local;
        set => m_local = parent == null ? value : value - parent.position;
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => (this.position, this.rotation) = (position, rotation);

    public void SetParent(Transform newParent)
    {
        var at = position;
        parent?.m_children.Remove(this);
        parent = newParent;
        newParent?.m_children.Add(this);
        position = at;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject m_gameObject;
    [NonSerialized] internal bool m_awake;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class MonoBehaviour : Component { }

public class ScriptableObject : Object { }

public class Rigidbody : Component { }

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public float height = 2f;
    public int direction = 1;
}

public struct RaycastHit
{
    public Collider collider;
    public float distance;
    public Vector3 point;
}

public static class Physics
{
    // each enabled collider of an object active in the scene, on a layer of the mask, as a box
    private static IEnumerable<(Collider collider, Vector3 min, Vector3 max)> Boxes(int mask)
    {
        foreach (var collider in Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0))
        {
            // A collider of any other kind becomes a single point at its object's position, with
            // no size.
            var (center, half) = collider switch
            {
                BoxCollider box => (box.center, box.size * 0.5f),
                SphereCollider sphere => (sphere.center, Vector3.one * sphere.radius),
                CapsuleCollider capsule => (capsule.center, Along(capsule.direction, capsule.radius, Math.Max(capsule.radius, capsule.height / 2f))),
                _ => (default(Vector3), default(Vector3))
            };
            var scale = collider.transform.lossyScale;
            var middle = collider.transform.position + Vector3.Scale(center, scale);
            half = Vector3.Scale(half, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z)));
            yield return (collider, middle - half, middle + half);
        }
    }

    private static Vector3 Along(int direction, float across, float along) =>
        new Vector3(direction == 0 ? along : across, direction == 1 ? along : across, direction == 2 ? along : across);

    // rays go straight up or down; a ray that starts inside a box does not hit it
    private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask) =>
        (from b in Boxes(mask)
         where origin.x >= b.min.x && origin.x <= b.max.x && origin.z >= b.min.z && origin.z <= b.max.z
         let distance = direction.y < 0f ? origin.y - b.max.y : b.min.y - origin.y
         where distance >= 0f && distance <= maxDistance
         select new RaycastHit { collider = b.collider, distance = distance, point = new Vector3(origin.x, origin.y + Math.Sign(direction.y) * distance, origin.z) }).ToList();

    private static int Fill<T>(List<T> found, T[] results)
    {
        int count = Math.Min(found.Count, results.Length);
        found.CopyTo(0, results, 0, count);
        return count;
    }

    /// <summary>
    /// Only the sign of direction.y is used by these casts: any slant is dropped, and a level
    /// direction counts as up, with its hits placed at the origin's height.
    /// </summary>
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) =>
        Fill(Cast(origin, direction, maxDistance, layerMask), results);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
        Cast(origin, direction, maxDistance, layerMask).Count > 0;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        hitInfo = Cast(origin, direction, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault();
        return hitInfo.collider != null;
    }

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) =>
        Fill(Boxes(layerMask).Where(b => Vector3.Distance(position, new Vector3(
            Math.Max(b.min.x, Math.Min(position.x, b.max.x)),
            Math.Max(b.min.y, Math.Min(position.y, b.max.y)),
            Math.Max(b.min.z, Math.Min(position.z, b.max.z)))) <= radius).Select(b => b.collider).ToList(), results);
}
