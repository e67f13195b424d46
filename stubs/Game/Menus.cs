// Stand-in for the game's input, settings and menus: the voice key, voice settings, Tab screen, options rows and player list rows.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// The game's input object: its Awake makes the actions, all enabled.
public class InputManager : MonoBehaviour
{
    public static PlayerControls inputActions;

    private void Awake() => inputActions = new PlayerControls();
}

public class PlayerControls
{
    public readonly PlayerActions Player = new PlayerActions();
}

public class PlayerActions
{
    public readonly InputAction VoiceChat = new InputAction("VoiceChat");

    public PlayerActions() => VoiceChat.Enable();
}

public class Settings : MonoBehaviour
{
    public static Settings Instance { get; private set; }

    public bool enableVoiceChat = true;
    // 0 is push-to-talk, the only mode the stand-in plays.
    public int voiceChatMode;
    public float voiceChatVolume = 1f;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance { get; private set; }

    public GameObject tabScreen;
    public bool isRecording;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

// An options menu control showing one setting: its flag says which; it loads it and writes it back.
public class DisplayLoadValues : MonoBehaviour
{
    private bool enableVoiceChat;
    private bool voiceChatVolume;

    // Stand-in only: the prefab sets the flag; the host names the setting, "enableVoiceChat" or "voiceChatVolume".
    public void Show(string setting)
    {
        enableVoiceChat = setting == nameof(enableVoiceChat);
        voiceChatVolume = setting == nameof(voiceChatVolume);
    }

    private void Start()
    {
        var settings = Settings.Instance;
        var toggle = GetComponent<Toggle>();
        if (settings && enableVoiceChat && toggle)
        {
            toggle.isOn = settings.enableVoiceChat;
            toggle.onValueChanged.AddListener(on => settings.enableVoiceChat = on);
        }
        var slider = GetComponent<Slider>();
        if (settings && voiceChatVolume && slider)
        {
            slider.value = settings.voiceChatVolume;
            slider.onValueChanged.AddListener(value => settings.voiceChatVolume = value);
        }
    }
}

// A row of the player list.
public class PlayerListItem : MonoBehaviour
{
    public string PlayerName;
    public ulong PlayerSteamID;
    public TextMeshProUGUI PlayerNameText;
    private GameObject mutebutton;
    private GameObject textmutebutton;

    // Stand-in only: the prefab's buttons, set by the host before the row starts.
    public void SetMuteButtons(GameObject muteButton, GameObject textMuteButton)
    {
        mutebutton = muteButton;
        textmutebutton = textMuteButton;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (PlayerNameText) PlayerNameText.text = PlayerName;
    }
}
