/*
 * Drives the game through text commands, one test for each voice, menu or debug job. Each test
 * builds a map, spawns players, waits a set time and then checks reported or logged text, measured
 * loudness or gain targets. Counters from `sp voice` are read before an action, so the assertion
 * sees exactly one more. Count takes the number that follows a label, so "keep speech True (2x"
 * gives 2.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SoundPropagation;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>The jobs of shared/JOBS.md about voices, menus and the debug tools, one test each.</summary>
public class PlayerJobs : World
{
    /// <summary>A count `sp voice` reports after a label, as in "keep speech True (2x" or "key restored 1x".</summary>
    private static int Count(string label) =>
        int.Parse(Regex.Match(Run("sp voice"), Regex.Escape(label) + @" \(?(\d+)x").Groups[1].Value);

    [Fact]
    public void Job17_LobbyVoiceIsHeardFromTheBody()
    {
        Map();
        // Bob stands 40 m away, so while he is alive his lobby voice should come from his body and
        // fall off over that distance.
        Run("player bob 0 1 40");
        Frames(1.5f);
        Run("talk bob 1");
        Frames(0.3f);
        var fromBody = Loudness();
        // The level from 40 m must still be audible, above 0.005, so the later comparison has a
        // base that is not zero.
        Assert.True(fromBody > 0.005f);
        // Once bob is dead, the same talk command must be heard more than three times as loud as
        // it was from the body; with fromBody at 0.01 it must exceed 0.03.
        Run("kill bob");
        Frames(1.5f);
        Run("talk bob 1");
        Frames(0.3f);
        Assert.True(Loudness() > 3 * fromBody);
    }

    [Fact]
    public void Job18_VoiceKeyAndMicrophoneFixes()
    {
        Map();
        Run("player bob 0 1 5");
        // The restore counter runs across the whole session, so it is read first and the check is
        // that one kill adds exactly one.
        var restored = Count("key restored");
        Run("kill bob");
        Frames(0.1f);
        Assert.Contains("voice key enabled", Run("sp voice"));
        Assert.Equal(restored + 1, Count("key restored"));
        var stopped = Count("mic stopped");
        // Turning the voice key on must start the lobby recorder, and switching voice chat off
        // must leave it idle and stop the microphone one more time.
        Run("voicekey on");
        Frames(0.1f);
        Assert.Contains("lobby recorder recording", Run("sp voice"));
        Run("voicechat off");
        Frames(0.1f);
        Assert.Contains("lobby recorder idle", Run("sp voice"));
        Assert.Equal(stopped + 1, Count("mic stopped"));
    }

    /// <summary>Also issue 13's test of VoiceFade.</summary>
    [Fact]
    public void Job19_SpeechKeptOnDeathFadesUpFromTheHeardLevel()
    {
        // The 4 s fade is set before the map is built, so the report carries the `death fade 4.0
        // s` label.
        Settings.VoiceDeathFadeSeconds.Value = 4f;
        Map();
        Run("player bob 0 1 40");
        Frames(1.5f);
        // All three counters are read together before the speech and the death, so each later
        // check counts only what this test caused.
        int rebuffered = Count("rebuffer 80 ms"), handed = Count("keep speech True"), faded = Count("death fade 4.0 s");
        Run("talk bob 8");
        Frames(0.5f);
        var heard = Loudness();
        Run("kill bob");
        // This is read straight after the kill with no frames between, so it catches the level at
        // the moment of hand-off.
        var start = Loudness();
        Frames(4f);
        var full = Loudness();
        // A ratio between 0.7 and 1.5 means the voice neither jumps nor drops at death; after the
        // 4 s fade it must exceed four times the level before death.
        Assert.InRange(start / heard, 0.7f, 1.5f);
        Assert.True(full > 4 * heard, $"heard {heard}, after the fade {full}");
        Assert.True(Count("rebuffer 80 ms") > rebuffered);
        Assert.Equal(handed + 1, Count("keep speech True"));
        Assert.Equal(faded + 1, Count("death fade 4.0 s"));
    }

    [Fact]
    public void Job20_PlayerVolumes()
    {
        Map();
        Run("player bob 0 1 5", "lobby");
        // With the lobby open, `sp volumes` must list bob by his id, with the mute button and a
        // slider at 100%.
        Assert.Contains("'bob' 76561198000000002 shown, mute button on, slider 100%", Run("sp volumes"));
        var file = Path.Combine(ConfigFolder, Plugin.Guid + ".playervolumes.txt");
        // One slider move must set the target of both of bob's gains: the one on his
        // ClientInstance and the one under his body.
        Run("slider bob 0.5");
        Frames(0.6f);
        var lobbyGain = Object.FindObjectsOfType<ClientInstance>().First(c => !c.IsOwner).GetComponent<VoiceGain>();
        var bodyGain = Object.FindObjectsOfType<FirstPersonController>().First(p => !p.IsOwner).GetComponentInChildren<VoiceGain>();
        Assert.Equal(0.5f, lobbyGain.Target);
        Assert.Equal(0.5f, bodyGain.Target);
        // After 0.6 s the value is not yet in the file, which may not exist yet. After 0.6 s more
        // it is there, so the save comes between 0.6 and 1.2 s after a change.
        Assert.DoesNotContain("76561198000000002=0.5", File.Exists(file) ? File.ReadAllText(file) : "");
        Frames(0.6f);
        Assert.Contains("76561198000000002=0.5", File.ReadAllText(file));
        // A right-click resets bob to 1.00, and once the save delay passes his line leaves the
        // file, so a volume of 1 is not stored.
        Assert.Contains("at 1.00", Run("rightclick bob"));
        Frames(1.2f);
        Assert.DoesNotContain("76561198000000002=", File.ReadAllText(file));
        Run("mute bob on");
        Frames(0.1f);
        Assert.Equal(0f, bodyGain.Target);
        // A shot fired while hovering over bob must not spend ammo, so the count stays at 30; once
        // the hover ends and 0.3 s pass, firing drops it to 29.
        Run("hover bob on");
        Assert.EndsWith("ammo 30", Run("fire"));
        Run("hover bob off");
        Frames(0.3f);
        Assert.EndsWith("ammo 29", Run("fire"));
    }

    [Fact]
    public void Job21_MicrophoneTest()
    {
        // Opens the options menu and feeds a 0.5 tone to the microphone; the 1.2 s wait lets the
        // meter settle.
        Run("options", "mic 0.5");
        Frames(1.2f);
        // A 0.5 tone is about -9 dB, of the meter's -60 to 0.
        Assert.InRange(After(Run("show \"Microphone Level\""), "slider 'Microphone Level':"), 0.8f, 0.9f);
        // A 0.05 tone is 20 dB lower, about -29 dB, which maps to 31/60 ≈ 0.52 on the meter,
        // inside the 0.45 to 0.55 range.
        Run("mic 0.05");
        Frames(1);
        Assert.InRange(After(Run("show \"Microphone Level\""), "slider 'Microphone Level':"), 0.45f, 0.55f);
        // With hear-yourself on, the 0.5 tone must come back at 0.3 to 0.4, which brackets 0.35,
        // the linear value of -9 dB.
        Run("mic 0.5", "check \"Test Mic (hear yourself)\" on");
        Frames(0.3f);
        Assert.InRange(Loudness(), 0.3f, 0.4f);
    }

    /// <summary>Also issue 12's test of AudioTabSettings.</summary>
    [Fact]
    public void Job22_SwitchesInTheAudioTabFollowTheCfg()
    {
        Run("options");
        Frames(1.2f);
        // Every listed switch must show as on, since the test starts from the default config.
        foreach (var label in new[] { "Sound Propagation", "Portals", "Masking", "Walls", "Echo", "Doors", "Direction", "Far", "Player Volumes", "Voice fixes" })
            Assert.StartsWith($"checkbox '{label}': on", Run($"show \"{label}\""));
        // Ticking the box must set the setting and also write it to the cfg file; the pattern
        // allows comment lines between the section header and the key.
        Run("check TravelTime on");
        Assert.True(Settings.TravelTime.Value);
        Assert.Matches(@"\[TravelTime\]\s+(#.*\s+)*Enabled = true", File.ReadAllText(Path.Combine(ConfigFolder, Plugin.Guid + ".cfg")));
        // This checks the other direction: a setting changed in code must show on its checkbox
        // after a short wait.
        Settings.Masking.Value = false;
        Frames(0.1f);
        Assert.StartsWith("checkbox 'Masking': off", Run("show Masking"));
    }

    [Fact]
    public void Job25_TestSpeakersOnTheFKeys()
    {
        // The test speakers only answer the F keys when this setting is on and exploration mode is
        // running.
        Settings.TestSpeaker.Value = true;
        Map();
        Run("exploration on", "key F9", "key F10", "key F11");
        Frames(1.5f);
        foreach (var kind in new[] { "Voice", "Loud", "Quiet" })
            Assert.Contains($"Test sound ({kind}) placed at (0.00, 1.00, 6.00)", Log);
        // The voice speaker must also be reported by its sound name, under the voice kind.
        Assert.Contains("Test sound 'SoundPropagationTestVoice' [voice]", Log);
    }

    /// <summary>Also issue 11's test of DebugCommands.</summary>
    [Fact]
    public void Job26_DebugCommandsAnswerOverThePort()
    {
        Map();
        Run("options");
        Frames(1);
        // The order matters. `fire` fails before any shot speaker exists and succeeds after
        // `speaker shot`, and `clear` and `ear off` follow the commands they undo. Only the start
        // of each answer is checked, so `stats` passes on any reply that begins with `ok `, and
        // the unknown-command answer only needs its list to begin with voice.
        foreach (var (command, answer) in new[]
                 {
                     ("voice", "ok fixes on"), ("volumes", "ok template found"), ("speaker loud 0 1 5", "ok loud placed at (0.00, 1.00, 5.00)"),
                     ("speaker voice", "ok voice placed at (0.00, 1.00, 6.00)"), ("fire", "error: no shot"), ("speaker shot", "ok shot placed"),
                     ("fire", "ok fired"), ("crowd 4 5", "ok 4 speakers within 5 m"), ("clear", "ok cleared"), ("view on", "ok view on"),
                     ("ear 1 2 3", "ok ear at (1.00, 2.00, 3.00)"),
                     ("ear off", "ok ear off"), ("stats", "ok "), ("reached 0 1 0", "ok reached"), ("audiotab", "ok " + Host.GameFolder),
                     ("find Voice Chat Volume", "ok 1 || + OptionsMenu/Audio/VoiceChatVolumeHolder/Label"),
                     ("view maybe", "error: view on|off|config"), ("louder", "error: unknown command 'louder'; commands: voice …"),
                 })
            Assert.StartsWith(answer, Host.Execute("sp " + command));
    }
}
