using BepInEx.Configuration;

namespace SoundPropagation;

// This mod's BepInEx settings.
internal sealed class SoundSettings
{
    public readonly ConfigEntry<bool> Enabled;

    // Distance: a voice within this many metres of its speaker (measured along its Route) is at full
    // volume; beyond it the volume falls off with Route length ^ -Falloff, so the voice Floor takes
    // over. This is the only distance model: every other sound keeps the game's own range and fade.
    public readonly ConfigEntry<float> VoiceFullVolumeDistance;
    public readonly ConfigEntry<float> VoiceFalloff;
    // With QuietFadeOut, a sound also fades to nothing over the last fifth of its own range even when
    // the game's own fade for it stops short of silence (most quiet sounds).
    public readonly ConfigEntry<bool> QuietFadeOut;

    // Route: the corners a sound is bent round, and how some facts about sound are measured for it.
    public readonly ConfigEntry<float> CornerStrength;
    public readonly ConfigEntry<float> CellSize;
    public readonly ConfigEntry<float> MaxRouteLength;
    public readonly ConfigEntry<float> UpdatesPerSecond;
    public readonly ConfigEntry<bool> Diffraction;
    public readonly ConfigEntry<float> DiffractionVolume;
    public readonly ConfigEntry<float> DiffractionTreble;

    // Several openings: up to MaxRoutes Routes per sound (independent openings, not the same door
    // extended) whose energies add, heard from the strongest.
    public readonly ConfigEntry<bool> SeveralRoutes;
    public readonly ConfigEntry<int> MaxRoutes;
    public readonly ConfigEntry<float> MaxLengthRatio;
    public readonly ConfigEntry<float> OpeningSeparation;
    // When the two strongest Routes are within this many dB of each other, the heard direction slides
    // from one opening to the other as the listener moves (mid-turn ranking change) instead of
    // snapping between them.
    public readonly ConfigEntry<float> DirectionCrossfadeDb;

    // Linked Portals (Portal Gun) count as a 0 m opening for Routes and direction, at a cost (and the
    // Through-wall copy never uses them), plus the map's own teleporters.
    public readonly ConfigEntry<bool> Portals;
    public readonly ConfigEntry<float> PortalDb;
    public readonly ConfigEntry<float> PortalCutoffHz;

    // Travel time: the loudest sounds arrive late over long distances.
    public readonly ConfigEntry<bool> TravelTime;
    public readonly ConfigEntry<float> SpeedOfSound;
    public readonly ConfigEntry<float> MinDelayMs;

    // Masking: a loud sound nearby briefly dulls and quiets everything else.
    public readonly ConfigEntry<bool> Masking;
    public readonly ConfigEntry<float> MaskDb;
    public readonly ConfigEntry<float> MaskRange;
    public readonly ConfigEntry<float> MaskRecoverySeconds;
    public readonly ConfigEntry<float> MaskCutoffHz;

    // Walls: sound also comes straight through, quieter and darker the more wall there is on the way.
    public readonly ConfigEntry<bool> ThroughWalls;
    public readonly ConfigEntry<float> WallDb;
    public readonly ConfigEntry<float> WallDbPerMetre;

    // Floor: the faint level that loud sounds (explosions, settable per name) and voices never fade
    // below, and how clear that faint sound is (low-pass cutoff).
    public readonly ConfigEntry<float> FloorVolume;
    public readonly ConfigEntry<float> FloorCutoffHz;
    public readonly ConfigEntry<float> LoudMinRange;
    public readonly ConfigEntry<string> LoudNames;
    public readonly ConfigEntry<string> QuietNames;

    // Echo: voices echo in enclosed spaces.
    public readonly ConfigEntry<bool> Echo;
    public readonly ConfigEntry<float> EchoStrength;
    public readonly ConfigEntry<bool> EchoLoud;
    public readonly ConfigEntry<bool> EchoOwn;

    // Doors: a shut door muffles a sound whose Route goes through it, and sound prefers an open way
    // round if there is one not much longer; open doors are not noticed.
    public readonly ConfigEntry<bool> Doors;
    public readonly ConfigEntry<float> DoorDb;
    public readonly ConfigEntry<float> DoorCutoffHz;
    public readonly ConfigEntry<float> DoorPenaltyMetres;

    // Direction: how far the heard direction moves from the true one towards the Route's last corner.
    public readonly ConfigEntry<bool> Direction;
    public readonly ConfigEntry<float> DirectionStrength;

    // Far: two things only far sounds have. The air takes a sound's treble away as it travels, starting
    // after a first stretch and falling further to a lowest cutoff; and a far sound in the open keeps
    // long, soft echoes off distant ground and buildings.
    public readonly ConfigEntry<bool> Far;
    public readonly ConfigEntry<float> AirStartDistance;
    public readonly ConfigEntry<float> AirMetres;
    public readonly ConfigEntry<float> AirMinHz;
    public readonly ConfigEntry<float> TailStartDistance;
    public readonly ConfigEntry<float> TailFullDistance;
    public readonly ConfigEntry<float> TailStrength;
    // A far voice loses its low tone a little (like speech on a radio). Off by default.
    public readonly ConfigEntry<bool> ThinVoices;
    public readonly ConfigEntry<float> ThinHz;

    // Player Volumes: a slider beside each other player's mute button in the player list, 0 to 200%.
    public readonly ConfigEntry<bool> PlayerVolumes;

    // Voice fixes: the game's own voice chat bugs, corrected on this client.
    public readonly ConfigEntry<bool> VoiceFixes;
    // What the game does when a speaker dies or a round ends: their voice is simply destroyed, so the
    // words still on its way are cut off.
    public readonly ConfigEntry<bool> VoiceKeepSpeechOnDeath;
    public readonly ConfigEntry<float> VoiceDeathFadeSeconds;
    // After each pause in a player's speech, this much packet-arrival delay is put back before their
    // voice plays again, so a packet arriving late glitches a word or two instead of leaving a gap.
    public readonly ConfigEntry<float> VoiceRebufferMs;
    // A microphone test (level meter + hear yourself).
    public readonly ConfigEntry<bool> MicTest;

    // Debug
    public readonly ConfigEntry<bool> DebugView;
    public readonly ConfigEntry<bool> DebugLog;
    public readonly ConfigEntry<bool> TestSpeaker;

    /// <summary>
    /// Each Bind looks up its section and key in the config file, reading the player's saved value
    /// or writing the default. Renaming either leaves the saved value behind, and the default comes
    /// back. Several sections share the key "Enabled", which works because only the section and key
    /// together must be unique. A value outside its AcceptableValueRange is clamped into it, so
    /// code reading these entries can rely on the ranges given here.
    /// </summary>
    public SoundSettings(ConfigFile config)
    {
        Enabled = config.Bind("General", "Enabled", true,
            "Sound Propagation in maps. Menu and lobby sound is never changed (Player Volumes has its own switch).");

        // Inside this length (full distance / Route length) would be above 1, so the voice is held
        // at full volume there instead.
        VoiceFullVolumeDistance = config.Bind("Distance", "VoiceFullVolumeDistance", 4f,
            new ConfigDescription("Metres of Route within which a voice is at full volume. (Every other sound keeps the game's own range.)",
                new AcceptableValueRange<float>(0.5f, 50f)));
        // With the defaults, a voice on a 40 m Route is at (4 / 40) ^ 0.9, about 0.13. It falls to
        // the 0.08 Floor near 66 m, and beyond that the Floor holds it.
        VoiceFalloff = config.Bind("Distance", "VoiceFalloff", 0.9f,
            new ConfigDescription("How fast a voice fades beyond that: volume = (full distance / Route length) ^ this.",
                new AcceptableValueRange<float>(0.3f, 3f)));
        QuietFadeOut = config.Bind("Distance", "QuietFadeOut", true,
            "Quiet sounds fade to nothing over the last fifth of their own range, even when the game's own fade for them stops short of silence.");

        // With Diffraction off and the default of 1, a 180 degree turn costs 6 dB and leaves the
        // treble at about 0.35 × 0.35 = 0.12 of what it was.
        CornerStrength = config.Bind("Route", "CornerStrength", 1f,
            new ConfigDescription("With Diffraction off: how much each corner the Route bends round costs. At 1, every 90 degrees of turn is 3 dB quieter and cuts the treble to 0.35 of what it was. 0 = corners cost nothing.",
                new AcceptableValueRange<float>(0f, 3f)));
        CellSize = config.Bind("Route", "CellSize", 1f,
            new ConfigDescription("Metres per cell of the grid Routes are found on (built when a map loads). Smaller finds narrower gaps and costs more; big maps use bigger cells on their own.",
                new AcceptableValueRange<float>(0.5f, 3f)));
        MaxRouteLength = config.Bind("Route", "MaxRouteLength", 90f, new ConfigDescription(
            "Routes longer than this many metres are not searched for (the sound then only has its Through-wall copy and Floor).",
            new AcceptableValueRange<float>(20f, 300f)));
        // At the default 4, each playing sound's Routes and walls are measured again every 0.25 s.
        UpdatesPerSecond = config.Bind("Route", "UpdatesPerSecond", 4f, new ConfigDescription(
            "How often Routes and walls are re-measured for each playing sound.",
            new AcceptableValueRange<float>(1f, 15f)));
        Diffraction = config.Bind("Route", "Diffraction", true,
            "Each corner a Route bends round costs by how far it takes the sound out of its way: grazing a door frame costs almost nothing, going round a building's corner costs some volume and a lot of treble (bass bends round better). Off: every 90 degrees of turn costs the same (CornerStrength).");
        DiffractionVolume = config.Bind("Route", "DiffractionVolume", 0.2f,
            new ConfigDescription("How much volume corners take with Diffraction on. At 0.2 a sharp turn through a doorway costs about 3.5 dB. 0 = none.",
                new AcceptableValueRange<float>(0f, 1f)));
        DiffractionTreble = config.Bind("Route", "DiffractionTreble", 0.4f,
            new ConfigDescription("How much treble corners take with Diffraction on (bigger = duller round corners).",
                new AcceptableValueRange<float>(0.1f, 1.5f)));

        SeveralRoutes = config.Bind("Routes", "SeveralRoutes", true,
            "A sound reaches you along up to MaxRoutes Routes when it can come in through different openings (two doorways, a doorway and a Portal). Their energy adds, so a room with two open doorways is louder than one with a single doorway. It is heard from the strongest.");
        // Clamped to 1 to 3, so code holding a sound's Routes never has to keep more than three.
        MaxRoutes = config.Bind("Routes", "MaxRoutes", 3,
            new ConfigDescription("At most this many Routes per sound.", new AcceptableValueRange<int>(1, 3)));
        // With the default 2 and a shortest Route of 15 m, a second opening counts only if its
        // Route is 30 m or less.
        MaxLengthRatio = config.Bind("Routes", "MaxLengthRatio", 2f,
            new ConfigDescription("A further Route counts only when it is at most this many times the shortest one's length.",
                new AcceptableValueRange<float>(1.1f, 5f)));
        // A further Route whose last corner lies closer than this to an existing one is taken as
        // the same opening and does not add its energy.
        OpeningSeparation = config.Bind("Routes", "OpeningSeparation", 3f,
            new ConfigDescription("Metres apart two Routes' last corners must be to count as different openings.",
                new AcceptableValueRange<float>(1f, 10f)));
        // At the default 2, two Routes 1.5 dB apart share the heard direction. At 3 dB apart, only
        // the stronger one gives it.
        DirectionCrossfadeDb = config.Bind("Routes", "DirectionCrossfadeDb", 2f, new ConfigDescription(
            "When the two strongest Routes are within this many dB, the heard direction slides between their openings instead of snapping from one to the other (0 = always the strongest).",
            new AcceptableValueRange<float>(0f, 10f)));

        Portals = config.Bind("Portals", "Enabled", true,
            "Sound goes through Linked Portals (with Portal Gun installed) as if they were a doorway of no length, and through the map's own teleporters, one way, as players do. The Through-wall copy never does.");
        // The cost is paid for each crossing, so a Route through two Portals loses 4 dB at the
        // default.
        PortalDb = config.Bind("Portals", "PortalDb", 2f,
            new ConfigDescription("Decibels a Route loses for each Portal or teleporter it goes through.", new AcceptableValueRange<float>(0f, 30f)));
        PortalCutoffHz = config.Bind("Portals", "PortalCutoffHz", 9000f,
            new ConfigDescription("A sound that came through a Portal or teleporter is a little duller (low-pass cutoff).",
                new AcceptableValueRange<float>(250f, 22000f)));

        // Worked number: 100 m / 343 m/s is about 0.29 s, the "about 0.3 s" in the description.
        TravelTime = config.Bind("TravelTime", "Enabled", false, "Loud sounds (gunshots, explosions) far away arrive late, at the speed of sound along their Route: about 0.3 s from 100 m. The sound is held back when it starts and then played.");
        SpeedOfSound = config.Bind("TravelTime", "SpeedOfSound", 343f, new ConfigDescription("Metres per second.", new AcceptableValueRange<float>(50f, 2000f)));
        // With the defaults, 40 ms at 343 m/s is about 13.7 m, so sounds nearer than that play at
        // once.
        MinDelayMs = config.Bind("TravelTime", "MinDelayMs", 40f, new ConfigDescription("Sounds that would arrive less than this many milliseconds late are not held back at all.", new AcceptableValueRange<float>(0f, 1000f)));

        Masking = config.Bind("Masking", "Enabled", true, "A gunshot or explosion right next to you (not your own) briefly makes every other sound quieter and duller.");
        // 8 dB leaves about 0.4 of the amplitude (10 ^ (-8 / 20)).
        MaskDb = config.Bind("Masking", "Db", 8f, new ConfigDescription("How much quieter everything else gets at once.", new AcceptableValueRange<float>(0f, 40f)));
        // At the default 6, a blast masks fully within 6 m and not at all beyond 12 m.
        MaskRange = config.Bind("Masking", "Range", 6f, new ConfigDescription("Metres within which a blast masks fully; it fades out by twice this.", new AcceptableValueRange<float>(1f, 30f)));
        MaskRecoverySeconds = config.Bind("Masking", "RecoverySeconds", 1.5f, new ConfigDescription("How long everything takes to come back.", new AcceptableValueRange<float>(0.1f, 10f)));
        MaskCutoffHz = config.Bind("Masking", "CutoffHz", 1500f, new ConfigDescription("How dull everything else is at once (low-pass cutoff).", new AcceptableValueRange<float>(250f, 22000f)));

        ThroughWalls = config.Bind("Walls", "Enabled", true, "Sounds also come straight through walls, floors and ceilings as a quiet, bass-only Through-wall copy.");
        WallDb = config.Bind("Walls", "WallDb", 15f, new ConfigDescription("Decibels the Through-wall copy loses for each wall on the straight line.", new AcceptableValueRange<float>(0f, 60f)));
        // At the defaults, one wall 0.3 m thick costs the Through-wall copy 15 + 15 × 0.3 = 19.5
        // dB.
        WallDbPerMetre = config.Bind("Walls", "WallDbPerMetre", 15f, new ConfigDescription("Further decibels lost per metre of wall thickness.", new AcceptableValueRange<float>(0f, 60f)));

        // The default 0.08 is about 22 dB below full volume.
        FloorVolume = config.Bind("Floor", "Volume", 0.08f, new ConfigDescription("The faint level voices and loud sounds never fade below, so they are heard across the map (0 = no Floor).", new AcceptableValueRange<float>(0f, 0.5f)));
        FloorCutoffHz = config.Bind("Floor", "CutoffHz", 3000f, new ConfigDescription("How clear the Floor is (low-pass cutoff).", new AcceptableValueRange<float>(250f, 22000f)));
        // At the default 150, the game's guns (170 m) are loud, while a player's footsteps, slides
        // and taunts (60 to 127 m) are not. A value at or below 127 makes some of those loud as
        // well.
        LoudMinRange = config.Bind("Floor", "LoudMinRange", 150f,
            new ConfigDescription("A sound is loud (gets the Floor) when the game gives it a range (max distance) of at least this many metres. In the game, guns have 170 m and a player's footsteps, slides and taunts 60 to 127 m. Voices always get the Floor.",
                new AcceptableValueRange<float>(1f, 1000f)));
        // Each part matches as a piece of the name, so "explo" catches any object name that
        // contains it.
        LoudNames = config.Bind("Floor", "LoudNames", "explo", "Comma-separated parts of object names that are always loud, whatever their range.");
        QuietNames = config.Bind("Floor", "QuietNames", "", "Comma-separated parts of object names that are never loud, whatever their range.");

        Echo = config.Bind("Echo", "Enabled", true, "Voices echo in enclosed spaces: more for a speaker inside a room, longer in bigger rooms and tunnels.");
        EchoStrength = config.Bind("Echo", "Strength", 1f, new ConfigDescription("How loud the echo is in a fully enclosed space (0 = none).", new AcceptableValueRange<float>(0f, 1.5f)));
        EchoLoud = config.Bind("Echo", "LoudSounds", true,
            "Gunshots and other loud sounds echo in enclosed spaces too: they ring in a corridor or hall and sound short and tight in a small room.");
        EchoOwn = config.Bind("Echo", "OwnSounds", true,
            "Your own gunshots and loud sounds echo in enclosed spaces as well: the shot itself stays as loud and clear as ever, with the room's echo added. Nothing else about your own sounds changes.");

        Doors = config.Bind("Doors", "Enabled", true,
            "A shut door muffles a sound whose Route goes through it, and sound prefers an open way round if there is one not much longer. An open door lets sound through clearly.");
        DoorDb = config.Bind("Doors", "DoorDb", 12f,
            new ConfigDescription("Decibels a Route loses for each shut door it goes through.", new AcceptableValueRange<float>(0f, 60f)));
        DoorCutoffHz = config.Bind("Doors", "DoorCutoffHz", 1000f,
            new ConfigDescription("How muffled a sound through a shut door is (low-pass cutoff; each further door lowers it more).",
                new AcceptableValueRange<float>(250f, 22000f)));
        // At the default 8, a 20 m Route through one shut door weighs as 28 m. An open way round
        // of 27 m is taken instead, but one of 29 m is not.
        DoorPenaltyMetres = config.Bind("Doors", "DoorPenaltyMetres", 8f,
            new ConfigDescription("How many metres of extra Route a shut door counts as when sound picks its way: an open way round up to this much longer is taken instead.",
                new AcceptableValueRange<float>(0f, 100f)));

        Direction = config.Bind("Direction", "Enabled", true, "A sound that comes round a corner or through a doorway is heard from that doorway or corner, not through the wall from where it really is.");
        DirectionStrength = config.Bind("Direction", "Strength", 1f, new ConfigDescription("How far the heard direction moves towards the Route's last corner (0 = always the true direction, 1 = fully the corner's).", new AcceptableValueRange<float>(0f, 1f)));

        Far = config.Bind("Far", "Enabled", true,
            "Far sounds sound far: the air takes their treble away, and in the open they arrive with a long, soft echo off distant ground and buildings.");
        AirStartDistance = config.Bind("Far", "AirStartDistance", 20f,
            new ConfigDescription("Metres of Route before the air starts taking treble away.", new AcceptableValueRange<float>(0f, 200f)));
        // With the defaults, a 100 m Route has 80 m past the 20 m start, which is two steps of 40
        // m. Its cutoff falls to about a ninth, though never below AirMinHz.
        AirMetres = config.Bind("Far", "AirMetres", 40f,
            new ConfigDescription("How fast the treble goes past the start: every this many metres the cutoff falls to about a third (smaller = stronger).",
                new AcceptableValueRange<float>(5f, 500f)));
        AirMinHz = config.Bind("Far", "AirMinHz", 2200f,
            new ConfigDescription("The air never takes a sound below this cutoff, so far voices stay clear enough to understand.",
                new AcceptableValueRange<float>(250f, 22000f)));
        TailStartDistance = config.Bind("Far", "TailStartDistance", 30f, new ConfigDescription("Metres of Route where the far echo starts.", new AcceptableValueRange<float>(0f, 300f)));
        // With the defaults, the far echo grows over the 70 m between 30 m and 100 m of Route, and
        // ThinVoices reaches ThinHz at the 100 m end.
        TailFullDistance = config.Bind("Far", "TailFullDistance", 100f, new ConfigDescription("Metres of Route where the far echo is at full strength.", new AcceptableValueRange<float>(1f, 500f)));
        // Indoors the far echo is at a third of this, 0.2 at the default.
        TailStrength = config.Bind("Far", "TailStrength", 0.6f, new ConfigDescription("How loud the far echo is on open ground at full distance (0 = none). Indoors it is a third of this.", new AcceptableValueRange<float>(0f, 1.5f)));
        ThinVoices = config.Bind("Far", "ThinVoices", false,
            "Far voices lose their low, full tone, a little like a radio. Subtle; can make far voices a bit harder to understand.");
        ThinHz = config.Bind("Far", "ThinHz", 300f, new ConfigDescription(
            "How much low tone a voice loses at TailFullDistance (high-pass cutoff).", new AcceptableValueRange<float>(50f, 1000f)));

        PlayerVolumes = config.Bind("Player Volumes", "Enabled", true,
            "A volume slider (0 to 200%) beside each other player's mute button in the player list, in the lobby and on the Tab screen. Only you hear the change. The game's mute button also works in matches.");

        VoiceFixes = config.Bind("Voice fixes", "Enabled", true,
            "Fixes two of the game's own voice chat bugs on your side: push-to-talk stopped working whenever any player died or a round or Take ended (your voice cut out for everyone), and turning voice chat off in the settings did not stop a microphone that was already on.");
        // KeepSpeechOnDeath, DeathFadeSeconds, RebufferMs and MicTest are saved under the "Voice
        // chat" section, not under "Voice fixes" where VoiceFixes is.
        VoiceKeepSpeechOnDeath = config.Bind("Voice chat", "KeepSpeechOnDeath", true,
            "When a player dies or a round ends while they are talking, the words still on their way are played instead of being cut off.");
        VoiceDeathFadeSeconds = config.Bind("Voice chat", "DeathFadeSeconds", 1f,
            new ConfigDescription("A dead player's voice is heard everywhere at full volume (the game's rule). It now rises to that from how loud they were just before, over this many seconds (0: jumps at once, as in the game).", new AcceptableValueRange<float>(0f, 5f)));
        VoiceRebufferMs = config.Bind("Voice chat", "RebufferMs", 80f, new ConfigDescription(
            "After each pause in a player's speech, this much delay is put back before their voice plays again, so a network packet arriving a little late does not leave a gap (choppy voice). 0: as in the game.",
            new AcceptableValueRange<float>(0f, 300f)));
        MicTest = config.Bind("Voice chat", "MicTest", true,
            "A microphone level meter and a Test button (hear yourself) beside the voice chat settings in the options menu.");

        DebugView = config.Bind("Debug", "View", false, "Draws every playing sound's Route in the world (green), and its straight line (grey) with the walls on it (red).");
        DebugLog = config.Bind("Debug", "Log", false, "Logs every playing sound once a second: name, class, Route length and turn, walls and metres of wall, final volume and cutoff.");
        TestSpeaker = config.Bind("Debug", "TestSpeaker", false, "On an exploration map, F9 places a beeping test voice 6 m in front of you, F10 a loud test sound and F11 a quiet one. Each key again moves its sound.");
    }
}
