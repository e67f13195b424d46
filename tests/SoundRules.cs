using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using SoundPropagation;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules the sound jobs rest on: hearing, fades, the grid, walls, doors and the choice of routes.</summary>
public class SoundRules : World
{
    private static SoundSettings Fresh(string cfg = "")
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sp-cfg-").FullName, "test.cfg");
        File.WriteAllText(path, cfg);
        return new SoundSettings(new ConfigFile(path));
    }

    private static (float Volume, float Cutoff, float Share) Hear(Geometry g, SoundClass cls, SoundSettings s, params float[] fades)
    {
        SoundModel.Hear(in g, fades, 1f, cls, s, new float[3], out var volume, out var cutoff, out var share);
        return (volume, cutoff, share);
    }

    [Fact]
    public void HearAddsRoutesByPowerWithDoorsAndLinks()
    {
        var s = Fresh();
        var open = new RouteInfo { Length = 5, DiffHz = 22000 };
        var two = Hear(new Geometry { Routes = 2, R0 = open, R1 = open }, SoundClass.Quiet, s, 0.5f, 0.5f);
        Assert.Equal(Mathf.Sqrt(0.5f), two.Volume, 3);
        Assert.Equal(1f, two.Share, 3);
        var doors = Hear(new Geometry { Routes = 1, R0 = new RouteInfo { Length = 5, DiffHz = 22000, ShutDoors = 2 } }, SoundClass.Quiet, s, 1f);
        Assert.Equal(SoundModel.Gain(-24f), doors.Volume, 4);
        Assert.Equal(600f, doors.Cutoff, 0);
        var link = Hear(new Geometry { Routes = 1, R0 = new RouteInfo { Length = 5, DiffHz = 22000, Links = 1 } }, SoundClass.Quiet, s, 1f);
        Assert.Equal(SoundModel.Gain(-2f), link.Volume, 4);
        Assert.Equal(9000f, link.Cutoff, 0);
        // Without Diffraction, 90 degrees of turn cost 3 dB and leave 0.35 of the treble.
        var corner = Hear(new Geometry { Routes = 1, R0 = new RouteInfo { Length = 5, Turn = 90, DiffDb = 10 } },
            SoundClass.Quiet, Fresh("[Route]\nDiffraction = false\n"), 1f);
        Assert.Equal((SoundModel.Gain(-3f), 7700f), (corner.Volume, corner.Cutoff), new Near());
    }

    private sealed class Near : IEqualityComparer<(float, float)>
    {
        public bool Equals((float, float) a, (float, float) b) => Mathf.Abs(a.Item1 - b.Item1) < 1e-4f && Mathf.Abs(a.Item2 - b.Item2) < 1f;
        public int GetHashCode((float, float) value) => 0;
    }

    [Theory]
    [InlineData(AudioRolloffMode.Logarithmic, 1, false, 100f, 0.02f)]
    [InlineData(AudioRolloffMode.Linear, 1, false, 10.5f, 0.5f)]
    [InlineData(AudioRolloffMode.Logarithmic, 0, false, 3f, 1f)]
    [InlineData(AudioRolloffMode.Logarithmic, 0, false, 40f, 0.12589f)]
    [InlineData(AudioRolloffMode.Logarithmic, 2, false, 18f, 0.5f / 18f)]
    [InlineData(AudioRolloffMode.Logarithmic, 2, true, 18f, 1f / 18f)]
    public void FadeFollowsTheRolloffModeAndQuietSoundsFadeOut(AudioRolloffMode mode, int kind, bool door, float metres, float level)
    {
        var cls = (SoundClass)kind;
        var sound = new SoundRuntime.Sound
        {
            Mode = mode, Class = cls, IsVoice = cls == SoundClass.Voice, Door = door, Min = 1, Max = mode == AudioRolloffMode.Linear ? 20 : 50,
            Curve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(0.4f, 0)),
        };
        if (cls == SoundClass.Quiet) sound.Max = 20;
        var fade = typeof(SoundRuntime).GetMethod("Fade", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(level, (float)fade.Invoke(null, new object[] { sound, metres }), 4);
    }

    private static NavGrid Grid()
    {
        var grid = new NavGrid();
        Assert.True(grid.Measure("rules", 1f));
        var build = grid.Build();
        while (build.MoveNext()) System.Threading.Thread.Sleep(1);
        Assert.True(grid.Ready);
        return grid;
    }

    private static int Cell(NavGrid grid, Vector3 p) => grid.Index((int)(p.x - grid.Origin.x), (int)(p.y - grid.Origin.y), (int)(p.z - grid.Origin.z));

    [Fact]
    public void GridClearAndLinksStopAtWalls()
    {
        // A wall 3 m high across z = 0.5, between cell centres, which lie on whole metres.
        Map("Grid", false);
        Run("box 0 1.5 0.5 24 3 0.3");
        var grid = Grid();
        Assert.True(grid.Clear(new Vector3(-5, 1, -3), new Vector3(5, 1, -3)));
        Assert.False(grid.Clear(new Vector3(0, 1, -3), new Vector3(0, 1, 3)));
        Assert.False(grid.Clear(new Vector3(0, 1, 0), new Vector3(0, 1, 100)));
        var open = grid.Open;
        int before = Cell(grid, new Vector3(0, 1, 0)), after = Cell(grid, new Vector3(0, 1, 1));
        // Steps are 14 +x, 16 +z, 22 +y, 26 - d the opposite: +z and +x+z cross the wall, +x and +x+y do not.
        Assert.Equal(0u, open[before] & (1u << 16 | 1u << 17));
        Assert.Equal(0u, open[after] & 1u << 10);
        Assert.NotEqual(0u, open[before] & 1u << 14);
        Assert.NotEqual(0u, open[before] & 1u << 23);
        Assert.NotEqual(0u, open[before + grid.Offset[23]] & 1u << 3);
    }

    [Fact]
    public void CrossingPairsFacesIntoWalls()
    {
        // Four lines along z at y = 1: a thin wall; two thin walls; a 4 m block; a start inside a block.
        Map("Crossing", false);
        Run("box -8 1 0 1 1 0.3", "box -4 1 -3 1 1 0.3", "box -4 1 3 1 1 0.3", "box 0 1 0 1 1 4", "box 4 1 -9 1 1 2", "box 4 1 0 1 1 0.3");
        var spans = new List<float>();
        (int, float) Cross(float x, System.Func<Vector3, bool> isOpen = null)
        {
            LevelRays.Crossing(new Vector3(x, 1, -9.5f), new Vector3(x, 1, 9.5f), out var walls, out var metres, spans, isOpen);
            return (walls, (float)System.Math.Round(metres, 2));
        }
        Assert.Equal((1, 0.3f), Cross(-8));
        Assert.Equal(new List<float> { 9.35f, 9.65f }, spans.ConvertAll(f => (float)System.Math.Round(f, 2)));
        Assert.Equal((2, 0.6f), Cross(-4));
        Assert.Equal((1, 4f), Cross(0));
        // The block's far face is seen from the other end only: alone it is a sheet, unless the
        // 7.85 m up to the next wall is not open air, which makes it one wall.
        Assert.Equal((2, 0.4f), Cross(4, p => true));
        Assert.Equal((2, 7.95f), Cross(4, p => false));
    }

    [Fact]
    public void DoorBoxIsCrossedAtItsClosedPose()
    {
        Map("Door", false);
        Run("door d 0 1.5 0.5 2 3 0.2");
        var doors = DoorLinks.Tag(Grid());
        Assert.True(doors.Steps > 0);
        var shut = doors.Closed(null);
        Assert.Equal(new[] { true }, shut);
        Assert.True(doors.CrossesShut(new Vector3(0, 1, -2), new Vector3(0, 1, 2), shut));
        Assert.False(doors.CrossesShut(new Vector3(3, 1, -2), new Vector3(3, 1, 2), shut));
        Assert.True(doors.CrossesShut(new Vector3(-3, 1, 0.5f), new Vector3(3, 1, 0.5f), shut));
        Run("open d");
        Assert.Equal(new[] { false }, doors.Closed(shut));
        Assert.False(doors.CrossesShut(new Vector3(0, 1, -2), new Vector3(0, 1, 2), doors.Closed(shut)));
        // Swung open, its box is still taken where it stands shut.
        Assert.True(doors.CrossesShut(new Vector3(0, 1, -2), new Vector3(0, 1, 2), new[] { true }));
    }

    [Fact]
    public void ShutDoorHoldingACellCentreCountsOnce()
    {
        // The wall and its door lie on the plane z = 5 of cell centres, so two grid steps cross the door.
        Map("CentreDoor");
        Run("box 0 3.5 0 40 1 24", "box 13 1.5 5 14 3 0.3", "box -8 1.5 5 24 3 0.3", "door d 5 1.5 5 2 3 0.2",
            "sound s 0 1 10 50 quiet", "play s", "sp log on");
        Await(@"Sound 's' .* shut doors \d");
        Assert.DoesNotMatch(@"shut doors [^1]", Log);
    }

    [Fact]
    public void KeepTakesShortRoutesThroughSeparateOpenings()
    {
        var search = new RouteSearch();
        var candidates = (RouteInfo[])typeof(RouteSearch).GetField("_cand", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(search);
        var keep = typeof(RouteSearch).GetMethod("Keep", BindingFlags.NonPublic | BindingFlags.Instance);
        float[] lengths = { 10, 12, 15, 25, 9 };
        float[] at = { 0, 1, 10, 30, 20 };
        for (var i = 0; i < 5; i++) candidates[i] = new RouteInfo { Length = lengths[i], Arrival = new Vector3(at[i], 0, 0) };
        var into = new RouteInfo[5];
        int Keep(int max) => (int)keep.Invoke(search, new object[] { 5, max, 2f, 3f, into, null });
        // Shortest first; 12 m comes out within 3 m of the 10 m one; 25 m is over twice 9 m.
        Assert.Equal(3, Keep(5));
        Assert.Equal(new[] { 9f, 10f, 15f }, new[] { into[0].Length, into[1].Length, into[2].Length });
        Assert.Equal(2, Keep(2));
    }

    [Fact]
    public void SavedSettingsAreClampedIntoTheirRanges()
    {
        var s = Fresh("[Routes]\nMaxRoutes = 7\n[Route]\nCellSize = 0.1\n[Distance]\nVoiceFalloff = 10\n[Floor]\nVolume = -1\n");
        Assert.Equal((3, 0.5f, 3f, 0f), (s.MaxRoutes.Value, s.CellSize.Value, s.VoiceFalloff.Value, s.FloorVolume.Value));
    }
}
