/*
 * Builds test speakers that carry generated clips and a visible cube, and moves them around for
 * hearing tests. Update, given the runtime, places a speaker when a key is pressed and logs the
 * placed speakers that are playing, at most once a second. Placed keeps one object per Kind, so
 * placing a kind again moves that kind's object. Crowd keeps the many speakers of a crowd test
 * apart from those slots. Clips caches one generated clip per kind, and each speaker made later
 * reuses it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoundPropagation;

/// <summary>
/// Sounds you can place in the world for testing.
///
/// In an exploration map, while the test speaker setting is on: F9 places a voice,
/// F10 a loud sound, F11 a quiet sound, 6 m in front of the listener. Once a second
/// each playing test sound's hearing is logged.
/// </summary>
internal static class TestSounds
{
    public enum Kind { Voice, Loud, Quiet, Shot }

    /// <summary>
    /// Indexed by the Kind value cast to int, so its length of 4 has to match the number of Kind
    /// members.
    /// </summary>
    private static readonly GameObject[] Placed = new GameObject[4];

    public static void Update(SoundRuntime runtime)
    {
        if (!Plugin.Settings.TestSpeaker.Value)
        {
            return;
        }
        var keyboard = Keyboard.current;
        var listener = SoundRuntime.Listener;
        // The Unity bool test on listener also fails when the listener object has been destroyed.
        if (keyboard == null || !listener)
        {
            return;
        }
        // The arms are checked in order, so if several keys go down in the same frame F9 wins over
        // F10, and F10 over F11; outside an exploration map nothing is placed, and no key places
        // Shot.
        var kind = (GameAccess.InExplorationMap(), keyboard.f9Key.wasPressedThisFrame,
            keyboard.f10Key.wasPressedThisFrame, keyboard.f11Key.wasPressedThisFrame) switch
            {
                (true, true, _, _) => (Kind?)Kind.Voice,
                (true, _, true, _) => Kind.Loud,
                (true, _, _, true) => Kind.Quiet,
                _ => null,
            };
        if (kind != null)
        {
            Place(kind.Value, InFront(listener.transform));
        }

        // Unscaled time keeps this log going while the game is paused; nothing is logged while
        // SoundRuntime.LogOn is true.
        if (Time.unscaledTime >= _nextLog && !SoundRuntime.LogOn)
        {
            _nextLog = Time.unscaledTime + 1f;
            foreach (var emitter in runtime.Emitters)
            {
                // Only objects held in Placed pass this check, so crowd speakers are never logged
                // here.
                if (!emitter.Go || !emitter.WasPlaying || System.Array.IndexOf(Placed, emitter.Go) < 0)
                {
                    continue;
                }
                var echo = emitter.Go.GetComponent<SoundEcho>();
                // Room and echo details are added only when the speaker has a SoundEcho component.
                var space = echo
                    ? $", speaker enclosure={echo.Enclosure:0.00} room={echo.RoomSize:0.0} m, " +
                      $"listener enclosure={SoundRuntime.ListenerEnclosure:0.00}, echo wet={echo.Wet:0.00} decay={echo.DecaySeconds:0.00} s"
                    : "";
                Plugin.Log.LogInfo($"Test sound {SoundRuntime.Line(emitter)}{space}");
            }
        }
    }

    /// <summary>6 m in front of the listener, where the keys and the debug command place sounds.</summary>
    internal static Vector3 InFront(Transform listener)
    {
        // Flattening forward onto the ground plane keeps the spot at the listener's height when
        // looking up or down; looking straight up projects to nearly zero length, and world
        // forward is used instead.
        var forward = Vector3.ProjectOnPlane(listener.forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        return listener.position + forward * 6f;
    }

    /// <summary>
    /// Starts at 0, so the first update that can log does so.
    /// </summary>
    private static float _nextLog;
    private static readonly List<GameObject> Crowd = new();

    /// <summary>A fixed sound in the world; re-placing a kind moves its sound.</summary>
    public static GameObject Place(Kind kind, Vector3 at)
    {
        var slot = (int)kind;
        // The Unity null check also catches a slot whose object was destroyed, and a new speaker
        // is made for it.
        if (!Placed[slot])
        {
            // Placed speakers play at volume 0.5, ten times the 0.05 used for crowd speakers.
            Placed[slot] = Make(kind, 0.5f);
        }
        Placed[slot].transform.position = at;
        Plugin.Log.LogInfo($"Test sound ({kind}) placed at {at}");
        return Placed[slot];
    }

    /// <summary>
    /// May return null or a destroyed object if the kind was never placed or has been cleared.
    /// </summary>
    public static GameObject Get(Kind kind) => Placed[(int)kind];

    /// <summary>Play the placed shot sound again.</summary>
    public static bool Fire()
    {
        // Works only after Shot has been placed through Place. Make neither loops nor starts a
        // Shot source, so Play here is what makes it sound.
        var placed = Placed[(int)Kind.Shot];
        if (!placed)
        {
            return false;
        }
        placed.GetComponent<AudioSource>().Play();
        return true;
    }

    public static void Clear()
    {
        // Destroys the live objects and nulls every slot, including slots whose object was already
        // gone.
        for (var i = 0; i < Placed.Length; i++)
        {
            if (Placed[i])
            {
                Object.Destroy(Placed[i]);
            }
            Placed[i] = null;
        }
        ClearCrowd();
    }

    /// <summary>Many quiet sounds around a point, for a crowd test.</summary>
    public static void PlaceCrowd(int count, Vector3 around, float radius)
    {
        ClearCrowd();
        // The fixed seed gives the same layout on every call with the same arguments.
        var random = new System.Random(7);
        for (var i = 0; i < count; i++)
        {
            // Even indices are loud and odd ones quiet; a count of 0 leaves the crowd empty.
            var kind = i % 2 == 0 ? Kind.Loud : Kind.Quiet;
            var speaker = Make(kind, 0.05f);
            var ring = random.NextDouble() * Mathf.PI * 2;
            // The square root spreads the speakers evenly over the disc's area instead of bunching
            // them at the centre: a draw of 0.25 lands at half the radius. Heights run from 1 m
            // below to 5 m above the point.
            var outward = radius * System.Math.Sqrt(random.NextDouble());
            speaker.transform.position = around + new Vector3(
                (float)(System.Math.Cos(ring) * outward), (float)(random.NextDouble() * 6 - 1),
                (float)(System.Math.Sin(ring) * outward));
            Crowd.Add(speaker);
        }
    }

    public static void ClearCrowd()
    {
        foreach (var speaker in Crowd)
        {
            if (speaker)
            {
                Object.Destroy(speaker);
            }
        }
        Crowd.Clear();
    }

    private static GameObject Make(Kind kind, float volume)
    {
        var go = new GameObject("SoundPropagationTest" + kind);
        var source = go.AddComponent<AudioSource>();
        // Shot uses the Loud clip but is made non-looping, so it sounds once each time it is
        // played.
        source.clip = Clip(kind == Kind.Shot ? Kind.Loud : kind);
        source.loop = kind != Kind.Shot;
        source.volume = volume;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        // A Voice source keeps the AudioSource default distances.
        switch (kind)
        {
            case Kind.Loud or Kind.Shot:
                source.minDistance = 3f;
                source.maxDistance = 150f;
                break;
            case Kind.Quiet:
                source.minDistance = 1f;
                source.maxDistance = 20f;
                break;
        }
        if (kind != Kind.Shot)
        {
            source.Play();
        }
        // Only Voice speakers are registered with the runtime here.
        if (kind == Kind.Voice) SoundRuntime.Instance.Track(source, true);

        // A small cube so they can be seen.
        var marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // With the collider removed, the cube is only a visual and blocks nothing.
        Object.Destroy(marker.GetComponent<Collider>());
        marker.transform.SetParent(go.transform, false);
        marker.transform.localScale = Vector3.one * 0.5f;
        return go;
    }

    private static readonly Dictionary<Kind, AudioClip> Clips = new();

    private static AudioClip Clip(Kind kind)
    {
        // A cached clip that Unity has destroyed fails the bool test and is built again.
        if (!Clips.TryGetValue(kind, out var clip) || !clip)
        {
            Clips[kind] = clip = MakeClip(kind);
        }
        return clip;
    }

    private static AudioClip MakeClip(Kind kind)
    {
        const int rate = 44100;
        // One second at 44100 Hz. Because the clip's source loops, the pattern repeats.
        var samples = new float[rate]; // 1 s: a voice, a loud noise burst, a quiet noise tap
        // The fixed seed makes the noise clips the same every time they are built.
        var random = new System.Random(1);
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (float)rate;
            // phase is the position within each half second, so the Voice and Loud patterns run
            // twice per clip.
            var phase = t % 0.5f;
            // Voice is a 220 Hz sawtooth at 0.6 amplitude for the first 0.3 s of each half second
            // and silence after that. Loud is noise that falls off as exp(−14·phase), about 0.001
            // by the end of each half. The default, Quiet, gives four noise taps every 0.25 s that
            // fall off as exp(−90·t), about 0.011 after 50 ms.
            samples[i] = kind switch
            {
                Kind.Voice => phase < 0.3f ? (2 * (t * 220 % 1) - 1) * 0.6f : 0f,
                Kind.Loud => (float)(random.NextDouble() * 2 - 1) * Mathf.Exp(-phase * 14) * 0.9f,
                _ => (float)(random.NextDouble() * 2 - 1) * Mathf.Exp(-(t % 0.25f) * 90) * 0.5f,
            };
        }
        // A mono clip that is not streamed, so SetData can fill it whole.
        var clip = AudioClip.Create("SoundPropagationTest" + kind, samples.Length, 1, rate, stream: false);
        clip.SetData(samples, 0);
        return clip;
    }
}
