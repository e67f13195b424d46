// Stand-in for the Unity engine: scenes and the SceneManager (scenes are empty until the host fills them).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single }

internal sealed class SceneState
{
    internal string name;
    internal bool loaded = true;
    internal int handle;
}

public struct Scene
{
    internal readonly SceneState state;
    internal Scene(SceneState state) { this.state = state; }
    public string name => state?.name;
    public int handle => state?.handle ?? 0;
    public bool IsValid() => state != null && state.loaded;

    public GameObject[] GetRootGameObjects()
    {
        var scene = state;
        return Object.FindAll<GameObject>(true).Where(g => g.transform.parent == null && g.sceneState == scene).ToArray();
    }

    public static bool operator ==(Scene a, Scene b) => a.state == b.state;
    public static bool operator !=(Scene a, Scene b) => a.state != b.state;
    public override bool Equals(object other) => other is Scene s && s.state == state;
    public override int GetHashCode() => handle;
}

public static class SceneManager
{
    static readonly List<SceneState> Loaded = new List<SceneState>();
    static SceneState _active;
    static int _lastHandle;
    internal static readonly SceneState DontDestroyOnLoadScene = new SceneState { name = "DontDestroyOnLoad", handle = -1 };

    public static event Action<Scene, Scene> activeSceneChanged;
    public static event Action<Scene, LoadSceneMode> sceneLoaded;
    public static event Action<Scene> sceneUnloaded;

    // The engine always has a scene open; before the host loads one, objects go into an untitled one.
    internal static SceneState ActiveState => _active ??= Add("Untitled");

    public static int sceneCount => Loaded.Count;
    public static Scene GetSceneAt(int index) => new Scene(Loaded[index]);
    public static Scene GetActiveScene() => new Scene(ActiveState);

    static SceneState Add(string name)
    {
        var state = new SceneState { name = name, handle = ++_lastHandle };
        Loaded.Add(state);
        return state;
    }

    // Loads at once (the engine waits for the next frame), unloading every other scene first.
    public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
    {
        var old = _active;
        foreach (var state in Loaded.ToArray()) Unload(state);
        _active = Add(sceneName);
        activeSceneChanged?.Invoke(new Scene(old), new Scene(_active));
        sceneLoaded?.Invoke(new Scene(_active), mode);
    }

    // Destroys the scene's objects and sends sceneUnloaded.
    static void Unload(SceneState state)
    {
        foreach (var root in new Scene(state).GetRootGameObjects()) root.DestroyHierarchy();
        state.loaded = false;
        Loaded.Remove(state);
        sceneUnloaded?.Invoke(new Scene(state));
    }
}
