/*
 * Builds small maps from text commands, plays test sounds in them and checks how the plugin shapes
 * each sound: its heard level, low-pass cutoff, rolloff, pan and reverb as `show` reports them,
 * plus the lines it writes to the log. Many tests wait for a log pattern before measuring. Some
 * pass a mark taken from the log's length, so the wait ignores lines written before a change.
 * FoundRoute accepts only a line with a searched route and its dB and Hz, so waiting on it skips
 * the guess made while the grid is building.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The jobs of shared/JOBS.md that shape sounds in a map, one test each, run as that list says.</summary>
public class SoundJobs : World
{
    /// <summary>A line of the sound 's' with one route the search found, not the guess made while the grid is building.</summary>
    private const string FoundRoute = @"Sound 's' .*Route [0-9.]+ m turn [0-9]+ deg detour [0-9.]+ m \(-[0-9.]+ dB, [0-9]+ Hz\),";

    [Fact]
    public void Job01_PluginLoads()
    {
        var log = File.ReadAllText(LogFile);
        Assert.Contains("Sound Propagation 1.4.1 loaded", log);
        Assert.Contains("Lobby voice RPC routed to in-match voice during matches", log);
        var cfg = File.ReadAllText(Path.Combine(ConfigFolder, SoundPropagation.Plugin.Guid + ".cfg"));
        // Each of the seventeen sections is matched with its brackets, so a key with the same name
        // does not count.
        foreach (var section in new[] { "General", "Distance", "Route", "Routes", "Portals", "TravelTime", "Masking", "Walls",
                     "Floor", "Echo", "Doors", "Direction", "Far", "Player Volumes", "Voice fixes", "Voice chat", "Debug" })
            Assert.Contains($"[{section}]", cfg);
    }

    [Fact]
    public void Job02_RouteGridPerMapIsReusedOnReturn()
    {
        // The first visit builds the grid and logs its three dimensions and their cell count.
        Map("Job2");
        Await(@"Route grid for Job2: \d+x\d+x\d+ = \d+ cells");
        // Leaving for another scene and coming back to the same map name must reuse the grid; the
        // expected line is escaped because it is matched literally.
        Run("scene Other", "box 0 0 0 4 1 4");
        Frames(1);
        Map("Job2", false);
        Await(Regex.Escape("Route grid for Job2: reused"));
    }

    [Fact]
    public void Job03_SoundBendsRoundCorners()
    {
        // Walled(false) gives the one-opening layout, while Job04 passes true for two openings, so
        // the sound 10 m away is reached only by going round a corner.
        Walled(false);
        Run("sound s 0 1 10 50 quiet", "play s", "sp log on");
        Await(FoundRoute);
        var level = Steady(() => Height("s"));
        // The turn in the route must add a low-pass between 1000 and 19800 Hz, so the sound is
        // filtered but not cut off hard.
        Assert.InRange(After(Run("show s"), "low-pass on"), 1000, 19800);
        // Moving the source 2 m sideways changes the route, so the level must change; the Until
        // waits for that change before the assertion.
        Run("move s 2 1 10");
        Until(() => Height("s") != level);
        Assert.NotEqual(level, Height("s"));
    }

    [Fact]
    public void Job04_TwoOpeningsAddUp()
    {
        Walled(true);
        Run("sound s 0 1 10 50 quiet", "play s", "sp log on");
        // When there are two routes, they appear in one log line joined by `+`.
        Await(@"Sound 's' .*Route [0-9.]+ m turn .* \+ [0-9.]+ m turn");
        var two = Steady(() => Height("s"));
        // The log length is taken before the map is rebuilt, so the wait below skips the two-route
        // lines.
        var mark = Log.Length;
        Walled(false, false);
        Run("sound s 0 1 10 50 quiet", "play s");
        Await(FoundRoute, mark);
        // Two doorways must give more than 1.2 times the one-doorway level, which is about 1.6 dB
        // more.
        Until(() => two > 1.2f * Height("s"));
        Assert.True(two > 1.2f * Height("s"), $"two doorways {two}, one {Height("s")}");
    }

    [Fact]
    public void Job05_ShutDoorMuffles()
    {
        // With the through-wall path off, the door is the only way in, so whether it is shut
        // decides the level.
        Settings.ThroughWalls.Value = false;
        Walled(false);
        Run("door d 5 1.5 5.5 2 3 0.2", "sound s 0 1 10 50 quiet", "play s", "sp log on");
        Await(@"Route doors: 1 doors, \d+ grid steps");
        Await(@"Sound 's' .* shut doors 1");
        var shut = Steady(() => Height("s"));
        // While the door is shut, the sound must be muffled to a cutoff between 250 and 1010 Hz.
        Assert.InRange(After(Run("show s"), "low-pass on"), 250, 1010);
        var mark = Log.Length;
        Run("open d");
        // The negative lookahead waits for a line about 's', written after the mark, that has no
        // shut door in it.
        Await(@"Sound 's' (?!.*shut doors)", mark);
        // This is the opened level over the shut one, in decibels: a ratio of 4 gives 20 × log10 4
        // ≈ 12 dB, inside the required 10 to 16.
        var db = 20 * Math.Log10(Steady(() => Height("s")) / shut);
        Assert.InRange(db, 10, 16);
    }

    [Fact]
    public void Job06_PortalsTeleportersAndTheOtherDimension()
    {
        Map();
        // A ceiling and a wall at z = 5 split the map, and a teleporter and a portal join the two
        // sides, so the sound at z = 9 crosses over through one link.
        Run("box 0 3.5 0 24 1 24", "box 0 1.5 5 24 3 0.3", "teleporter tp 0 1 8 1 2 1 0 1 2",
            "portal 3 1 8 0 0 -1 3 1 2 0 0 1", "sound s 0 1 9 50 quiet", "play s", "sp log on");
        Await(@"Sound 's' .*via 1 link");
        Assert.Contains("links now 1 portal, 1 teleporter, portal mod found", Run("sp stats"));
        // Sending the sound to the other dimension must muffle it to the 500 Hz given in the
        // command.
        Run("dimension s 0.5 500");
        Await(Regex.Escape("other dimension (muffled to 500 Hz)"));
    }

    [Fact]
    public void Job07_ThroughWalls()
    {
        Room();
        Run("player me 0 1 -8 local", "sound s 0 1 0 50 quiet", "play s", "sp log on");
        // With the local player at z = -8, the sound at the centre has no route and is heard
        // through one wall 0.3 m thick.
        Await(@"Sound 's' .*no Route, walls 1 / 0\.30 m");
        var cutoff = Steady(() => After(Run("show s"), "low-pass on"));
        // Its 1/8 fade at 8 m, less WallDb and WallDbPerMetre for one wall 0.3 m thick.
        var expected = 1f / 8 * Mathf.Pow(10f, -(15f + 15f * 0.3f) / 20f);
        // Worked through: 15 + 4.5 = 19.5 dB gives 10^(-0.975) ≈ 0.106, and times 1/8 that is
        // about 0.0132, so the band runs from about 0.0126 to 0.0139.
        Assert.InRange(Height("s"), expected * 0.95f, expected * 1.05f);
        // Under the wall's 1200 Hz / (1 + 2 × 0.3).
        Assert.InRange(cutoff, 740, 760);
    }

    [Fact]
    public void Job08_FloorKeepsLoudSoundsOnly()
    {
        Map();
        // The gun and the tap are both 60 m away, but only the gun is loud. The 20 m range of
        // explosion1 ends well short of its 60 m distance, so only the loud class can keep it
        // audible.
        Run("sound gun 0 1 60 200 loud", "sound tap 0 1 -60 50 quiet", "sound explosion1 -60 1 0 20 quiet",
            "play gun", "play tap", "play explosion1");
        Frames(1.5f);
        Assert.True(Height("gun") >= 0.08f);
        // A quiet sound beyond its range must be silent, exactly 0, while the loud ones stay at or
        // above 0.08.
        Assert.Equal(0f, Height("tap"));
        Assert.True(Height("explosion1") >= 0.08f);
        Assert.Contains("Sound class: 'explosion1' (Logarithmic rolloff, 1-20 m) is loud (Floor): 'explo' is in LoudNames", Log);
    }

    [Fact]
    public void Job09_VoiceFallsOffWithDistance()
    {
        // With the floor at zero, the voice level follows the distance curve alone.
        Settings.FloorVolume.Value = 0f;
        Map();
        Run("player bob 0 1 20", "talk bob 2");
        Await(Regex.Escape("Voice of 'bob' now propagates"));
        Frames(0.5f);
        // At 20 m this is (4/20)^0.9 ≈ 0.235, and the level must fall within 3% of it.
        var expected = Mathf.Pow(4f / 20f, 0.9f);
        Assert.InRange(Height("bob"), expected * 0.97f, expected * 1.03f);
    }

    [Fact]
    public void Job10_QuietSoundFadesOutOverTheLastFifth()
    {
        Map();
        // At 19 m the sound is three quarters of the way through the last fifth of its 20 m range,
        // which runs from 16 to 20 m. A quarter of that fade is left, giving 0.25/19 ≈ 0.0132.
        Run("sound tap 0 1 19 20 quiet", "play tap");
        Frames(1);
        // Its own 1/19, times what is left of the last fifth of its 20 m range.
        Assert.InRange(Height("tap"), 0.95f * 0.25f / 19, 1.05f * 0.25f / 19);
        // Beyond its 20 m range, the level must fall to almost nothing.
        Run("move tap 0 1 21");
        Frames(1);
        // Within the tolerance under which the curve is not rewritten.
        Assert.True(Height("tap") < 0.005f);
    }

    [Fact]
    public void Job11_TravelTimeHoldsAFarLoudSound()
    {
        // With travel time on, 100 m at about 343 m/s takes about 292 ms, which is what the log
        // pattern 29x ms expects.
        Settings.TravelTime.Value = true;
        Map();
        Run("sound gun 0 1 100 200 loud", "sp log on");
        Frames(0.3f);
        Run("play gun");
        Frames(0.1f);
        // 0.1 s after play the gun is still held back; 0.3 s later, once the delay has passed, it
        // must be playing.
        Assert.StartsWith("gun: stopped", Run("show gun"));
        Assert.Matches(@"Sound 'gun' held back 29\d ms \(travel time\)", Log);
        Frames(0.3f);
        Assert.StartsWith("gun: playing", Run("show gun"));
    }

    [Fact]
    public void Job12_LoudSoundNearbyMasksTheOthers()
    {
        Map();
        Run("sound other 0 1 10 50 quiet", "play other");
        Frames(1);
        var clear = Height("other");
        // A loud shot 3 m away must drop the other sound below 70% of its clear level and low-pass
        // it to 1500 to 8000 Hz.
        Run("sound shot 0 1 3 200 loud", "play shot");
        Frames(0.3f);
        Assert.True(Height("other") < 0.7f * clear);
        Assert.InRange(After(Run("show other"), "low-pass on"), 1500, 8000);
        // Once the shot stops and 3 s pass, both the drop and the low-pass must be gone.
        Run("stop shot");
        Frames(3);
        // Back within the tolerance under which the curve is not rewritten.
        Assert.InRange(Height("other"), 0.94f * clear, 1.06f * clear);
        Assert.Contains("low-pass off", Run("show other"));
    }

    [Fact]
    public void Job13_EchoInAClosedRoomIsLessInASoftOne()
    {
        Room();
        // Both players stand in the room, so the echo is taken from the room itself.
        Run("player me -2 1 -2 local", "player bob 2 1 2", "sp log on");
        Await(@"room echo [0-9.]+ decay [0-9.]+ s");
        var hard = Run("show bob");
        Assert.Contains("reverb on", hard);
        // The room is rebuilt with a soft material. Both the echo amount after `reverb on room`
        // and the decay must come out lower than in the hard room.
        Room("Footsteps/Moquette", "Soft");
        Frames(3);
        var soft = Run("show bob");
        Assert.True(After(soft, "reverb on room") < After(hard, "reverb on room"), soft + "\n" + hard);
        Assert.True(After(soft, "decay") < After(hard, "decay"), soft + "\n" + hard);
    }

    [Fact]
    public void Job14_HeardFromTheOpening()
    {
        Walled(false);
        Run("sound s 0 1 10 50 quiet", "play s", "sp log on");
        Await(@"heard from corner 1\.00 pan 0\.[0-9]+");
        // Straight ahead behind the wall, heard from the doorway on the right.
        var show = Run("show s");
        // A blend under 0.5 and a pan over 0.3 mean the sound is heard mostly from the opening,
        // off to the right.
        Assert.True(After(show, "blend") < 0.5f && After(show, "pan") > 0.3f, show);
        // Turning to face the other way must flip the pan to the left, below -0.3.
        Run("move me 0 1 0 180");
        Frames(1);
        Assert.True(After(Run("show s"), "pan") < -0.3f);
    }

    [Fact]
    public void Job15_FarSounds()
    {
        Settings.ThinVoices.Value = true;
        Map();
        // The gun and bob are each 100 m from the origin, so both the far echo and the thinned
        // voice must be logged.
        Run("sound gun 0 1 100 200 loud", "play gun", "player bob 100 1 0", "sp log on");
        Await(@"Sound 'gun' .*far 1\.00 echo [0-9.]+");
        Await("thin 300 Hz");
        // The air's cutoff after 80 m past AirStartDistance, above AirMinHz.
        Assert.InRange(After(Run("show gun"), "low-pass on"), 2200, 3000);
    }

    [Fact]
    public void Job16_HandsOffWhenItShould()
    {
        Room();
        Run("player me -2 1 -2 local", "sound s 2 1 2 50 quiet", "play s");
        Frames(1);
        // The local player's own shot, which the game plays without position.
        Run("fire");
        Frames(0.2f);
        // The positioned sound gets the plugin's custom rolloff, while the local shot keeps the
        // game's logarithmic rolloff but still gets reverb.
        Assert.Contains("Custom rolloff", Run("show s"));
        Assert.Matches("me shot: playing.*Logarithmic rolloff.*reverb on", Run("show me"));
        // Switching the plugin off must return sounds to the game's logarithmic rolloff.
        Run("sp enabled off");
        Frames(0.2f);
        Assert.Contains("Logarithmic rolloff", Run("show s"));
        // After switching back to the config value, the main menu scene must still get no shaping.
        Run("sp enabled config", "scene MainMenu", "sound m 3 0 0 50 loud", "play m");
        Frames(1);
        Assert.Contains("Logarithmic rolloff", Run("show m"));
    }

    [Fact]
    public void Job23_DebugViewDrawsRoutesAndWalls()
    {
        Walled(true);
        Run("sound s 0 1 10 50 quiet", "sound near -3 1 -3 50 quiet", "play s", "play near", "sp view on");
        var colours = new[] { "green", "yellow", "orange", "grey", "red" };
        // The Until only waits for all five colours to appear at the start of a line; the loop
        // below then names whichever colour is missing.
        Until(() => colours.All(colour => Run("lines").Contains("\n" + colour + " ")));
        foreach (var colour in colours) Assert.Contains("\n" + colour + " ", Run("lines"));
    }

    [Fact]
    public void Job24_DebugLogOnceASecondPerSound()
    {
        Map();
        Run("sound a 0 1 5 50 quiet", "sound b 0 1 -5 50 quiet", "play a", "play b", "sp log on");
        // Over 3.5 s, at one line per second, each sound logs 3 or 4 times, depending on when its
        // first line falls.
        Frames(3.5f);
        Assert.InRange(Regex.Matches(Log, "Sound 'a' ").Count, 3, 4);
        Assert.InRange(Regex.Matches(Log, "Sound 'b' ").Count, 3, 4);
    }

    [Fact]
    public void Job27_SoundStartedByAnotherPluginIsShapedAtOnce()
    {
        Map();
        Run("sound s 0 1 10 50 quiet");
        Frames(0.5f);
        // This is checked right after play with no frames between, so the shaping must be applied
        // when the sound starts, not on a later frame.
        Run("play s started");
        Assert.Contains("Custom rolloff", Run("show s"));
    }
}
