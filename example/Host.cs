// The example host: lays out a game folder, loads the plug-in through the BepInEx stand-in and plays
// the game's and the player's part from typed commands. The tests build their worlds with it too.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using HeathenEngineering.SteamworksIntegration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Drives the example world: Start lays out the game folder and the start-up singletons, and
/// Execute parses one typed line into a command that builds scene objects, players, sounds or UI
/// and advances frames through Step. Players and their lobby clients survive scene loads, while
/// sounds, doors and boxes belong to the loaded scene and are forgotten on each LoadScene.
/// ResetWorld brings everything back to a bare MainMenu so each test starts from the same state.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Every frame advances the engine by this fixed step, so 60 frames make one simulated second
    /// whether or not RunFrames paces them.
    /// </summary>
    private const float FrameSeconds = 1f / 60f;
    /// <summary>
    /// Samples per second for every generated clip and voice packet; Step turns frame time into
    /// samples with it, so one frame of 1/60 s is 800 samples.
    /// </summary>
    private const int Rate = 48000;
    // 20 ms of voice a packet, as a voice chat sends it.
    private const int PacketSamples = Rate / 50;

    /// <summary>
    /// A player as the host tracks it. The lobby client lives for the whole run. Body is null
    /// outside a map or after kill, and SpawnBody recreates it on each map load from the stored
    /// Position and Yaw.
    /// </summary>
    private sealed class Player
    {
        public string Name;
        /// <summary>
        /// Taken from _nextOwner, which starts at 1 and only restarts in ResetWorld; the player's
        /// ID is derived from it.
        /// </summary>
        public int Owner;
        /// <summary>
        /// At most one player may be local, which AddPlayer enforces; the local body carries the
        /// camera and the audio listener.
        /// </summary>
        public bool Local;
        public Vector3 Position;
        public float Yaw;
        public ClientInstance Client;
        public FirstPersonController Body;
        /// <summary>
        /// Set only by Lobby, so it stays null until the player list is built, and VolumeSlider
        /// reports that as an error.
        /// </summary>
        public PlayerListItem Row;
    }

    /// <summary>
    /// A stream of generated voice fed to one client in packets as frame time passes.
    /// </summary>
    private sealed class Talk
    {
        public ClientInstance Client;
        /// <summary>
        /// Samples still to send; Step drops the talk once this reaches zero.
        /// </summary>
        public int SamplesLeft;
        /// <summary>
        /// Running sample index into Voice, so consecutive packets continue the same waveform
        /// without a jump.
        /// </summary>
        public long Sent;
        /// <summary>
        /// Samples owed but not yet sent. Each frame adds 800, and whole 960-sample packets drain
        /// it, so some frames send one packet and some none: frame 1 gives Due 800 and nothing
        /// sent, frame 2 gives 1600, one packet and 640 left, and frame 3 gives 1440, one packet
        /// and 480 left.
        /// </summary>
        public double Due;
    }

    /// <summary>
    /// Keyed by the name typed in commands; AddPlayer refuses a duplicate name.
    /// </summary>
    private readonly Dictionary<string, Player> _players = new();
    /// <summary>
    /// Scene-owned sources by name, cleared on every scene load. A destroyed source fails Unity's
    /// null check in the lookups and counts as absent.
    /// </summary>
    private readonly Dictionary<string, AudioSource> _sounds = new();
    /// <summary>
    /// Filled by the door command and cleared on each scene load, like the sounds.
    /// </summary>
    private readonly Dictionary<string, Door> _doors = new();
    private readonly List<Talk> _talks = new();
    /// <summary>
    /// Destroyed and rebuilt by ResetWorld, so no options state carries over between worlds.
    /// </summary>
    private GameObject _options;
    private GameObject _tabScreen;
    /// <summary>
    /// Opened on the first sp command and disposed when an answer fails to come, so it is null
    /// between connections.
    /// </summary>
    private TcpClient _debug;
    private StreamReader _debugReader;
    private StreamWriter _debugWriter;
    private int _nextOwner = 1;
    /// <summary>
    /// Numbers the boxes of the current scene for their names; LoadScene resets it to 0.
    /// </summary>
    private int _boxes;

    /// <summary>
    /// Kept as an absolute path, so later Path.Combine results do not depend on the working
    /// directory.
    /// </summary>
    public string GameFolder { get; private set; }
    /// <summary>
    /// A loopback port found free at start-up and written into the plug-in's cfg, so the host and
    /// the plug-in use the same number.
    /// </summary>
    public int CommandPort { get; private set; }
    /// <summary>Whether `run` paces its frames in real time (the console) or runs them at once (tests).</summary>
    public bool RealTime { get; set; }

    /// <summary>
    /// Any scene other than MainMenu counts as a map; the map-only commands and body spawning rely
    /// on this test.
    /// </summary>
    private static bool InMap => SceneManager.GetActiveScene().name != "MainMenu";

    /// <summary>Lays out the game folder, creates the game's start-up objects, loads MainMenu and the plug-ins.</summary>
    public static Host Start(string gameFolder)
    {
        var host = new Host { GameFolder = Path.GetFullPath(gameFolder) };
        var plugins = Path.Combine(host.GameFolder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        // Copies both plug-in assemblies from beside this program into BepInEx/plugins,
        // overwriting older copies so each start uses the current build.
        foreach (var file in new[] { "SoundPropagation.dll", "PortalGun.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(plugins, file), true);
        // The port is chosen and written here, before Chainloader.Start below, so the cfg already
        // holds it when the plug-ins are loaded.
        host.CommandPort = FreePort();
        host.WritePort();
        // This program references both, so they are in the process already and the loader uses them
        // rather than loading a second copy from the plugins folder.
        _ = typeof(SoundPropagation.Plugin).Assembly;
        _ = typeof(PortalGun.SoundLinks).Assembly;
        // Each of the game's singletons is created once and survives every scene load; ResetWorld
        // resets their fields instead of recreating them.
        foreach (var type in new[] { typeof(InputManager), typeof(Settings), typeof(PauseManager), typeof(SteamLobby), typeof(SceneMotor), typeof(MapsManager) })
            Object.DontDestroyOnLoad(new GameObject(type.Name, type));
        // The Tab screen is created hidden and registered as PauseManager.Instance.tabScreen; the
        // tab and lobby commands show it.
        host._tabScreen = Ui("TabScreen", null, 1920, 1080, 0, 0);
        host._tabScreen.SetActive(false);
        Object.DontDestroyOnLoad(host._tabScreen);
        PauseManager.Instance.tabScreen = host._tabScreen;
        host.BuildOptions();
        // MainMenu is loaded before the plug-ins start, so the menu scene and the singletons are
        // already in place when they do.
        host.LoadScene("MainMenu");
        Chainloader.Start(host.GameFolder);
        return host;
    }

    private static int FreePort()
    {
        // Binding port 0 lets the system pick an unused loopback port; the listener is stopped at
        // once and only the number is kept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Edits [Debug] CommandPort in the plug-in's cfg, keeping every other line the player wrote.
    private void WritePort()
    {
        var path = Path.Combine(GameFolder, "BepInEx", "config", SoundPropagation.Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A missing cfg starts as an empty list, so the first run writes a file holding only the
        // [Debug] section.
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        var line = $"CommandPort = {CommandPort}";
        string section = null;
        // The scan tracks the current section header, and only a CommandPort key under [Debug] is
        // replaced, so the same key in another section is left alone. For example, "CommandPort =
        // 5000" under [Debug] becomes "CommandPort = 61234", with spaces around the key trimmed
        // before comparing.
        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[")) section = trimmed;
            else if (section == "[Debug]" && trimmed.Split('=')[0].Trim() == "CommandPort")
            {
                lines[i] = line;
                File.WriteAllLines(path, lines);
                return;
            }
        }
        // When no key was found, a [Debug] header and the line are appended at the end of the
        // file.
        lines.AddRange(new[] { "[Debug]", line });
        File.WriteAllLines(path, lines);
    }

    /// <summary>Runs frames of 1/60 s; in real time it sleeps to keep 60 a second.</summary>
    public void RunFrames(float seconds, bool realTime)
    {
        var clock = Stopwatch.StartNew();
        // The frame count is rounded: 0.5 s gives 30 frames, and 0.004 s gives 0, so nothing runs.
        var frames = Mathf.RoundToInt(seconds / FrameSeconds);
        for (var i = 1; i <= frames; i++)
        {
            Step();
            // Pacing measures from the start of the run rather than from the previous frame, so
            // after a slow frame the later frames skip their sleep until the run catches up. For
            // example, frame 3 should end at 0.05 s; if the clock reads 0.03 s, the loop sleeps
            // 0.02 s.
            var ahead = i * FrameSeconds - clock.Elapsed.TotalSeconds;
            if (realTime && ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
    }

    // One frame, with the voice packets that arrived during it.
    private void Step()
    {
        // Iterates a copy, because finished talks are removed from the list inside the loop.
        foreach (var talk in _talks.ToArray())
        {
            // Due is counted in samples: 1/60 s at 48000 Hz adds 800.
            talk.Due += FrameSeconds * Rate;
            // Sends only while a full packet is due; the last packet of a talk may be shorter when
            // fewer samples are left.
            while (talk.Due >= PacketSamples && talk.SamplesLeft > 0)
            {
                var count = Math.Min(PacketSamples, talk.SamplesLeft);
                // 16-bit little-endian PCM, two bytes per sample, with the low byte first.
                var packet = new byte[count * 2];
                for (var i = 0; i < count; i++)
                {
                    // Voice stays within ±0.5, so scaling by 32767 always fits a short.
                    var sample = (short)(Voice(talk.Sent++) * 32767);
                    packet[2 * i] = (byte)sample;
                    packet[2 * i + 1] = (byte)(sample >> 8);
                }
                talk.Due -= count;
                talk.SamplesLeft -= count;
                // A client destroyed since the talk began fails Unity's null check and is skipped,
                // but the samples still count as sent.
                if (talk.Client) talk.Client.ReceiveVoice(packet);
            }
            if (talk.SamplesLeft <= 0 || !talk.Client) _talks.Remove(talk);
        }
        // Voice is delivered before the engine frame runs, so this frame's updates already see
        // this frame's packets.
        EngineLoop.Frame(FrameSeconds);
    }

    // A voice-like tone: a low note with its overtones, rising and falling about four times a second
    // like syllables, at about 0.5 amplitude.
    private static float Voice(long n)
    {
        var t = n / (double)Rate;
        // The fundamental is 140 Hz, with 280 and 420 Hz at half and quarter weight. Their sum
        // peaks at no more than 1.75, which the division on the return line removes.
        var note = Math.Sin(2 * Math.PI * 140 * t) + 0.5 * Math.Sin(2 * Math.PI * 280 * t) + 0.25 * Math.Sin(2 * Math.PI * 420 * t);
        // An envelope swinging between 0.7 and 1.0 four times a second.
        var syllables = 0.85 + 0.15 * Math.Sin(2 * Math.PI * 4 * t);
        // The peak magnitude is at most 0.5 × 1 × 1 = 0.5.
        return (float)(0.5 * note / 1.75 * syllables);
    }

    /// <summary>Back to MainMenu with no players, sounds, portals, list rows or options state left; the plug-in and its objects stay.</summary>
    public void ResetWorld()
    {
        // Pending voice is dropped first, so no packet is sent to a client destroyed below.
        _talks.Clear();
        foreach (var player in _players.Values)
        {
            // DestroyImmediate removes the objects now rather than at the end of the frame, so
            // they are gone before the scene reload below.
            if (player.Body) Object.DestroyImmediate(player.Body.gameObject);
            if (player.Client) Object.DestroyImmediate(player.Client.gameObject);
        }
        _players.Clear();
        // Owner numbers, and so player IDs, restart at 1, so a test gets the same IDs whatever ran
        // before it.
        _nextOwner = 1;
        foreach (Transform row in _tabScreen.transform) Object.DestroyImmediate(row.gameObject);
        _tabScreen.SetActive(false);
        // The options menu is destroyed and rebuilt rather than reset field by field, which also
        // restores its checkbox and slider states.
        Object.DestroyImmediate(_options);
        BuildOptions();
        // The settings, the recording flag, the voice key and the exploration flags all go back to
        // the values a fresh world starts with; the voice key is released and re-enabled.
        Settings.Instance.enableVoiceChat = true;
        Settings.Instance.voiceChatVolume = 1f;
        PauseManager.Instance.isRecording = false;
        var voiceKey = InputManager.inputActions.Player.VoiceChat;
        voiceKey.SetPressed(false);
        voiceKey.Enable();
        SetExploration(false);
        Microphone.SetSignal(0f);
        // Portal links live in the plug-in across scenes, so they are cleared explicitly here.
        PortalGun.SoundLinks.Clear();
        // Loading MainMenu also empties the sound and door tables and clears body references; one
        // frame then runs after the load.
        LoadScene("MainMenu");
        Step();
    }

    /// <summary>Runs one typed command and returns what it prints (one line, or several for show and lines).</summary>
    public string Execute(string line)
    {
        // A blank or comment-only line gives no words and prints nothing.
        var words = Words(line, out var rest);
        if (words.Count == 0) return "";
        // Failures come back as printed text rather than exceptions, so a script of commands keeps
        // going after a bad line; usage errors get their own prefix.
        try
        {
            return Run(words[0], words.Skip(1).ToArray(), rest);
        }
        catch (UsageException e)
        {
            return "error: usage: " + e.Message;
        }
        catch (Exception e)
        {
            return "error: " + e.Message;
        }
    }

    /// <summary>
    /// Raised for a wrong argument count or word, so Execute can print "error: usage:" with the
    /// expected form.
    /// </summary>
    private sealed class UsageException : Exception
    {
        public UsageException(string usage) : base(usage) { }
    }

    // Splits at spaces, keeping "quoted words" together, and stops at a # outside quotes.
    // rest is the line after the first word, for sp.
    private static List<string> Words(string line, out string rest)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        var end = line.Length;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // A quote toggles quoting and is dropped from the word; setting any keeps an empty ""
            // as a word of its own.
            if (c == '"') { quoted = !quoted; any = true; continue; }
            // The rest of the line after # is a comment, cut from both the words and rest.
            if (c == '#' && !quoted) { end = i; break; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) words.Add(word.ToString());
                word.Clear();
                any = false;
                continue;
            }
            word.Append(c);
            any = true;
        }
        if (any) words.Add(word.ToString());
        // rest is taken from the raw text, with quotes and inner spacing kept. For example, sp
        // say "hi there" # note gives the rest say "hi there".
        var text = line.Substring(0, end).Trim();
        var space = text.IndexOfAny(new[] { ' ', '\t' });
        rest = space < 0 ? "" : text.Substring(space + 1).Trim();
        return words;
    }

    /// <summary>
    /// Both bounds are inclusive; min 4 and max 5 accept four or five arguments.
    /// </summary>
    private static void Need(string[] args, int min, int max, string usage)
    {
        if (args.Length < min || args.Length > max) throw new UsageException(usage);
    }

    /// <summary>
    /// Uses the invariant culture, so "1.5" parses the same under any locale. A bad number is a
    /// FormatException, printed as a plain error rather than a usage error.
    /// </summary>
    private static float Number(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new FormatException($"'{text}' is not a number");

    /// <summary>
    /// Reads three consecutive arguments as x, y and z; each caller's Need check ensures they
    /// exist.
    /// </summary>
    private static Vector3 Point(string[] args, int first) => new(Number(args[first]), Number(args[first + 1]), Number(args[first + 2]));

    /// <summary>
    /// Only "on" and "off" are accepted; any other word raises the given usage.
    /// </summary>
    private static bool OnOff(string word, string usage) => word == "on" || (word == "off" ? false : throw new UsageException(usage));

    private string Run(string command, string[] args, string rest)
    {
        switch (command)
        {
            case "scene":
                Need(args, 1, 1, "scene NAME");
                LoadScene(args[0]);
                // A map load spawns a body for every known player, so the count shown is all
                // players.
                return $"scene {args[0]} loaded" + (InMap ? $", {_players.Count} bodies spawned" : "");
            case "box":
            {
                Need(args, 6, 7, "box X Y Z SX SY SZ [TAG]");
                MapOnly();
                var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Pre-increment numbers the boxes from 1 in each scene.
                box.name = "Box " + ++_boxes;
                box.transform.position = Point(args, 0);
                box.transform.localScale = Point(args, 3);
                if (args.Length == 7) box.tag = args[6];
                return $"{box.name} at {box.transform.position}, size {box.transform.localScale}";
            }
            case "door":
            {
                Need(args, 7, 7, "door NAME X Y Z SX SY SZ");
                MapOnly();
                // The box collider takes the size SX SY SZ. A new door with an existing name
                // replaces the entry in _doors, while the older object stays in the scene.
                var door = new GameObject(args[0], typeof(BoxCollider), typeof(Door));
                door.transform.position = Point(args, 1);
                door.GetComponent<BoxCollider>().size = Point(args, 4);
                _doors[args[0]] = door.GetComponent<Door>();
                return $"door {args[0]} at {door.transform.position}, shut";
            }
            case "open":
            case "shut":
            {
                Need(args, 1, 1, command + " NAME");
                // A door destroyed by a scene load fails the null check and counts as missing.
                if (!_doors.TryGetValue(args[0], out var door) || !door) throw new ArgumentException($"no door '{args[0]}'");
                // Opening turns the door 90° about Y from its shut rotation, and shutting restores
                // identity.
                door.transform.localRotation = command == "open" ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
                return $"door {args[0]} {(command == "open" ? "open" : "shut")}";
            }
            case "spawn":
            case "itemspawner":
            {
                Need(args, 3, 3, command + " X Y Z");
                MapOnly();
                var marker = new GameObject(command == "spawn" ? "SpawnPoint" : "ItemSpawner", command == "spawn" ? typeof(SpawnPoint) : typeof(ItemSpawner));
                marker.transform.position = Point(args, 0);
                return $"{marker.name} at {marker.transform.position}";
            }
            case "teleporter":
            {
                Need(args, 10, 10, "teleporter NAME X Y Z SX SY SZ TX TY TZ");
                MapOnly();
                var teleporter = new GameObject(args[0], typeof(BoxCollider), typeof(Teleporter));
                teleporter.transform.position = Point(args, 1);
                var trigger = teleporter.GetComponent<BoxCollider>();
                trigger.size = Point(args, 4);
                trigger.isTrigger = true;
                var point = new GameObject("TeleportPoint");
                // The point is parented first and then given a world position, so TX TY TZ are
                // world coordinates, not offsets from the teleporter.
                point.transform.SetParent(teleporter.transform, false);
                point.transform.position = Point(args, 7);
                teleporter.GetComponent<Teleporter>().teleportPoint = point.transform;
                return $"teleporter {args[0]} at {teleporter.transform.position} to {point.transform.position}";
            }
            case "exploration":
                Need(args, 1, 1, "exploration on|off");
                // The exploration flags on all three singletons are set together so they always
                // agree.
                SetExploration(OnOff(args[0], "exploration on|off"));
                return "exploration map " + args[0];
            case "player":
                Need(args, 4, 5, "player NAME X Y Z [local]");
                // The optional fifth word must be exactly "local".
                if (args.Length == 5 && args[4] != "local") throw new UsageException("player NAME X Y Z [local]");
                return AddPlayer(args[0], Point(args, 1), args.Length == 5);
            case "move":
            {
                Need(args, 4, 5, "move NAME X Y Z [YAW]");
                var at = Point(args, 1);
                // Yaw is optional; leaving it out keeps the player's current yaw.
                var yaw = args.Length == 5 ? Number(args[4]) : (float?)null;
                // A name that is not a player is looked up as a sound, so move works for both;
                // only players keep the position for later spawns.
                if (_players.TryGetValue(args[0], out var player))
                {
                    player.Position = at;
                    player.Yaw = yaw ?? player.Yaw;
                    if (player.Body)
                    {
                        player.Body.transform.position = at;
                        player.Body.transform.rotation = Quaternion.Euler(0f, player.Yaw, 0f);
                    }
                    // The position is stored even without a body, and the next map load spawns the
                    // body there.
                    return $"{args[0]} at {at}, yaw {player.Yaw:0}" + (player.Body ? "" : " (no body now)");
                }
                var source = Sound(args[0]);
                source.transform.position = at;
                if (yaw != null) source.transform.rotation = Quaternion.Euler(0f, yaw.Value, 0f);
                return $"{args[0]} at {at}";
            }
            case "kill":
            {
                Need(args, 1, 1, "kill NAME");
                var player = Named(args[0]);
                if (!player.Body) throw new ArgumentException($"{args[0]} has no body");
                // Destroy takes effect at the end of the frame, so Body is cleared at once and
                // later commands already see no body.
                Object.Destroy(player.Body.gameObject);
                player.Body = null;
                return $"{args[0]}'s body goes away";
            }
            case "talk":
            {
                Need(args, 2, 2, "talk NAME SECONDS");
                var player = Named(args[0]);
                // The length is rounded to whole samples: talking for 2 s gives 96000 samples,
                // sent as 100 packets over 120 frames of run.
                _talks.Add(new Talk { Client = player.Client, SamplesLeft = Mathf.RoundToInt(Number(args[1]) * Rate) });
                return $"{args[0]} talks for {args[1]} s";
            }
            case "mute":
            {
                Need(args, 2, 2, "mute NAME on|off");
                // Mutes the lobby client's AudioSource, not the voice source on the player's body.
                Named(args[0]).Client.GetComponent<AudioSource>().mute = OnOff(args[1], "mute NAME on|off");
                return $"{args[0]} muted {args[1]}";
            }
            case "voicekey":
                Need(args, 1, 1, "voicekey on|off");
                // The voice action stays held across frames until voicekey off releases it.
                InputManager.inputActions.Player.VoiceChat.SetPressed(OnOff(args[0], "voicekey on|off"));
                return "voice key " + (args[0] == "on" ? "held" : "let go");
            case "voicechat":
                Need(args, 1, 1, "voicechat on|off");
                Settings.Instance.enableVoiceChat = OnOff(args[0], "voicechat on|off");
                return "voice chat setting " + args[0];
            case "fire":
            {
                Need(args, 0, 0, "fire");
                // Only the local player's living body can fire.
                var body = _players.Values.FirstOrDefault(p => p.Local && p.Body)?.Body;
                if (!body) throw new ArgumentException("no local player's body");
                var weapon = body.GetComponentInChildren<Weapon>();
                var ammo = weapon.currentAmmo;
                // The fire button is held for exactly one frame and then released, so the weapon
                // sees a single press per command.
                body.fire1.SetPressed(true);
                Step();
                body.fire1.SetPressed(false);
                // A round gone is a shot fired, which the game plays.
                if (weapon.currentAmmo < ammo) weapon.GetComponent<AudioSource>().Play();
                // A second frame runs after the release, so both the release and the started shot
                // are processed before the answer.
                Step();
                return $"{(weapon.currentAmmo < ammo ? "shot fired" : "no shot")}, ammo {weapon.currentAmmo}";
            }
            case "sound":
                Need(args, 6, 6, "sound NAME X Y Z RANGE loud|quiet|voice");
                // The kind selects the waveform in Clip; any other word is a usage error.
                if (args[5] != "loud" && args[5] != "quiet" && args[5] != "voice") throw new UsageException("sound NAME X Y Z RANGE loud|quiet|voice");
                return AddSound(args[0], Point(args, 1), Number(args[4]), args[5]);
            case "play":
            {
                Need(args, 1, 2, "play NAME [started]");
                if (args.Length == 2 && args[1] != "started") throw new UsageException("play NAME [started]");
                var source = Sound(args[0]);
                source.Play();
                // With "started", the plug-in's Sounds.Started is also told of the source right
                // after Play.
                if (args.Length == 2) SoundPropagation.Sounds.Started(source);
                return $"{args[0]} playing";
            }
            case "stop":
                Need(args, 1, 1, "stop NAME");
                Sound(args[0]).Stop();
                return $"{args[0]} stopped";
            case "portal":
                Need(args, 12, 12, "portal X Y Z NX NY NZ X Y Z NX NY NZ");
                // Each portal is a position followed by a normal: arguments 0–5 are the first
                // portal and 6–11 the second.
                PortalGun.SoundLinks.Link(Point(args, 0), Point(args, 3), Point(args, 6), Point(args, 9));
                return $"portals linked: {Point(args, 0)} to {Point(args, 6)}";
            case "dimension":
                Need(args, 3, 3, "dimension NAME VOLUME HZ");
                // VOLUME and HZ go to the plug-in unchanged.
                PortalGun.SoundLinks.SetOtherDimension(Sound(args[0]).gameObject, Number(args[1]), Number(args[2]));
                return $"{args[0]} is in the other dimension";
            case "options":
            case "close":
                Need(args, 0, 0, command);
                _options.SetActive(command == "options");
                return "options menu " + (command == "options" ? "open" : "closed");
            case "lobby":
                Need(args, 0, 0, "lobby");
                return Lobby();
            case "tab":
                Need(args, 1, 1, "tab on|off");
                _tabScreen.SetActive(OnOff(args[0], "tab on|off"));
                return "Tab screen " + args[0];
            case "slider":
            {
                Need(args, 2, 2, "slider NAME VALUE");
                var slider = VolumeSlider(args[0]);
                var value = Number(args[1]);
                // The value is set between pointer down and pointer up, in that order, so handlers
                // on the slider see a press, a value change and a release, as in a drag.
                var pointer = new PointerEventData();
                foreach (var handler in slider.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(pointer);
                slider.value = value;
                foreach (var handler in slider.GetComponents<IPointerUpHandler>()) handler.OnPointerUp(pointer);
                return $"{args[0]}'s volume slider at {slider.value:0.00}";
            }
            case "hover":
            {
                Need(args, 2, 2, "hover NAME on|off");
                var slider = VolumeSlider(args[0]);
                var pointer = new PointerEventData();
                if (OnOff(args[1], "hover NAME on|off"))
                    foreach (var handler in slider.GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(pointer);
                else
                    foreach (var handler in slider.GetComponents<IPointerExitHandler>()) handler.OnPointerExit(pointer);
                return $"pointer {(args[1] == "on" ? "over" : "off")} {args[0]}'s volume slider";
            }
            case "rightclick":
            {
                Need(args, 1, 1, "rightclick NAME");
                var slider = VolumeSlider(args[0]);
                var pointer = new PointerEventData { button = PointerEventData.InputButton.Right };
                foreach (var handler in slider.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(pointer);
                return $"{args[0]}'s volume slider at {slider.value:0.00}";
            }
            case "check":
            {
                Need(args, 2, 2, "check LABEL on|off");
                var on = OnOff(args[1], "check LABEL on|off");
                // The checkbox is found through its shown label text, by searching the label's
                // parents for a Toggle.
                var toggle = Label(args[0])?.GetComponentInParent<Toggle>();
                if (!toggle) throw new ArgumentException($"no checkbox '{args[0]}' shown");
                // Clicking only when the state differs makes check repeatable: "check X on" twice
                // leaves the box on.
                if (toggle.isOn != on)
                    foreach (var handler in toggle.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(new PointerEventData());
                return $"checkbox '{args[0]}' {(toggle.isOn ? "on" : "off")}";
            }
            case "key":
                Need(args, 1, 1, "key F9|F10|F11");
                // One frame runs after the press, so the key is seen by an Update.
                Keyboard.current.Press(args[0]);
                Step();
                return $"{args[0]} pressed";
            case "mic":
                Need(args, 1, 1, "mic LEVEL|none");
                // "none" passes null, reported as no microphone; a number sets the level of the
                // tone.
                Microphone.SetSignal(args[0] == "none" ? null : Number(args[0]));
                return args[0] == "none" ? "no microphone" : $"microphone hears a tone at {args[0]}";
            case "run":
                Need(args, 1, 1, "run SECONDS");
                // RealTime alone decides whether these frames are paced to the clock.
                RunFrames(Number(args[0]), RealTime);
                return "";
            case "show":
                Need(args, 1, 1, "show NAME");
                return Show(args[0]);
            case "lines":
                Need(args, 0, 0, "lines");
                return Lines();
            case "sp":
                // sp needs text after the word and sends that raw rest, with quotes kept, over the
                // debug port.
                if (rest == "") throw new UsageException("sp WORDS");
                return SendDebug(rest);
            default:
                // An unknown command prints an error instead of throwing.
                return $"error: unknown command '{command}'";
        }
    }

    private static void MapOnly()
    {
        if (!InMap) throw new InvalidOperationException("no map loaded (scene NAME first)");
    }

    private Player Named(string name) =>
        _players.TryGetValue(name, out var player) ? player : throw new ArgumentException($"no player '{name}'");

    /// <summary>
    /// A source destroyed with its scene fails Unity's null check and counts as missing.
    /// </summary>
    private AudioSource Sound(string name) =>
        _sounds.TryGetValue(name, out var source) && source ? source : throw new ArgumentException($"no sound '{name}'");

    private static void SetExploration(bool on)
    {
        SteamLobby.Instance.isInExplorationMap = on;
        SceneMotor.Instance.testMap = on;
        MapsManager.Instance.inExplorationMap = on;
    }

    // Single mode unloads the scene before, with everything in it: the map, its sounds and the bodies.
    private void LoadScene(string name)
    {
        SceneManager.LoadScene(name, LoadSceneMode.Single);
        // The scene-owned tables are emptied because their objects went with the old scene.
        _sounds.Clear();
        _doors.Clear();
        _boxes = 0;
        if (!InMap)
        {
            // The menu's own camera hears the menu.
            new GameObject("Menu Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            // Body references are cleared because the bodies belonged to the unloaded scene.
            foreach (var player in _players.Values) player.Body = null;
            return;
        }
        // Every known player gets a fresh body at its stored position and yaw.
        foreach (var player in _players.Values) SpawnBody(player);
    }

    private string AddPlayer(string name, Vector3 at, bool local)
    {
        if (_players.ContainsKey(name)) throw new ArgumentException($"player '{name}' exists");
        if (local && _players.Values.Any(p => p.Local)) throw new ArgumentException("there is a local player already");
        // Owner numbers come from the counter, so the first player added after a reset is owner 1.
        var player = new Player { Name = name, Owner = _nextOwner++, Local = local, Position = at };
        // The lobby client and its voice stream, kept across scenes; the lobby voice is flat.
        var client = new GameObject("ClientInstance " + name, typeof(AudioSource), typeof(VoiceStream), typeof(VoiceRecorder), typeof(ClientInstance));
        Object.DontDestroyOnLoad(client);
        // The lobby voice stream plays into the client's own AudioSource, which gets no spatial
        // settings here.
        client.GetComponent<VoiceStream>().outputSource = client.GetComponent<AudioSource>();
        player.Client = client.GetComponent<ClientInstance>();
        // Each player gets a distinct ID: the owner number added to a fixed base.
        player.Client.PlayerSteamID = 76561198000000000UL + (ulong)player.Owner;
        // The client is spawned whether or not a map is loaded, so players exist in the menu
        // without bodies.
        player.Client.Spawn(player.Owner, local);
        _players[name] = player;
        if (InMap) SpawnBody(player);
        return $"player {name} (owner {player.Owner}, id {player.Client.PlayerSteamID}{(local ? ", local" : "")})" + (player.Body ? $" with a body at {at}" : "");
    }

    // The body in a match: its weapon and its own voice stream; the local one carries the camera and ears.
    private static void SpawnBody(Player player)
    {
        var body = new GameObject(player.Name, typeof(FirstPersonController));
        body.transform.position = player.Position;
        body.transform.rotation = Quaternion.Euler(0f, player.Yaw, 0f);
        // The weapon's shot is loud and, for its owner, played without position.
        var weapon = new GameObject(player.Name + " weapon", typeof(Weapon), typeof(AudioSource));
        weapon.transform.SetParent(body.transform, false);
        var shot = weapon.GetComponent<AudioSource>();
        shot.playOnAwake = false;
        shot.clip = Clip("Shot", "shot");
        shot.maxDistance = 200f;
        // A blend of 0 makes the owner's shot 2D; other players hear it in 3D out to 200 m.
        shot.spatialBlend = player.Local ? 0f : 1f;
        var voice = new GameObject(player.Name + " voice", typeof(AudioSource), typeof(VoiceStream), typeof(VoiceRecorder));
        voice.transform.SetParent(body.transform, false);
        var source = voice.GetComponent<AudioSource>();
        // The body's voice is fully 3D and fades out by 50 m, unlike the lobby voice.
        source.spatialBlend = 1f;
        source.maxDistance = 50f;
        voice.GetComponent<VoiceStream>().outputSource = source;
        if (player.Local)
            new GameObject("Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" }.transform.SetParent(body.transform, false);
        player.Body = body.GetComponent<FirstPersonController>();
        // Spawn is called only after the weapon, voice and camera children exist.
        player.Body.Spawn(player.Owner, player.Local);
    }

    private string AddSound(string name, Vector3 at, float range, string kind)
    {
        // A name whose source was destroyed may be used again.
        if (_sounds.TryGetValue(name, out var old) && old) throw new ArgumentException($"sound '{name}' exists");
        var sound = new GameObject(name, typeof(AudioSource));
        sound.transform.position = at;
        var source = sound.GetComponent<AudioSource>();
        source.playOnAwake = false;
        // Looping keeps a played sound going until the stop command.
        source.loop = true;
        source.clip = Clip(name, kind);
        // Logarithmic rolloff from 1 m out to RANGE.
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 1f;
        source.maxDistance = range;
        source.spatialBlend = 1f;
        _sounds[name] = source;
        return $"sound {name} ({kind}) at {at}, range {range} m";
    }

    // One second, looped: noise bursts twice a second, soft taps, or the voice-like tone; a shot is
    // half a second of fading noise.
    private static AudioClip Clip(string name, string kind)
    {
        // The fixed seed gives every clip of a kind the same noise in each run, keeping results
        // repeatable.
        var random = new System.Random(1);
        // A shot is half a second of data (24000 samples); every other kind is one second (48000).
        var data = new float[kind == "shot" ? Rate / 2 : Rate];
        for (var i = 0; i < data.Length; i++)
        {
            var t = i / (float)Rate;
            // Shot noise fades linearly from 0.9 to 0 as t reaches 0.5. Loud makes a 0.1 s burst
            // at the start of each half second, falling from 0.9 to 0, so at t = 0.55 the peak is
            // 0.45. Quiet makes 10 ms taps every 0.4 s at 0.2.
            data[i] = kind switch
            {
                "shot" => 0.9f * (1f - 2f * t) * (float)(random.NextDouble() * 2 - 1),
                "loud" => t % 0.5f < 0.1f ? 0.9f * (1f - (t % 0.5f) / 0.1f) * (float)(random.NextDouble() * 2 - 1) : 0f,
                "quiet" => t % 0.4f < 0.01f ? 0.2f * (1f - (t % 0.4f) / 0.01f) * (float)(random.NextDouble() * 2 - 1) : 0f,
                _ => Voice(i),
            };
        }
        // A mono clip of Rate samples at Rate Hz, filled from the start with the data above.
        var clip = AudioClip.Create(name, Rate, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // The options menu (inactive until opened) with its Audio tab's rows, each a row step apart.
    private void BuildOptions()
    {
        _options = Ui("OptionsMenu", null, 1920, 1080, 0, 0);
        Object.DontDestroyOnLoad(_options);
        var tab = Ui("Audio", _options.transform, 900, 900, 0, 0).transform;
        // Rows are placed from y 300 downward, 60 units apart: the voice chat checkbox, its volume
        // row, then the indicator checkbox.
        var voice = Ui("Voice Chat", tab, 800, 50, 0, 300);
        voice.AddComponent<Toggle>();
        voice.AddComponent<DisplayLoadValues>().Show("enableVoiceChat");
        Text("Label", voice.transform, -200, "Voice Chat");
        var holder = Ui("VoiceChatVolumeHolder", tab, 800, 50, 0, 240);
        Text("Label", holder.transform, -200, "Voice Chat Volume");
        var slider = Ui("Slider", holder.transform, 300, 20, 100, 0);
        slider.AddComponent<Slider>();
        slider.AddComponent<DisplayLoadValues>().Show("voiceChatVolume");
        // The value display starts at "1.00", matching the default volume set in ResetWorld.
        Text("ValueDisplay", holder.transform, 320, "1.00");
        var indicator = Ui("Disable Voice Chat Indicator UI", tab, 800, 50, 0, 180);
        indicator.AddComponent<Toggle>();
        Text("Label", indicator.transform, -200, "Disable Voice Chat Indicator UI");
        // The menu is hidden once built, so it stays closed until the options command.
        _options.SetActive(false);
    }

    private static GameObject Ui(string name, Transform parent, float width, float height, float x, float y)
    {
        // The parent is optional; with one, SetParent keeps the local layout, so x and y are
        // offsets within the parent.
        var ui = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)ui.transform;
        if (parent) rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, y);
        return ui;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, float x, string text)
    {
        // Every label is 300 by 40 at the given x, vertically centred in its row.
        var label = Ui(name, parent, 300, 40, x, 0).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    // The player list on the Tab screen, a row per player; the rows start in the frame run here.
    private string Lobby()
    {
        // Old rows are destroyed immediately, so the new list never includes them.
        foreach (Transform old in _tabScreen.transform) Object.DestroyImmediate(old.gameObject);
        _tabScreen.SetActive(true);
        // Rows go down 50 units each from y 400, so the third player's row sits at 300.
        var y = 400f;
        foreach (var player in _players.Values)
        {
            var row = Ui("PlayerListItem " + player.Name, _tabScreen.transform, 800, 40, 0, y);
            y -= 50f;
            var item = row.AddComponent<PlayerListItem>();
            item.PlayerName = player.Name;
            item.PlayerSteamID = player.Client.PlayerSteamID;
            item.PlayerNameText = Text("PlayerName", row.transform, -200, "");
            // Only the other players' rows have a mute button shown.
            var mute = Ui("MuteButton", row.transform, 40, 40, 370, 0);
            // The mute button is hidden on the local player's own row.
            mute.SetActive(!player.Local);
            item.SetMuteButtons(mute, null);
            player.Row = item;
        }
        Step();
        return $"player list: {_players.Count} rows";
    }

    private Slider VolumeSlider(string name)
    {
        var row = Named(name).Row;
        // Inactive children are included, so a hidden slider is still found.
        var slider = row ? row.GetComponentInChildren<Slider>(true) : null;
        return slider ? slider : throw new ArgumentException($"no volume slider on {name}'s row (lobby first)");
    }

    // The shown text reading exactly LABEL.
    private static TMP_Text Label(string label) =>
        Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(text => text.text == label && text.isActiveAndEnabled);

    private string Show(string name)
    {
        // Lookup order is players, then sounds, then shown labels, so a player name hides a sound
        // of the same name.
        if (_players.TryGetValue(name, out var player))
        {
            // The body's voice stream is searched for including inactive children; with no body,
            // that line says so.
            var body = player.Body ? player.Body.GetComponentInChildren<VoiceStream>(true) : null;
            var slider = player.Row ? player.Row.GetComponentInChildren<Slider>(true) : null;
            return $"{name} lobby voice: {Describe(player.Client.vstream.outputSource)}"
                + $"\n{name} body voice: {(body ? Describe(body.outputSource) : "no body")}"
                + (player.Body ? $"\n{name} shot: {Describe(player.Body.GetComponentInChildren<Weapon>().GetComponent<AudioSource>())}" : "")
                + (slider ? $"\n{name} volume slider: {slider.value:0.00}" : "") + Ear();
        }
        if (_sounds.TryGetValue(name, out var source) && source) return $"{name}: {Describe(source)}" + Ear();
        var label = Label(name);
        if (!label) throw new ArgumentException($"nothing named '{name}'");
        var toggle = label.GetComponentInParent<Toggle>();
        if (toggle) return $"checkbox '{name}': {(toggle.isOn ? "on" : "off")}" + Ear();
        // For a label without a checkbox, the slider is looked for under the label's row, the
        // label's parent.
        var row = label.transform.parent;
        var rowSlider = row ? row.GetComponentInChildren<Slider>(true) : null;
        return (rowSlider ? $"slider '{name}': {rowSlider.value:0.00}" : $"text '{name}' has no checkbox or slider") + Ear();
    }

    // What the listener heard in its last 8192 samples (170 ms), every source together: gains
    // written into the audio itself show only here.
    private static string Ear()
    {
        // Reads 8192 samples from each of two channels; rms is sqrt(sum / 16384), so a full-scale
        // sine heard on both channels gives about 0.707.
        var samples = new float[8192];
        var sum = 0.0;
        for (var channel = 0; channel < 2; channel++)
        {
            AudioListener.GetOutputData(samples, channel);
            foreach (var sample in samples) sum += sample * sample;
        }
        return $"\near hears rms {Math.Sqrt(sum / (2 * samples.Length)):0.0000}";
    }

    private static string Describe(AudioSource source)
    {
        var text = new StringBuilder($"{(source.isPlaying ? "playing" : "stopped")}, volume {source.volume:0.000}, {source.rolloffMode} rolloff");
        if (source.rolloffMode == AudioRolloffMode.Custom)
            text.Append($" (curve height {source.GetCustomCurve(AudioSourceCurveType.CustomRolloff).Evaluate(0f):0.000})");
        text.Append($", blend {source.spatialBlend:0.00}, pan {source.panStereo:0.00}, mute {(source.mute ? "on" : "off")}");
        var lowPass = source.GetComponent<AudioLowPassFilter>();
        var highPass = source.GetComponent<AudioHighPassFilter>();
        var reverb = source.GetComponent<AudioReverbFilter>();
        text.Append(lowPass ? $"; low-pass {(lowPass.enabled ? "on" : "off")} {lowPass.cutoffFrequency:0} Hz" : "; no low-pass");
        text.Append(highPass ? $"; high-pass {(highPass.enabled ? "on" : "off")} {highPass.cutoffFrequency:0} Hz" : "; no high-pass");
        text.Append(reverb
            ? $"; reverb {(reverb.enabled ? "on" : "off")} room {reverb.room:0} dry {reverb.dryLevel:0} level {reverb.reverbLevel:0} decay {reverb.decayTime:0.00} s"
            : "; no reverb");
        return text.ToString();
    }

    /// <summary>
    /// Names shown by Lines; a colour matches when the summed difference of its r, g and b is under
    /// 0.1.
    /// </summary>
    private static readonly (string Name, Color Colour)[] Colours =
    {
        ("green", Color.green), ("yellow", Color.yellow), ("orange", new Color(1f, .5f, 0f)), ("magenta", Color.magenta),
        ("cyan", Color.cyan), ("grey", new Color(.75f, .75f, .75f)), ("red", Color.red),
    };

    private static string Lines()
    {
        // FindObjectsOfTypeAll also returns inactive objects, so the list is filtered to enabled
        // lines active in the hierarchy.
        var lines = Resources.FindObjectsOfTypeAll<LineRenderer>().Where(line => line.enabled && line.gameObject.activeInHierarchy).ToArray();
        var text = new StringBuilder($"{lines.Length} lines");
        foreach (var line in lines)
        {
            var colour = line.startColor;
            // The first match in table order wins: (1, 0.52, 0) is 0.416 from yellow and 0.02 from
            // orange, so it is named orange. With no match, the default tuple's null name falls
            // through to the rgb text.
            var named = Colours.FirstOrDefault(c => Mathf.Abs(c.Colour.r - colour.r) + Mathf.Abs(c.Colour.g - colour.g) + Mathf.Abs(c.Colour.b - colour.b) < 0.1f).Name
                ?? $"rgb({colour.r:0.00}, {colour.g:0.00}, {colour.b:0.00})";
            // Only the first and last points of each line are printed.
            text.Append($"\n{named} {line.GetPosition(0)} to {line.GetPosition(line.positionCount - 1)}");
        }
        return text.ToString();
    }

    // The plug-in runs each command in its Update, so frames run until its answer comes.
    private string SendDebug(string words)
    {
        if (_debug == null)
        {
            _debug = new TcpClient();
            _debug.Connect(IPAddress.Loopback, CommandPort);
            _debugReader = new StreamReader(_debug.GetStream());
            // UTF8Encoding(false) writes no byte-order mark ahead of the first command, and
            // AutoFlush sends each line as soon as it is written.
            _debugWriter = new StreamWriter(_debug.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        }
        _debugWriter.WriteLine(words);
        // The read starts before any frame runs, because the answer only comes after the plug-in's
        // Update has handled the command.
        var answer = _debugReader.ReadLineAsync();
        // Up to 180 frames, each followed by a wait of up to 50 ms: about 3 s of simulated time
        // and at most about 9 s of real waiting.
        for (var frame = 0; frame < 180; frame++)
        {
            Step();
            answer.Wait(50);
            if (answer.IsCompleted) break;
        }
        // Checked once the loop ends, so an answer that came just after a wait timed out is kept.
        if (answer.IsCompleted && answer.Result != null) return answer.Result;
        // A connection that gave no answer is dropped, so the next command starts afresh.
        _debug.Dispose();
        // Clearing the field makes the next sp command open a new connection.
        _debug = null;
        return "error: no answer on the debug port";
    }
}
