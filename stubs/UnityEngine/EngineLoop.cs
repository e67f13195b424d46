// Stand-in-only entry for the host: runs the engine's frames and sends the MonoBehaviour messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public static class EngineLoop
{
    static readonly List<Coroutine> Coroutines = new List<Coroutine>();
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

    // One frame: Start, Update, coroutines, LateUpdate, end-of-frame destroys, then the audio mix.
    public static void Frame(float deltaTime)
    {
        Time.frameCount++;
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        foreach (var behaviour in Behaviours())
            if (behaviour.live && !behaviour.started)
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
        foreach (var behaviour in Behaviours())
            if (behaviour.live && behaviour.started) Send(behaviour, "Update");
        foreach (var coroutine in Coroutines.ToArray())
            if (!coroutine.done && coroutine.resumeFrame <= Time.frameCount && (coroutine.waitingFor == null || coroutine.waitingFor.done))
                Step(coroutine);
        Coroutines.RemoveAll(coroutine => coroutine.done);
        foreach (var behaviour in Behaviours())
            if (behaviour.live && behaviour.started) Send(behaviour, "LateUpdate");
        Object.DestroyPending();
        AudioListener.MixFrame(deltaTime);
    }

    public static void Quit()
    {
        foreach (var behaviour in Behaviours()) Send(behaviour, "OnApplicationQuit");
    }

    static Behaviour[] Behaviours() => Object.Live.OfType<Behaviour>().ToArray();

    // Messages are found by name on the behaviour's own classes, private ones included, as the engine finds them.
    static void Send(Behaviour behaviour, string message)
    {
        var type = behaviour.GetType();
        if (!Messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; method == null && t != typeof(Behaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(type, message)] = method;
        }
        if (method == null || behaviour.destroyed) return;
        try
        {
            var result = method.Invoke(behaviour, null);
            // A Start written as a coroutine runs as one.
            if (result is IEnumerator routine && behaviour is MonoBehaviour mono) StartCoroutine(mono, routine);
        }
        catch (TargetInvocationException e)
        {
            // As in the engine, an exception in a message is logged and the frame goes on.
            Console.Error.WriteLine($"{e.InnerException} (in {type.Name}.{message} of '{behaviour.name}')");
        }
    }

    // Brings a behaviour's messages up to date with its object's activity and its enabled flag.
    internal static void Refresh(Behaviour behaviour)
    {
        if (behaviour.destroyed) return;
        if (!behaviour.gameObject.activeInHierarchy)
        {
            if (behaviour.live) { behaviour.live = false; Send(behaviour, "OnDisable"); }
            // Deactivating the object stops its coroutines; disabling the behaviour does not.
            StopCoroutines(behaviour);
            return;
        }
        if (!behaviour.awoken) { behaviour.awoken = true; Send(behaviour, "Awake"); }
        bool on = !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        if (on && !behaviour.live) { behaviour.live = true; Send(behaviour, "OnEnable"); }
        else if (!on && behaviour.live) { behaviour.live = false; Send(behaviour, "OnDisable"); }
    }

    internal static void RefreshTree(Transform transform)
    {
        foreach (var gameObject in transform.gameObject.Hierarchy().ToArray())
            foreach (var behaviour in gameObject.components.OfType<Behaviour>().ToArray()) Refresh(behaviour);
    }

    // OnDisable to every one still on, then OnDestroy to every one that woke.
    internal static void SendDestroyMessages(IList<Behaviour> behaviours)
    {
        foreach (var behaviour in behaviours)
            if (behaviour.live) { behaviour.live = false; Send(behaviour, "OnDisable"); }
        foreach (var behaviour in behaviours)
            if (behaviour.awoken) Send(behaviour, "OnDestroy");
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (!owner.gameObject.activeInHierarchy)
        {
            Console.Error.WriteLine($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
            return null;
        }
        var coroutine = new Coroutine { owner = owner };
        coroutine.stack.Push(routine);
        Coroutines.Add(coroutine);
        // As in the engine, it runs up to its first yield at once.
        Step(coroutine);
        return coroutine;
    }

    static void Step(Coroutine coroutine)
    {
        coroutine.waitingFor = null;
        try
        {
            while (coroutine.stack.Count > 0 && !coroutine.done)
            {
                var top = coroutine.stack.Peek();
                if (!top.MoveNext()) { coroutine.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { coroutine.stack.Push(nested); continue; }
                if (top.Current is Coroutine other && !other.done) coroutine.waitingFor = other;
                // Anything else, null included, resumes next frame.
                coroutine.resumeFrame = Time.frameCount + 1;
                return;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{e} (in a coroutine of '{coroutine.owner.name}')");
        }
        coroutine.done = true;
    }

    internal static void StopCoroutines(Component owner)
    {
        foreach (var coroutine in Coroutines)
            if (coroutine.owner == (object)owner) coroutine.done = true;
    }
}
