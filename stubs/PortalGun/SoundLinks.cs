// Stand-in for the optional portal mod: the linked portal pairs and other-dimension sources it reports.
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun;

/// <summary>
/// Read by other plug-ins through Get and Muffle (found by reflection); the host plays the mod's part
/// with Link, SetOtherDimension and Clear.
/// </summary>
public static class SoundLinks
{
    private static readonly List<Vector3> Pairs = new List<Vector3>();
    private static readonly Dictionary<GameObject, (float Volume, float CutoffHz)> OtherDimension = new Dictionary<GameObject, (float, float)>();

    /// <summary>Fills poses with four vectors per linked pair (entry, its facing, exit, its facing); returns the pair count.</summary>
    public static int Get(List<Vector3> poses)
    {
        poses.Clear();
        poses.AddRange(Pairs);
        return Pairs.Count / 4;
    }

    /// <summary>How much of source's sound comes through from the other dimension, and its cut-off; 1 and 22000 when it is in this one.</summary>
    public static float Muffle(GameObject source, out float cutoffHz)
    {
        // A destroyed source equals null by the engine's rule and is no longer muffled.
        if (source != null && OtherDimension.TryGetValue(source, out var muffle))
        {
            cutoffHz = muffle.CutoffHz;
            return muffle.Volume;
        }
        cutoffHz = 22000f;
        return 1f;
    }

    /// <summary>Links one way: sound goes in at entry and out at exit (a two-way pair is linked both ways).</summary>
    public static void Link(Vector3 entry, Vector3 entryFacing, Vector3 exit, Vector3 exitFacing) =>
        Pairs.AddRange(new[] { entry, entryFacing, exit, exitFacing });

    public static void SetOtherDimension(GameObject source, float volume, float cutoffHz) =>
        OtherDimension[source] = (volume, cutoffHz);

    public static void Clear()
    {
        Pairs.Clear();
        OtherDimension.Clear();
    }
}
