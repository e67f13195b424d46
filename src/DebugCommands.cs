using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace SoundPropagation;

/// <summary>
/// Debug commands sent as lines of text to a port of 127.0.0.1. Each runs on the main thread,
/// where the game's objects may be touched, and its one-line answer goes back on the connection.
/// </summary>
internal static class DebugCommands
{
    private const string Usage = "voice …, volumes …, speaker voice|loud|quiet|shot [X Y Z], fire, clear, crowd COUNT RADIUS, "
        + "view|log|enabled on|off|config, ear X Y Z|off, stats, reached X Y Z, audiotab, find TEXT";
    /// <summary>In the order of TestSounds.Kind, so a word's index is its kind.</summary>
    private static readonly string[] Kinds = { "voice", "loud", "quiet", "shot" };
    private static readonly ConcurrentQueue<(string Line, TaskCompletionSource<string> Answer)> Pending = new();

    public static void Init(ConfigFile config, GameObject root)
    {
        var port = config.Bind("Debug", "CommandPort", 0, new ConfigDescription(
            "Listens on 127.0.0.1 at this port for debug commands, one a line (0 = off).",
            new AcceptableValueRange<int>(0, 65535))).Value;
        if (port == 0) return;
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException e)
        {
            Plugin.Log.LogWarning($"Debug commands: cannot listen on 127.0.0.1:{port}: {e.Message}");
            return;
        }
        root.AddComponent<Runner>().Listener = listener;
        new Thread(() => Accept(listener)) { IsBackground = true, Name = "SoundPropagation debug commands" }.Start();
        Plugin.Log.LogInfo($"Debug commands on 127.0.0.1:{port}");
    }

    private static void Accept(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                // Each connection reads on a thread of its own, so an idle one does not hold up another.
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }
        catch (SocketException)
        {
            // Stop ends the wait for a connection.
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var answer = new TaskCompletionSource<string>();
                    Pending.Enqueue((line, answer));
                    // Waits for the main thread's next Update to run it.
                    writer.WriteLine(answer.Task.Result);
                }
            }
        }
        catch (IOException)
        {
            // The other end went away.
        }
    }

    private sealed class Runner : MonoBehaviour
    {
        public TcpListener Listener;

        private void Update()
        {
            while (Pending.TryDequeue(out var command))
            {
                string answer;
                try
                {
                    answer = Run(command.Line);
                }
                catch (Exception e)
                {
                    answer = "error: " + e.Message;
                }
                // Newlines would split the answer, and the other end reads one line per command.
                command.Answer.SetResult(answer.Replace("\r", " ").Replace("\n", " "));
            }
        }

        // Frees the port, so a plug-in loaded again can listen on it.
        private void OnDestroy() => Listener.Stop();
    }

    private static string Run(string line)
    {
        line = line.Trim();
        var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        var runtime = SoundRuntime.Instance;
        var listener = SoundRuntime.Listener;
        switch (parts.Length > 0 ? parts[0] : "")
        {
            case "voice":
                return VoiceFixes.Debug(parts);
            case "volumes":
                return PlayerVolumeRows.Debug(parts);
            case "speaker":
                var kind = parts.Length > 1 ? Array.IndexOf(Kinds, parts[1]) : -1;
                var at = default(Vector3);
                if (kind < 0 || parts.Length != 2 && !Point(parts, 2, out at))
                    return "error: speaker voice|loud|quiet|shot [X Y Z]";
                if (parts.Length == 2)
                {
                    // Without a point it goes where the F-keys put it.
                    if (!listener)
                        return "error: no listener";
                    at = TestSounds.InFront(listener.transform);
                }
                TestSounds.Place((TestSounds.Kind)kind, at);
                return $"ok {parts[1]} placed at {at}";
            case "fire":
                return TestSounds.Fire() ? "ok fired" : "error: no shot (sp \"speaker shot\" first)";
            case "clear":
                TestSounds.Clear();
                return "ok cleared";
            case "crowd":
                if (parts.Length != 3 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
                    || !Number(parts[2], out var radius))
                    return "error: crowd COUNT RADIUS";
                if (!listener)
                    return "error: no listener";
                TestSounds.PlaceCrowd(count, listener.transform.position, radius);
                return $"ok {count} speakers within {parts[2]} m of {listener.transform.position}";
            case "view":
                return Override(parts, ref SoundRuntime.ViewOverride);
            case "log":
                return Override(parts, ref SoundRuntime.LogOverride);
            case "enabled":
                return Override(parts, ref SoundRuntime.EnabledOverride);
            case "ear":
                if (parts.Length == 2 && parts[1] == "off")
                {
                    SoundRuntime.EarOverride = null;
                    return "ok ear off";
                }
                if (!Point(parts, 1, out var ear))
                    return "error: ear X Y Z|off";
                SoundRuntime.EarOverride = ear;
                return $"ok ear at {ear}";
            case "stats":
                if (!runtime)
                    return "error: no runtime";
                var doors = runtime.Doors;
                var links = runtime.Links;
                return $"ok {runtime.LastStats}; grid {(runtime.Grid != null ? runtime.Grid.Stats : "none")}; "
                    + $"doors {(doors != null ? $"{doors.Doors.Length}, {doors.Steps} grid steps" : "none")}; "
                    + $"links now {links.Portals} portal, {links.Teleporters} teleporter, portal mod {(links.PortalGunFound ? "found" : "not found")}; "
                    + $"mask {runtime.Mask:0.00}";
            case "reached":
                if (!Point(parts, 1, out var point))
                    return "error: reached X Y Z";
                if (!runtime)
                    return "error: no runtime";
                return runtime.ReachedNow(point) ? "ok reached" : "ok not reached";
            case "audiotab":
                return AudioTabDump.Write();
            case "find":
                // The rest of the line, spaces included, is the text looked for.
                return AudioTabDump.Find(line.Substring(4).Trim());
            default:
                return $"error: unknown command '{line}'; commands: {Usage}";
        }
    }

    /// <summary>on and off force the setting; config hands it back to the cfg.</summary>
    private static string Override(string[] parts, ref bool? setting)
    {
        var word = parts.Length == 2 ? parts[1] : "";
        if (word != "on" && word != "off" && word != "config")
            return $"error: {parts[0]} on|off|config";
        setting = word == "config" ? null : word == "on";
        return $"ok {parts[0]} {word}";
    }

    /// <summary>The three numbers from parts[first] on, which must be the last of the line.</summary>
    private static bool Point(string[] parts, int first, out Vector3 point)
    {
        point = default;
        if (parts.Length != first + 3 || !Number(parts[first], out var x) || !Number(parts[first + 1], out var y)
            || !Number(parts[first + 2], out var z))
            return false;
        point = new Vector3(x, y, z);
        return true;
    }

    // Invariant, so "1.5" means the same in every locale.
    private static bool Number(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
