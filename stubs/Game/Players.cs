// Stand-in for the game's players: the lobby client, the body in a match and its weapon.
// Host: build the object (lobby: AudioSource + VoiceStream + VoiceRecorder + ClientInstance on one object;
// body: FirstPersonController with a Weapon and a child holding AudioSource + VoiceStream + VoiceRecorder),
// then call Spawn(ownerId, isOwner) from FishNet.Object.NetworkBehaviour; destroy the body to kill it.
using System.Runtime.CompilerServices;
using FishNet.Object;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;
using UnityEngine.InputSystem;

public class ClientInstance : NetworkBehaviour
{
    public static ClientInstance Instance { get; private set; }

    public VoiceStream vstream;
    public ulong PlayerSteamID;
    public bool IsTalking { get; private set; }
    private VoiceRecorder vstreamRecorder;
    private PauseManager pauseManager;

    public override void OnStartClient()
    {
        // The prefab's references, found here as the stand-in has no serialized prefabs.
        if (!vstream) vstream = GetComponentInChildren<VoiceStream>(true);
        vstreamRecorder = GetComponentInChildren<VoiceRecorder>(true);
        if (vstreamRecorder && vstreamRecorder.evtVoiceStream.GetPersistentEventCount() == 0)
            vstreamRecorder.evtVoiceStream.AddPersistentListener(this, nameof(SendVoiceChat));
        if (IsOwner) Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        if (IsOwner) VoiceChat();
    }

    // Push-to-talk: the recorder runs while the voice key is held and voice chat is on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void VoiceChat()
    {
        if (!pauseManager) pauseManager = PauseManager.Instance;
        var key = InputManager.inputActions?.Player.VoiceChat;
        // The game's fault: with voice chat off it leaves here, so a recorder already on stays on.
        if (!Settings.Instance || !Settings.Instance.enableVoiceChat || key == null || !vstreamRecorder) return;
        var held = key.IsPressed();
        if (held == vstreamRecorder.IsRecording) return;
        vstreamRecorder.IsRecording = held;
        if (pauseManager) pauseManager.isRecording = held;
        SetTalking(held);
    }

    public void SetTalking(bool talking) => IsTalking = talking;

    // The recorder's packets: the server would send them to the other clients' RPC; there is no server here.
    public void SendVoiceChat(byte[] data) { }

    // Stand-in only: FishNet's generated reader for an arriving packet; the host calls it.
    public void ReceiveVoice(byte[] data) => RpcLogic___PlayVoiceChatObservers_2910325460(data);

    // The lobby voice RPC: a speaker's packet plays on their lobby stream.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___PlayVoiceChatObservers_2910325460(byte[] data)
    {
        vstream.PlayVoiceData(data);
    }
}

public class FirstPersonController : NetworkBehaviour
{
    public InputAction fire1;
    public InputAction fire2;
    private VoiceStream vstream;
    private VoiceRecorder vstreamRecorder;
    private bool _fireHeld;

    private void Awake()
    {
        fire1 = new InputAction("Fire1");
        fire2 = new InputAction("Fire2");
        fire1.Enable();
        fire2.Enable();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        vstream = GetComponentInChildren<VoiceStream>(true);
        vstreamRecorder = GetComponentInChildren<VoiceRecorder>(true);
        if (vstreamRecorder && vstreamRecorder.evtVoiceStream.GetPersistentEventCount() == 0)
            vstreamRecorder.evtVoiceStream.AddPersistentListener(this, nameof(SendVoiceChat));
    }

    // The body's recorder sends here; as in the lobby, there is no server to pass it on.
    public void SendVoiceChat(byte[] data) { }

    // The game's fault: whoever's body goes away, the local player's voice key is turned off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        InputManager.inputActions?.Player.VoiceChat.Disable();
    }

    // Each press of fire1 (a disabled action reads as not pressed) takes a round from the body's weapon.
    private void Update()
    {
        if (!IsOwner || fire1 == null) return;
        var pressed = fire1.IsPressed();
        if (pressed && !_fireHeld)
        {
            var weapon = GetComponentInChildren<Weapon>();
            if (weapon && weapon.currentAmmo > 0) weapon.currentAmmo--;
        }
        _fireHeld = pressed;
    }
}

public class Weapon : NetworkBehaviour
{
    public int currentAmmo = 30;
}
