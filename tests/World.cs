using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using Example;
using SoundPropagation;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

// One engine and one plug-in for the whole run (its Harmony patches would stack), so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Starts the example host once, as its console does, and before each test puts the world and the
/// plug-in's settings and debug switches back as they were at the start.
/// </summary>
public abstract class World
{
    private static Host _host;
    private static Dictionary<ConfigEntryBase, object> _defaults;
    private readonly long _logFrom;

    protected static Host Host => _host;
    protected static string LogFile => Path.Combine(_host.GameFolder, "BepInEx", "LogOutput.log");
    protected static string ConfigFolder => Path.Combine(_host.GameFolder, "BepInEx", "config");
    internal static SoundSettings Settings => Plugin.Settings;

    protected World()
    {
        if (_host == null)
        {
            _host = Host.Start(Directory.CreateTempSubdirectory("sp-tests-").FullName);
            _defaults = Settings.Enabled.ConfigFile.ToDictionary(pair => pair.Value, pair => pair.Value.BoxedValue);
        }
        foreach (var (entry, value) in _defaults)
            if (!Equals(entry.BoxedValue, value)) entry.BoxedValue = value;
        SoundRuntime.ViewOverride = SoundRuntime.LogOverride = SoundRuntime.EnabledOverride = null;
        SoundRuntime.EarOverride = null;
        _host.ResetWorld();
        _logFrom = new FileInfo(LogFile).Length;
    }

    /// <summary>Runs the host's typed commands in turn; returns what the last one printed.</summary>
    protected static string Run(params string[] lines)
    {
        var output = "";
        foreach (var line in lines)
        {
            output = _host.Execute(line);
            Assert.False(output.StartsWith("error"), line + " -> " + output);
        }
        return output;
    }

    /// <summary>
    /// Frames of game time, not paced in real time; a pause after each gives the plug-in's route
    /// search thread its turn, as the time between a game's frames does.
    /// </summary>
    protected static void Frames(float seconds)
    {
        for (var frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++)
        {
            _host.RunFrames(1f / 60f, false);
            Thread.Sleep(2);
        }
    }

    /// <summary>What the plug-in logged since this test began.</summary>
    protected string Log
    {
        get
        {
            using var file = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            file.Seek(_logFrom, SeekOrigin.Begin);
            return new StreamReader(file).ReadToEnd();
        }
    }

    /// <summary>
    /// Runs frames until the plug-in has logged a line matching the pattern, from that place in the
    /// test's log on, for what waits on the route search thread and the once-a-second log; fails
    /// when Until gives up.
    /// </summary>
    protected void Await(string pattern, int from = 0)
    {
        Until(() => Regex.IsMatch(Log.Substring(from), pattern));
        Assert.Matches(pattern, Log.Substring(from));
    }

    /// <summary>
    /// The one bound of every wait on the grid build and the route search. They run on threads in
    /// real time while Frames runs game time far faster, so a busy machine can spend six seconds of
    /// game time before they answer.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs frames until the condition holds, or until both six seconds of game time and Patience
    /// of real time have passed.
    /// </summary>
    protected static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        for (var waited = 0f; !done() && (waited < 6 || clock.Elapsed < Patience); waited += 0.1f) Frames(0.1f);
    }

    /// <summary>
    /// Runs frames until a reading holds still over a tenth of a second, as a level or a cutoff does
    /// once it has eased to what the route search set, and returns it.
    /// </summary>
    protected static float Steady(Func<float> read)
    {
        var last = float.NaN;
        Until(() => last == (last = read()));
        return last;
    }

    /// <summary>A number that follows a text in what a command printed, such as "curve height".</summary>
    protected static float After(string text, string label)
    {
        var match = Regex.Match(text, Regex.Escape(label) + @" (-?[0-9.]+)");
        Assert.True(match.Success, $"no '{label}' in: {text}");
        return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The level `show` reports for a sound (for a player, their body's voice), read unrounded: the
    /// source's volume times its curve height, as the plug-in puts it on one or the other.
    /// </summary>
    protected static float Height(string name)
    {
        var source = Object.FindObjectsOfType<AudioSource>().First(s => s.name == name || s.name == name + " voice");
        return source.volume * source.GetCustomCurve(AudioSourceCurveType.CustomRolloff).Evaluate(0f);
    }

    /// <summary>
    /// The root mean square of what the listener heard over the next quarter second, frame by
    /// frame (60 frames of 800 samples a second); a quarter second spans one rise and fall of the
    /// host's talking voice, so its level does not depend on when it is measured.
    /// </summary>
    protected static float Loudness()
    {
        var samples = new float[800];
        double sum = 0;
        for (var frame = 0; frame < 15; frame++)
        {
            Frames(1f / 60f);
            AudioListener.GetOutputData(samples, 0);
            sum += samples.Sum(s => (double)s * s);
        }
        return (float)Math.Sqrt(sum / (15 * samples.Length));
    }

    /// <summary>A map with a floor and two spawn points, and the local player "me" at the origin looking along +z.</summary>
    protected static void Map(string scene = "Map", bool me = true)
    {
        Run("scene " + scene, "box 0 -0.5 0 24 1 24", "spawn -8 0.5 -8", "spawn 8 0.5 8");
        if (me) Run("player me 0 1 0 local");
    }

    /// <summary>
    /// Map with a ceiling and a wall across z = 5.5 (between the grid's cell centres), longer than the
    /// floor so the way round its ends is long: one doorway at x 4..6, or two at x -6..-4 and 4..6.
    /// Each layout has a scene name of its own, as the plug-in keeps a grid per scene.
    /// </summary>
    protected static void Walled(bool two, bool me = true)
    {
        Map(two ? "TwoDoors" : "OneDoor", me);
        Run("box 0 3.5 0 40 1 24", "box 13 1.5 5.5 14 3 0.3");
        if (two) Run("box -13 1.5 5.5 14 3 0.3", "box 0 1.5 5.5 8 3 0.3");
        else Run("box -8 1.5 5.5 24 3 0.3");
    }

    /// <summary>A map with a closed room 8 m square round the origin, its walls and roof tagged when given.</summary>
    protected static void Room(string tag = "", string scene = "Room")
    {
        Map(scene, false);
        Run($"box 0 1.5 4 8.3 3 0.3 {tag}", $"box 0 1.5 -4 8.3 3 0.3 {tag}", $"box 4 1.5 0 0.3 3 8.3 {tag}",
            $"box -4 1.5 0 0.3 3 8.3 {tag}", $"box 0 3.15 0 8.3 0.3 8.3 {tag}");
    }
}
