/*
 * Holds each player's volume multiplier in memory, filled by Load from the BepInEx config folder
 * and read every frame by the sliders and the voice runtime. Set arms a save time; SaveIfDue, run
 * each frame, writes the file once that time passes, and SaveNow writes at once on quit. Load sets
 * the file path, so it runs first at startup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace SoundPropagation;

// Each player's volume by Steam id, kept in a text file of
// "id=volume" lines; players at 100% are left out. Changes are saved
// a second after the last one.
internal static class PlayerVolumes
{
    public const float Max = 2f;

    private static readonly Dictionary<ulong, float> Volumes = new();
    private static string _file;
    private static float _saveAt = -1f;

    public static void Load()
    {
        _file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".playervolumes.txt");
        try
        {
            if (!File.Exists(_file)) return;
            foreach (var line in File.ReadAllLines(_file))
            {
                var eq = line.IndexOf('=');
                // Lines without '=', with an empty id, a bad number or NaN are skipped; a repeated
                // id keeps its last value, and out-of-range values clamp, so "5=3" loads as 2.
                if (eq > 0
                    && ulong.TryParse(line.Substring(0, eq).Trim(), out var id)
                    && float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var volume)
                    && !float.IsNaN(volume))
                    Volumes[id] = Mathf.Clamp(volume, 0f, Max);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not read player volumes ({_file}): {e.Message}");
        }
    }

    public static float Get(ulong steamId) =>
        Volumes.TryGetValue(steamId, out var volume) ? volume : 1f;

    public static void Set(ulong steamId, float volume)
    {
        volume = Mathf.Clamp(volume, 0f, Max);
        if (Mathf.Approximately(Get(steamId), volume)) return;
        if (Mathf.Approximately(volume, 1f))
            Volumes.Remove(steamId);
        else
            Volumes[steamId] = volume;
        // Each change pushes the save back: changes at 10.0 s and 10.5 s are written at 11.5 s.
        _saveAt = Time.unscaledTime + 1f;
    }

    public static void SaveIfDue()
    {
        if (_saveAt < 0f || Time.unscaledTime < _saveAt) return;
        SaveNow();
    }

    public static void SaveNow()
    {
        if (_saveAt < 0f) return;
        // Cleared before writing, so a failed write is not retried every frame.
        _saveAt = -1f;
        try
        {
            var lines = new List<string>();
            foreach (var kv in Volumes)
                lines.Add(kv.Key + "=" + kv.Value.ToString("0.###", CultureInfo.InvariantCulture));
            File.WriteAllLines(_file, lines);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not save player volumes ({_file}): {e.Message}");
        }
    }
}
