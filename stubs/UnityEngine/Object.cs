// Stand-in for the Unity engine: Object, its null rule, Destroy, Instantiate and finding objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
    DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
}

// A field value that makes its own copy when its component is instantiated.
internal interface IInstantiateCopy { object CopyForInstantiate(); }

public class Object
{
    // Every live object, in creation order; the engine's object table.
    internal static readonly List<Object> Live = new List<Object>();
    static readonly List<Object> PendingDestroy = new List<Object>();
    static int _lastId;
    // Bumped whenever the set of findable objects may change, so repeated finds (one per ray cast) reuse one scan.
    internal static int version;
    static readonly Dictionary<(Type, bool), (int version, Array found)> Found = new Dictionary<(Type, bool), (int, Array)>();

    readonly int _id;
    string _name = "";
    internal bool destroyed;

    public Object()
    {
        _id = ++_lastId;
        Live.Add(this);
        version++;
    }

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";
    public override int GetHashCode() => _id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

    // The engine's null rule: a destroyed object compares equal to null and is false.
    static bool IsNull(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);

    // Destroy waits for the end of the frame, as in the engine.
    public static void Destroy(Object obj)
    {
        if (obj && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (!obj) return;
        switch (obj)
        {
            case GameObject gameObject: gameObject.DestroyHierarchy(); break;
            case Transform: Console.Error.WriteLine("Can't destroy Transform component of '" + obj.name + "'."); break;
            case Component component: component.gameObject.RemoveComponent(component); break;
            default: obj.MarkDestroyed(); break;
        }
    }

    internal void MarkDestroyed()
    {
        destroyed = true;
        Live.Remove(this);
        version++;
    }

    // Runs the end-of-frame destroys, including ones asked for by OnDestroy.
    internal static void DestroyPending()
    {
        while (PendingDestroy.Count > 0)
        {
            var obj = PendingDestroy[0];
            PendingDestroy.RemoveAt(0);
            DestroyImmediate(obj);
        }
    }

    public static void DontDestroyOnLoad(Object target)
    {
        var gameObject = target as GameObject ?? (target as Component)?.gameObject;
        if (gameObject) gameObject.transform.root.gameObject.sceneState = SceneManager.DontDestroyOnLoadScene;
    }

    // Only game objects are copied here; the copy keeps the original's local pose under the new parent.
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        var source = original as GameObject;
        if (source == null) throw new ArgumentException("The Object you want to instantiate is null or not a game object.");
        var copies = new Dictionary<Object, Object>();
        var copy = source.CopyHierarchy(copies);
        foreach (var pair in copies) CopyFields(pair.Key, pair.Value, copies);
        copy.name = source.name + "(Clone)";
        copy.transform.SetParent(parent, false);
        copy.Wake();
        return (T)copies[original];
    }

    // Copies the fields a component type declares below the engine's base classes, pointing
    // references inside the copied hierarchy at the copies.
    static void CopyFields(Object from, Object to, Dictionary<Object, Object> copies)
    {
        for (var type = from.GetType(); IsCopied(type); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = field.GetValue(from);
                if (value is Object o && copies.TryGetValue(o, out var mapped)) value = mapped;
                else if (value is IInstantiateCopy copyable) value = copyable.CopyForInstantiate();
                field.SetValue(to, value);
            }
        }
    }

    // The core's own bookkeeping is not copied field by field; CopyHierarchy copies what the engine keeps.
    static bool IsCopied(Type type) => type != null && type != typeof(Object) && type != typeof(Component)
        && type != typeof(Behaviour) && type != typeof(MonoBehaviour) && type != typeof(Transform) && type != typeof(GameObject);

    static IEnumerable<T> Components<T>(bool includeInactive)
    {
        foreach (var obj in Live.ToArray())
        {
            if (obj is GameObject gameObject)
            {
                if (typeof(T).IsAssignableFrom(typeof(GameObject)) && Findable(gameObject, includeInactive)) yield return (T)(object)gameObject;
            }
            else if (obj is Component component)
            {
                if (component is T match && Findable(component.gameObject, includeInactive)) yield return match;
            }
            else if (obj is T other) yield return other;
        }
    }

    static bool Findable(GameObject gameObject, bool includeInactive) =>
        includeInactive || gameObject.activeInHierarchy && gameObject.scene.IsValid();

    internal static T[] FindAll<T>(bool includeInactive)
    {
        var key = (typeof(T), includeInactive);
        if (!Found.TryGetValue(key, out var hit) || hit.version != version) Found[key] = hit = (version, Components<T>(includeInactive).ToArray());
        return (T[])hit.found.Clone();
    }
    public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false);
}
