using UnityEngine;

namespace SoundPropagation;

/// <summary>How a listener relates to the space around a source, measured once rather than per candidate position.</summary>
internal struct Geometry
{
    /// <summary>As the crow flies to the listener.</summary>
    public float Straight;
    public bool RouteIsGuess;
    public int Walls;         // walls between the source and the listener
    public float WallMetres;
    public int Routes;        // how many routes were found
    /// <summary>
    /// Three routes at most.
    /// </summary>
    public RouteInfo R0, R1, R2;

    public bool HasRoute => Routes > 0;

    /// <summary>Route 0, 1 or 2; any other index reads as route 2.</summary>
    public RouteInfo Route(int i) => i switch { 1 => R1, 0 => R0, _ => R2 };

    public void SetRoute(int i, RouteInfo r)
    {
        if (i == 0) R0 = r;
        else if (i == 1) R1 = r;
        else R2 = r;
    }
}

/// <summary>One route from a sound to the listener, as RouteSearch measured it.</summary>
internal struct RouteInfo
{
    /// <summary>Metres along the route; links add none.</summary>
    public float Length;
    /// <summary>A single leg with no links: heard from the source itself.</summary>
    public bool Straight;
    /// <summary>The point before the listener, where the sound comes into the listener's space.</summary>
    public Vector3 Arrival;
    /// <summary>Degrees the route bends, summed over its corners.</summary>
    public float Turn;
    /// <summary>Metres the corners add over the straight legs.</summary>
    public float Detour;
    /// <summary>The corners' diffraction loss and the cut-off they leave.</summary>
    public float DiffDb, DiffHz;
    public int ShutDoors;
    /// <summary>Portals and teleporters the route goes through.</summary>
    public int Links;
}

/// <summary>Which sounds keep the Floor: voices and loud sounds do, quiet ones don't.</summary>
internal enum SoundClass { Voice, Loud, Quiet }

/// <summary>
/// How a sound is heard: along its routes, through walls and over distance, as a volume and a low-pass cut-off.
/// </summary>
internal static class SoundModel
{
    /// <summary>The cut-off of a sound nothing has muffled.</summary>
    public const float OpenHz = 22000f;
    public const float MinHz = 250f;
    private const float SpeedOfSound = 343f; // m/s
    private const float CornerDb = 3f;
    private const float CornerCutoff = 0.35f;
    // A wall lets little through above this.
    private const float WallHz = 1200f;

    /// <summary>
    /// The listener's volume, their cut-off, and how much of that sound came along the routes.
    /// Every route, and what comes through walls, is added by its power, and the cut-offs are averaged by that power in the log.
    /// </summary>
    public static void Hear(in Geometry g, float[] fades, float fadeAtStraight, SoundClass cls, SoundSettings s,
        float[] routeEnergy, out float volume, out float cutoff, out float routeShare)
    {
        // Routes are added by their power, their cut-offs in the log.
        float loudness = 0, logCut = 0;
        routeShare = 0;
        // Routes above index 2 read route 2 again, and fades and routeEnergy need an entry for
        // every route.
        for (var i = 0; i < g.Routes; i++)
        {
            var r = g.Route(i);
            float gainDb, hz;
            if (s.Diffraction.Value)
            {
                // The loss and cut-off the route's diffraction was measured at.
                gainDb = -r.DiffDb;
                hz = r.DiffHz;
            }
            else
            {
                // Without diffraction, the corners count by their angles.
                var bends = r.Turn / 90f * s.CornerStrength.Value;
                gainDb = -CornerDb * bends;
                hz = Mathf.Max(MinHz, OpenHz * Mathf.Pow(CornerCutoff, bends));
            }
            if (r.ShutDoors > 0 && s.Doors.Value)
            {
                // Two closed doors cut to 0.6 of the door cut-off, and three cut to 0.36 of it.
                gainDb -= s.DoorDb.Value * r.ShutDoors;
                // The wood and the gap under a closed door take the top first; each further door muffles a little more.
                hz = Mathf.Min(hz, s.DoorCutoffHz.Value * Mathf.Pow(0.6f, r.ShutDoors - 1));
            }
            // Each portal or teleporter on the route costs volume and the top end.
            if (r.Links > 0)
            {
                gainDb -= s.PortalDb.Value * r.Links;
                hz = Mathf.Min(hz, s.PortalCutoffHz.Value);
            }
            var gain = fades[i] * Gain(gainDb);
            var before = loudness;
            Add(gain, Mathf.Max(MinHz, Mathf.Min(hz, Air(r.Length, s))), ref loudness, ref logCut);
            routeEnergy[i] = loudness - before; // energy added by this route
        }
        // This is the route power alone, before walls and floor are added. Divided by the total
        // below, it becomes a 0 to 1 share.
        routeShare = loudness;

        // Through walls: a loss per wall and per metre of wall, and the thicker the walls the lower the cut-off.
        if (g.Walls > 0 && s.ThroughWalls.Value)
        {
            var db = s.WallDb.Value * g.Walls + s.WallDbPerMetre.Value * g.WallMetres;
            // The wall cut-off is 1200 Hz for a thin wall and 600 Hz through half a metre, with a
            // floor of 250 Hz.
            Add(fadeAtStraight * Gain(-db), Mathf.Min(Mathf.Max(MinHz, WallHz / (1f + 2f * g.WallMetres)), Air(g.Straight, s)),
                ref loudness, ref logCut);
        }
        // A muffled share carried through the floor, set in the config.
        if (cls != SoundClass.Quiet && s.FloorVolume.Value > 0)
        {
            // FloorVolume goes in as a linear amplitude, not through Gain, so its power is its
            // square.
            Add(s.FloorVolume.Value, Mathf.Min(s.FloorCutoffHz.Value, Air(g.HasRoute ? g.R0.Length : g.Straight, s)), ref loudness, ref logCut);
        }

        // Near silence returns no volume and the lowest cut-off, and keeps the divisions below
        // away from zero.
        if (loudness <= 1e-12f) { volume = 0; cutoff = MinHz; return; }

        routeShare /= loudness;
        // Volume is the root of the summed power, capped at 1: two routes at 0.5 each give about
        // 0.71.
        volume = Mathf.Min(1f, Mathf.Sqrt(loudness));

        // This is a power-weighted mean in the log: 0.8 at 8000 Hz with 0.2 at 500 Hz gives about
        // 6800 Hz.
        cutoff = Mathf.Exp(logCut / loudness);
    }

    private static void Add(float gain, float hz, ref float energy, ref float logCut)
    {
        var power = gain * gain;
        energy += power;
        logCut += power * Mathf.Log(hz); // averaged in the log, so the result is a frequency
    }

    /// <summary>Maekawa's loss in dB for a path difference of <paramref name="detour"/> metres at <paramref name="hz"/>.</summary>
    private static float Maekawa(float detour, float hz) => 10f * Mathf.Log10(1f + 40f * detour * hz / 1029f);

    /// <summary>
    /// The loss over a route bent around a corner, from its detour beyond what the straight line needed:
    /// nothing for a clear way round, then the diffraction loss at 500 Hz, scaled by the config.
    /// </summary>
    public static float CornerLossDb(float detour, SoundSettings s)
    {
        if (detour <= 0) return 0f;
        // Maekawa's 10·log10(3+20N), with N = 2·detour·hz/343, is taken less its value at no
        // detour, so a zero detour costs 0 dB. A 0.5 m detour at 500 Hz costs about 10.3 dB before
        // scaling.
        return s.DiffractionVolume.Value * Maekawa(detour, 500f);
    }

    /// <summary>
    /// The frequency still carried around a corner with a detour of <c>detour</c> metres:
    /// where diffraction takes a set number of dB more than it does at the lowest frequency.
    /// A zero or negative detour keeps the whole top end.
    /// </summary>
    public static float CornerCutoffHz(float detour, SoundSettings s)
    {
        // A corner that does not actually bend is read as none at all
        if (detour < 0.0001f) return OpenHz;

        // The cut-off is where the loss exceeds that at 250 Hz by 6/DiffractionTreble dB, with the
        // setting floored at 0.05. With a setting of 1 and a 0.5 m detour it comes to about 1150
        // Hz.
        var ratio = Mathf.Pow(10f, 0.6f / Mathf.Max(0.05f, s.DiffractionTreble.Value));
        var lambda = SpeedOfSound / MinHz;
        var disc = 3f + 40f * detour / lambda;
        return Mathf.Min(OpenHz, (ratio * disc - 3f) * SpeedOfSound / (40f * detour));
    }

    /// <summary>
    /// How long sound takes to cross the distance, for the delay on the reverb.
    /// </summary>
    public static float TravelSeconds(float metres, SoundSettings s) => metres / Mathf.Max(1f, s.SpeedOfSound.Value);

    /// <summary>
    /// What the air does to a sound's top end over a distance: nothing up to the start distance,
    /// then a cut-off falling off exponentially, down to a floor set in the config.
    /// </summary>
    public static float Air(float metres, SoundSettings s)
    {
        if (!s.Far.Value) return OpenHz;
        var over = metres - s.AirStartDistance.Value;
        if (over <= 0) return OpenHz;
        // Past the start distance, the cut-off falls by a factor of e per AirMetres: 100 m beyond
        // it with AirMetres at 100 leaves about 8100 Hz.
        return Mathf.Max(s.AirMinHz.Value, OpenHz * Mathf.Exp(-over / s.AirMetres.Value));
    }

    /// <summary>
    /// How far away the listener is, 0 near to 1 far.
    /// </summary>
    public static float Farness(float metres, SoundSettings s)
    {
        if (!s.Far.Value) return 0f;
        var start = s.TailStartDistance.Value;
        // Full is kept at least a metre past start, so the ramp never has zero width.
        var full = Mathf.Max(start + 1f, s.TailFullDistance.Value);
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, full, metres));
    }

    ///<summary>A level in dB as a linear gain.</summary>
    public static float Gain(float db) => Mathf.Pow(10f, db / 20f);


}
