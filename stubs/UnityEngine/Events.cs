// Stand-in for the Unity engine: UnityEvent, its persistent calls and UnityAction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events;

public delegate void UnityAction<T0>(T0 arg0);

public abstract class UnityEventBase : IInstantiateCopy
{
    // Persistent calls are what a scene or prefab sets up; runtime listeners are what code adds.
    private List<(Object target, string methodName)> _persistent = new();
    private List<Delegate> _listeners = new();

    // Stand-in only: the engine's editor sets these up; here a game object does it in code.
    public void AddPersistentListener(Object target, string methodName) => _persistent.Add((target, methodName));
    public int GetPersistentEventCount() => _persistent.Count;
    public Object GetPersistentTarget(int index) => _persistent[index].target;
    public string GetPersistentMethodName(int index) => _persistent[index].methodName;

    protected void AddCall(Delegate call) => _listeners.Add(call);

    // Persistent calls run first; the runtime listeners come back as a snapshot, so a listener may add or remove.
    protected Delegate[] RunPersistentCalls(Type[] argumentTypes, object[] arguments)
    {
        foreach (var (target, methodName) in _persistent.ToArray())
        {
            // A destroyed target is skipped, as the engine skips it.
            if (!target) continue;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var type = target.GetType();
            var method = type.GetMethod(methodName, flags, null, argumentTypes, null);
            if (method != null) method.Invoke(target, arguments);
            else (type.GetMethod(methodName, flags, null, Type.EmptyTypes, null)
                ?? throw new MissingMethodException(type.Name, methodName)).Invoke(target, null);
        }
        return _listeners.ToArray();
    }

    // Instantiate keeps the persistent calls and drops the runtime listeners, as the engine does.
    object IInstantiateCopy.CopyForInstantiate()
    {
        var copy = (UnityEventBase)MemberwiseClone();
        copy._persistent = new(_persistent);
        copy._listeners = new();
        return copy;
    }
}

public class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call) => AddCall(call);

    public void Invoke(T0 arg0)
    {
        foreach (UnityAction<T0> call in RunPersistentCalls(new[] { typeof(T0) }, new object[] { arg0 })) call(arg0);
    }
}
