using UnityEngine;

namespace SoundPropagation;

/// <summary>Measures the space around a point with rays: how closed it is, how big and how soft.</summary>
internal static class Space
{
    private const float Range = 20f;

    private static readonly Vector3[] Directions = BuildDirections();

    private static Vector3[] BuildDirections()
    {
        // No ray points down, so the floor never adds to enclosure, size or softness.
        var d = new Vector3[13];
        for (var i = 0; i < 8; i++)
        {
            var a = i * Mathf.PI / 4f;
            d[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
        }
        for (var i = 0; i < 4; i++)
        {
            var a = i * Mathf.PI / 2f + Mathf.PI / 4f;
            d[8 + i] = new Vector3(Mathf.Cos(a), 1, Mathf.Sin(a)).normalized;
        }
        d[12] = Vector3.up;
        return d;
    }

    /// <summary>enclosure: how much around it is wall. size: how far it looks, which is what a tail is measured by.</summary>
    public static void Probe(Vector3 at, out float enclosure, out float size) => Probe(at, out enclosure, out size, out _);

    // Softness per collider, cached by instance id; cleared once it grows past 4096 entries.
    private static readonly System.Collections.Generic.Dictionary<int, float> SoftById = new();

    /// <summary>
    /// enclosure: how much around it is wall. size: the mean distance to what was hit, or the full range when nothing was.
    /// softness: what the room is made of, 0 bare ground to 1 carpet, cloth, a mattress or grass — so the room sends back a softened sound.
    /// </summary>
    public static void Probe(Vector3 at, out float enclosure, out float size, out float softness)
    {
        // A flat ring, a ring tilted up and one straight up, weighted so the directions above the head count more: what is overhead is what makes a space feel closed.
        float wall = 0, overhead = 0;
        float distances = 0, soft = 0;
        var n = 0;
        for (var i = 0; i < Directions.Length; i++)
        {
            var d = LevelRays.FirstHit(at, Directions[i], Range, out var hit);
            // A negative distance means nothing was hit within Range, so that direction adds
            // nothing.
            if (d < 0) continue;
            // The flat ring sums to 1, and the overhead rays (four at 1/6 plus the vertical at
            // 1/3) also sum to 1.
            if (i < 8) wall += 1f / 8f; else overhead += i == 12 ? 1f / 3f : 1f / 6f;
            distances += d;
            soft += Softness(hit);
            n++;
        }
        // Walls count fully only with something overhead: under open sky they count a quarter.
        // Enclosure stays within 0 to 1: eight walls and no roof give 0.25.
        enclosure = wall * Mathf.Lerp(0.25f, 1f, overhead);
        // Misses do not enter the mean, so one hit at 2 m with everything else open reads as a 2 m
        // room.
        size = n > 0 ? distances / n : Range;
        softness = n > 0 ? soft / n : 0f;
    }

    /// <summary>How soft a surface is, 0 bare ground to 1 carpet, cloth, a mattress or grass.
    /// Read from the collider's footstep tag.</summary>
    public static float Softness(Collider c)
    {
        if (!c) return 0f;
        var key = c.GetInstanceID();
        // The cache is checked first, so it is cleared only on a miss.
        if (SoftById.TryGetValue(key, out var cached)) return cached;
        if (SoftById.Count > 4096) SoftById.Clear();   // a level's worth of colliders; rebuilt in the next few probes

        var tag = c.tag;
        var s = 0f;
        if (tag.StartsWith("Footsteps/", System.StringComparison.Ordinal))
        {
            var floor = tag.Substring("Footsteps/".Length);
            if (floor.StartsWith("Moquette", System.StringComparison.Ordinal)
                || floor.StartsWith("Matelas", System.StringComparison.Ordinal)
                || floor.StartsWith("Grass", System.StringComparison.Ordinal)) s = 1f;
            else if (floor.StartsWith("Wood", System.StringComparison.Ordinal)) s = 0.4f;
        }
        // Untagged colliders and other floors are cached as 0.
        return SoftById[key] = s;
    }
}
