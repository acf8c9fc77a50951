// Stand-in for the Unity engine's object model (Object, GameObject, Component, MonoBehaviour, Transform,
// Rigidbody): only what the plug-ins and their hosts call. PlayerLoop.Step plays the engine's frame.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public virtual string name { get; set; } = "";

    // Clones the object with its children and their components; the clone stands at the root.
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        // Unity names a clone after the original with "(Clone)" appended; this stub keeps the
        // original name unchanged.
        var clone = original.Clone(null);
        clone.transform.position = position;
        clone.transform.rotation = rotation;
        if (clone.activeInHierarchy) clone.Wake();
        return clone;
    }

    public static void Destroy(Object obj)
    {
        // Unity delays destruction until after the current Update loop and calls OnDestroy; this
        // stub removes the object at once and calls nothing on it.
        if (obj is GameObject gameObject) gameObject.Remove();
        else if (obj is Component component) component.gameObject.components.Remove(component);
    }

    // Keeps a root object when another scene loads.
    public static void DontDestroyOnLoad(GameObject target) => target.persistent = true;

    public static T FindObjectOfType<T>() where T : Object =>
        GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
}

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    internal bool persistent;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        all.Add(this);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        activeSelf = value;
        // Only Awake is called here; Unity also calls OnEnable on activation and OnDisable on
        // deactivation, which this stub never does.
        if (activeInHierarchy) Wake();
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        if (activeInHierarchy) Wake();
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    // As in Unity, inactive objects are left out unless includeInactive is set.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        (includeInactive || activeInHierarchy ? components.OfType<T>() : [])
        .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    // Awake runs once, when a behaviour first sits on an active object.
    internal void Wake()
    {
        foreach (var behaviour in components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
        {
            behaviour.awoken = true;
            behaviour.Call("Awake");
        }

        foreach (var child in transform.children.Where(c => c.gameObject.activeSelf).ToList()) child.gameObject.Wake();
    }

    internal GameObject Clone(Transform parent)
    {
        var clone = new GameObject(name) { activeSelf = activeSelf };
        clone.transform.SetParent(parent);
        clone.transform.position = transform.position;
        clone.transform.rotation = transform.rotation;
        clone.transform.localScale = transform.localScale;
        foreach (var component in components.Skip(1))
        {
            var copy = component.Copy();
            copy.gameObject = clone;
            clone.components.Add(copy);
        }

        foreach (var child in transform.children.ToList()) child.gameObject.Clone(clone.transform);
        return clone;
    }

    internal void Remove()
    {
        all.Remove(this);
        transform.parent?.children.Remove(transform);
        foreach (var child in transform.children.ToList()) child.gameObject.Remove();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

    internal virtual Component Copy() => (Component)MemberwiseClone();
}

public class MonoBehaviour : Component
{
    internal bool awoken, started;
    internal List<Coroutine> routines = new();

    // Runs the routine up to its first yield now, as Unity does; PlayerLoop.Step resumes it.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine { routine = routine };
        if (coroutine.Advance()) routines.Add(coroutine);
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine) => routines.Remove(routine);

    public void StopAllCoroutines() => routines.Clear();

    internal void Call(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [], null)?.Invoke(this, null);

    internal override Component Copy()
    {
        var copy = (MonoBehaviour)base.Copy();
        copy.awoken = copy.started = false;
        copy.routines = new();
        return copy;
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Vector3 _localPosition;

    public Transform parent { get; private set; }
    public Vector3 position
    {
        // World position here is only the sum of the parents' positions; unlike Unity, parent
        // rotation and scale are ignored.
        get => parent == null ? _localPosition : parent.position + _localPosition;
        set => _localPosition = parent == null ? value : value - parent.position;
    }
    /// <summary>
    /// Stored as given and not combined with any parent's rotation, unlike Unity, where rotation is
    /// the world rotation.
    /// </summary>
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = new(1, 1, 1);
    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);

    // Keeps the world position, as Unity does by default.
    public void SetParent(Transform newParent)
    {
        var worldPosition = position;
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
        position = worldPosition;
    }
}

public class Rigidbody : Component
{
    public Vector3 linearVelocity { get; set; }
}
