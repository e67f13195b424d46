/*
 * Checks the rules under the voice jobs by calling plugin methods directly and by reading the
 * private sample queue of VoiceStream through reflection. The helpers find a player's
 * ClientInstance, which First requires to exist, and his body, which may be null. Some tests set
 * back the settings or volumes they change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HeathenEngineering.SteamworksIntegration;
using SoundPropagation;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>The rules the voice jobs rest on: the volumes file, smoothing and hand-off, and routing.</summary>
public class VoiceRules : World
{
    /// <summary>
    /// Reads the private audioBuffer field by name, so if the field is renamed, GetValue is called
    /// on null and throws.
    /// </summary>
    private static Queue<float> Queue(VoiceStream stream) =>
        (Queue<float>)typeof(VoiceStream).GetField("audioBuffer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stream);

    private static ClientInstance Client(string name) => Object.FindObjectsOfType<ClientInstance>().First(c => c.name == "ClientInstance " + name);
    private static FirstPersonController Body(string name) => Object.FindObjectsOfType<FirstPersonController>().FirstOrDefault(p => p.name == name);
    private static VoiceStream BodyStream(string name) => Body(name).GetComponentInChildren<VoiceStream>();

    [Fact]
    public void VolumesFileSkipsBadLinesKeepsTheLastOfAnIdAndClamps()
    {
        var file = Path.Combine(ConfigFolder, Plugin.Guid + ".playervolumes.txt");
        // Lines with no id, a non-numeric id or a value that is not a number are skipped, so ids
        // 901 and 902 read 1. Id 903 keeps its last value, 1.5, and 904's 9 is clamped to 2.
        File.WriteAllLines(file, new[] { "junk", "=0.5", "abc=0.5", "901=xyz", "902=NaN", "903=0.5", "903=1.5", "904=9" });
        PlayerVolumes.Load();
        Assert.Equal(new[] { 1f, 1f, 1.5f, 2f }, new ulong[] { 901, 902, 903, 904 }.Select(PlayerVolumes.Get));
        // Setting both back to 1 undoes what this test stored.
        PlayerVolumes.Set(903, 1f);
        PlayerVolumes.Set(904, 1f);
    }

    [Fact]
    public void RebufferQueuesSilenceOnlyWhenTheStreamRanDry()
    {
        Map();
        Run("player bob 0 1 5");
        var stream = BodyStream("bob");
        // 1920 bytes are 960 16-bit samples.
        var packet = new byte[960 * 2];
        stream.PlayVoiceData(packet);
        // The first packet into an empty queue puts 3840 samples of silence ahead of itself, which
        // is 80 ms at 48 kHz. The second packet finds samples still queued and adds none.
        Assert.Equal(3840 + 960, Queue(stream).Count);
        stream.PlayVoiceData(packet);
        Assert.Equal(3840 + 2 * 960, Queue(stream).Count);
        Settings.VoiceRebufferMs.Value = 0f;
        Queue(stream).Clear();
        // With the rebuffer at 0 ms and an emptied queue, only the packet's own samples go in.
        stream.PlayVoiceData(packet);
        Assert.Equal(960, Queue(stream).Count);
    }

    [Fact]
    public void HandOffNeedsSpeechTheSameRateAndTheSetting()
    {
        Map();
        Run("player bob 0 1 1");
        Frames(1.5f);
        var body = BodyStream("bob");
        var lobby = Queue(Client("bob").vstream);
        // Going adds to the body queue without clearing it, so samples from calls that did not
        // hand off stay queued.
        void Going(params float[] samples)
        {
            lobby.Clear();
            foreach (var sample in samples) Queue(body).Enqueue(sample);
            VoiceSmoothing.BodyGoing(Body("bob"), body);
        }
        // Near-silence does not count as speech, so nothing moves to the lobby.
        Going(0f, 0.00005f);
        Assert.Empty(lobby);
        Settings.VoiceKeepSpeechOnDeath.Value = false;
        Going(0.5f);
        Assert.Empty(lobby);
        Settings.VoiceKeepSpeechOnDeath.Value = true;
        var rate = typeof(VoiceStream).GetField("sampleRate", BindingFlags.NonPublic | BindingFlags.Instance);
        rate.SetValue(body, 44100);
        Going(0.5f);
        Assert.Empty(lobby);
        rate.SetValue(body, 48000);
        Going(0.5f);
        // The hand-off moves the whole body queue: the two quiet samples and all three 0.5 samples
        // left from the earlier calls.
        Assert.Equal(new[] { 0f, 0.00005f, 0.5f, 0.5f, 0.5f }, lobby);
        // Heard at full volume 1 m away, so its voice needs no fade.
        Assert.Null(Client("bob").GetComponent<VoiceFade>());
    }

    [Fact]
    public void LobbyVoiceFallsBackToTheLobbyStream()
    {
        Map();
        Run("player bob 0 1 5");
        var packet = new byte[200];
        // Sends one packet to the speaker and reports which queue received it; a speaker with no
        // body gets an empty queue instead.
        string Heard(string speaker)
        {
            var lobby = Queue(Client(speaker).vstream);
            var body = Body(speaker) ? Queue(BodyStream(speaker)) : new Queue<float>();
            lobby.Clear();
            body.Clear();
            Client(speaker).ReceiveVoice(packet);
            return lobby.Count > 0 ? "lobby" : body.Count > 0 ? "body" : "none";
        }
        // Whether bob is muted, his body stream is disabled or the plugin is off, his voice must
        // stay on the lobby stream.
        Assert.Equal("lobby", Heard("me"));
        Run("mute bob on");
        Assert.Equal("lobby", Heard("bob"));
        Run("mute bob off");
        BodyStream("bob").enabled = false;
        Assert.Equal("lobby", Heard("bob"));
        BodyStream("bob").enabled = true;
        Settings.Enabled.Value = false;
        Assert.Equal("lobby", Heard("bob"));
        Settings.Enabled.Value = true;
    }
}
