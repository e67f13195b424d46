// Stand-in for the Unity engine: GameObject, its components, activation and copying.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    // Only a root's scene counts; children are in their root's scene.
    internal SceneState sceneState;
    bool _activeSelf = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        sceneState = SceneManager.ActiveState;
        Attach(typeof(Transform));
        foreach (var type in components) AddComponent(type);
    }

    public Transform transform => (Transform)components[0];
    /// <summary>
    /// Any string is accepted as a tag here, unlike Unity, which throws when a tag not defined in
    /// the project is set.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    /// <summary>
    /// Any integer is stored here, while Unity accepts only layers 0 to 31.
    /// </summary>
    public int layer { get; set; }
    public bool CompareTag(string tag) => this.tag == tag;
    public Scene scene => new Scene(transform.root.gameObject.sceneState);
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        _activeSelf = value;
        version++;
        EngineLoop.RefreshTree(transform);
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var primitive = new GameObject(type.ToString());
        // Only the cube is called for; it comes with its unit box collider as in the engine.
        if (type == PrimitiveType.Cube) primitive.AddComponent<BoxCollider>().size = Vector3.one;
        // Every primitive comes back without a MeshFilter or MeshRenderer, and every one but the
        // cube has no collider, whereas Unity gives each primitive both plus a fitting collider.
        return primitive;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        // A second transform of the same kind is refused; a RectTransform replaces a plain Transform.
        if (typeof(Transform).IsAssignableFrom(type) && transform.GetType() == type) return transform;
        var component = Attach(type);
        if (component is Behaviour behaviour) EngineLoop.Refresh(behaviour);
        return component;
    }

    // Adds a component without sending it any message.
    internal Component Attach(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.owner = this;
        if (component is Transform transform && components.Count > 0)
        {
            var old = (Transform)components[0];
            transform.TakeOver(old);
            components[0] = transform;
            old.MarkDestroyed();
        }
        else components.Add(component);
        return component;
    }

    internal IEnumerable<GameObject> Hierarchy()
    {
        yield return this;
        foreach (var child in transform.children.ToArray())
            foreach (var below in child.gameObject.Hierarchy()) yield return below;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t != null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy)
                foreach (var component in t.gameObject.components)
                    if (component is T match) return match;
        return default;
    }

    internal void RemoveComponent(Component component)
    {
        if (component is Behaviour behaviour) EngineLoop.SendDestroyMessages(new[] { behaviour });
        components.Remove(component);
        EngineLoop.StopCoroutines(component);
        component.MarkDestroyed();
    }

    internal void DestroyHierarchy()
    {
        var all = Hierarchy().ToList();
        EngineLoop.SendDestroyMessages(all.SelectMany(g => g.components.OfType<Behaviour>()).ToList());
        if (transform.parent != null) transform.parent.children.Remove(transform);
        foreach (var gameObject in all)
        {
            foreach (var component in gameObject.components)
            {
                EngineLoop.StopCoroutines(component);
                component.MarkDestroyed();
            }
            gameObject.MarkDestroyed();
        }
    }

    // Builds a copy of this hierarchy, mapping each original object to its copy; no messages yet.
    internal GameObject CopyHierarchy(Dictionary<Object, Object> copies)
    {
        var copy = new GameObject(name) { tag = tag, layer = layer, hideFlags = hideFlags, _activeSelf = _activeSelf };
        copies[this] = copy;
        foreach (var component in components)
        {
            var made = component is Transform && component.GetType() == typeof(Transform) ? copy.transform : copy.Attach(component.GetType());
            made.hideFlags = component.hideFlags;
            if (component is Behaviour behaviour) ((Behaviour)made).enabledState = behaviour.enabled;
            copies[component] = made;
        }
        Transform from = transform, to = copy.transform;
        to.localPosition = from.localPosition;
        to.localRotation = from.localRotation;
        to.localScale = from.localScale;
        foreach (var child in from.children)
        {
            var childCopy = child.gameObject.CopyHierarchy(copies).transform;
            childCopy.parentTransform = to;
            to.children.Add(childCopy);
        }
        return copy;
    }

    // Sends Awake and OnEnable through a newly placed hierarchy.
    internal void Wake() => EngineLoop.RefreshTree(transform);
}
