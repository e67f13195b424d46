// Stand-in for the game's map objects: exploration-map flags, doors, items, spawns, the sound manager and teleporters.
using UnityEngine;

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance { get; private set; }

    public bool isInExplorationMap;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class SceneMotor : MonoBehaviour
{
    public static SceneMotor Instance { get; private set; }

    public bool testMap;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class MapsManager : MonoBehaviour
{
    public static MapsManager Instance { get; private set; }

    public bool inExplorationMap;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class Door : MonoBehaviour { }

public class ItemBehaviour : MonoBehaviour { }

public class SpawnPoint : MonoBehaviour { }

public class ItemSpawner : MonoBehaviour { }

// Sounds under it are the game's own interface sounds.
public class SoundManager : MonoBehaviour { }

public class Teleporter : MonoBehaviour
{
    public Transform teleportPoint;
}
