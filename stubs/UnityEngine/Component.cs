// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour and Coroutine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject owner;
    public GameObject gameObject => owner;
    public Transform transform => owner.transform;
    public override string name { get => owner.name; set => owner.name = value; }
    public string tag { get => owner.tag; set => owner.tag = value; }
    public bool CompareTag(string tag) => owner.CompareTag(tag);
    public T GetComponent<T>() => owner.GetComponent<T>();
    public T[] GetComponents<T>() => owner.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool enabledState = true;
    // Where the behaviour is in its life: Awake sent, OnEnable in effect, Start sent.
    internal bool awoken, live, started;

    public bool enabled
    {
        get => enabledState;
        set
        {
            if (enabledState == value) return;
            enabledState = value;
            EngineLoop.Refresh(this);
        }
    }

    public bool isActiveAndEnabled => live;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
}

public sealed class Coroutine
{
    internal MonoBehaviour owner;
    // The running enumerator is on top; a yielded IEnumerator is pushed and run to its end first.
    internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    internal int resumeFrame;
    internal Coroutine waitingFor;
    internal bool done;
}
