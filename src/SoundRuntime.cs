using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;

namespace SoundPropagation;

/// <summary>
/// Shapes every tracked AudioSource from the way its sound travels to the listener: its level
/// through a flat custom rolloff curve, its brightness through an <see cref="AudioLowPassFilter"/>,
/// and the side it is heard from through <see cref="AudioSource.panStereo"/>.
/// </summary>
internal sealed class SoundRuntime : MonoBehaviour
{
    /// <summary>
    /// One AudioSource on an emitter: the game's values we put back, and what we last wrote, used
    /// to tell our writes from the game's.
    /// </summary>
    internal sealed class Sound
    {
        public AudioSource Source;
        public SoundClass Class;
        public bool IsVoice;
        public bool Shaped;              // we moved its curve off the preset one
        public AudioRolloffMode Mode;
        public AnimationCurve Curve;     // the game's own custom curve, to put back
        public float Min, Max;
        public bool Playing;
        public string Why;
        public bool ClassLogged;
        public bool Paused;              // paused by us while its travel time runs
        public bool Door;

        // The perception outputs for this source.
        public float Applied = -1f;
        public float Volume;              // what we set on the source's fade curve
        public bool Redirected;           // we moved this source to its corner
        public float GameVolume = 1f;     // what the game last set, what we add to
        public float GameBlend = 1f;
        public float WrittenVolume = -1f; // what we wrote, to tell ours from the game's
        public float WrittenBlend = -1f;
        public float GamePan;
        public float WrittenPan = float.NaN; // what we wrote, to tell ours from the game's
    }

    /// <summary>
    /// One GameObject with sources: its filters, echo, smoothed perception and last route measure.
    /// </summary>
    internal sealed class Emitter
    {
        public GameObject Go;
        public int Id;
        public Transform At;
        public string Name;
        public readonly List<Sound> Sounds = new List<Sound>(1);

        // The sound the game actually produces, written every frame we shape the source.
        public AudioLowPassFilter LowPass;
        public AudioHighPassFilter HighPass;
        public SoundEcho Echo;
        public float Cutoff = SoundModel.OpenHz;

        // Our perception of it, smoothed once a frame from the route geometry.
        public float Far;
        public float Redirect;
        public float Pan;

        public bool OwnBody, IsDoor, WasPlaying;
        public float StartedAt, NextMeasure;
        public Geometry Geo;
        public float Loudest;
        public Vector3 Ear, Mouth;
        public readonly List<Vector3>[] Routes = { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
        public readonly List<float> WallSpans = new List<float>();
        public float RouteRatio = 1f;
        public bool Held;
        public bool SeenSilent;      // it was found not playing since it last started
        public float HoldUntil;
        public bool IsOwnPlayer;     // owner of its avatar, checked every two seconds
        public float OwnCheckAt;
    }

    private const float ScanSeconds = 0.06f;
    private const float VoiceScanSeconds = 1f;
    private const float SmoothSeconds = 0.1f;
    private const float QuietSearchSeconds = 0.5f;

    // A sound's wall crossing is measured from this far toward the listener from its source.
    public const float SoundRadius = 0.35f;

    // How near the grid's cut edge an unrouted sound or ear makes its route a guess.
    private const float OffGridMargin = 3f;

    private readonly List<Emitter> _emitters = new List<Emitter>();
    private readonly Dictionary<int, Emitter> _byObject = new Dictionary<int, Emitter>();
    private readonly HashSet<int> _knownSources = new HashSet<int>();
    private readonly HashSet<string> _classLogged = new HashSet<string>();
    private readonly AnimationCurve _flat = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
    private readonly SoundLinks _links = new SoundLinks();
    /// <summary>
    /// Up to three routes per emitter, matching Routes.
    /// </summary>
    private readonly RouteInfo[] _routeScratch = new RouteInfo[RouteSearch.MaxRoutes];
    private readonly float[] _fades = new float[RouteSearch.MaxRoutes];
    private readonly float[] _energy = new float[RouteSearch.MaxRoutes];
    private readonly float[] _loudestEnergy = new float[RouteSearch.MaxRoutes];
    /// <summary>
    /// Filled in Update, and written again in LateUpdate after the game's writes.
    /// </summary>
    private readonly List<Sound> _redirected = new List<Sound>();

    private RouteSearch _search;
    private float _mask;                        // the level of what is being muffled, 0 clear
    private Emitter _maskBy;
    private float _maskStartedAt;
    private const float MaskTogetherSeconds = 0.25f;
    private DoorLinks _doors;
    private bool[] _closed;
    private Func<Vector3, bool> _isOpen;
    private readonly Dictionary<string, NavGrid> _gridCache = new Dictionary<string, NavGrid>();
    private NavGrid _grid;
    private Coroutine _gridBuild;
    private NavGrid _building;   // what gridBuild is filling, so a new one can stop it
    private bool _gridStale = true;
    private float _gridStaleAt;

    private bool _shaping;
    private float _nextScan, _nextVoiceScan, _nextSearch, _nextListenerProbe, _nextLog;
    private bool _voiceReportedThisScene;
    private int _playingEmitters;

    // Per-frame cost, summed into LastStats every two seconds.
    private readonly Stopwatch _clock = new Stopwatch();
    private double _updateMs, _scanMs;
    private int _frames, _rays;
    private float _statsFrom;

    public string LastStats { get; private set; } = "";
    private bool _inMap;

    public static SoundRuntime Instance { get; private set; }

    /// <summary>What the in-game checks set; null means Plugin.Settings is the answer.</summary>
    public static bool? ViewOverride, LogOverride, EnabledOverride;

    /// <summary>A bot's ears, in place of the camera; null in the game.</summary>
    public static Vector3? EarOverride;
    public static bool ViewOn => ViewOverride ?? Plugin.Settings.DebugView.Value;
    public static bool LogOn => LogOverride ?? Plugin.Settings.DebugLog.Value;
    private static bool ModOn => EnabledOverride ?? Plugin.Settings.Enabled.Value;
    public static AudioListener Listener { get; private set; }

    /// <summary>How enclosed the listener's surroundings are, probed twice a second.</summary>
    public static float ListenerEnclosure { get; private set; }
    public IReadOnlyList<Emitter> Emitters => _emitters;
    public NavGrid Grid => _grid;
    public DoorLinks Doors => _doors;
    public SoundLinks Links => _links;
    public float Mask => _mask;

    /// <summary>Whether a point is on a walkable cell of the grid, synchronously.</summary>
    public bool ReachedNow(Vector3 p) => _grid != null && _search.Reached(_grid, p);

    private void Awake()
    {
        Instance = this;
        _search = new RouteSearch();
        _isOpen = point => _search.Reached(_grid, point);

        UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (_, _) =>
        {
            // A change of active scene drops the grid at once. Loads and unloads only mark it
            // stale.
            if (_grid != null) { _grid = null; _search.Reset(); }
            MapChanged();
        };
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, _) => MapChanged();
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded += _ => MapChanged();
        // The main menu counts as out of a map.
        _inMap = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu";
    }

    private void MapChanged()
    {
        _gridStale = true;
        _gridStaleAt = Time.unscaledTime;
        _voiceReportedThisScene = false;
        _doors = null;
        _links.Reset();
        SoundLinks.LookForPortalGunAgain();
        _inMap = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu";
    }

    private void Update()
    {
        bool on = ModOn && _inMap;
        // Finds the listener again when it is lost or disabled.
        if (on && (Listener == null || !Listener.isActiveAndEnabled)) Listener = FindListener();

        if (!on || Listener == null)
        {
            if (_shaping) StopShaping();
            return;
        }

        _shaping = true;
        _clock.Restart();
        var now = Time.unscaledTime;
        var ear = EarOverride ?? Listener.transform.position;
        var cfg = Plugin.Settings;

        // The grid is rebuilt a moment after the scenes have changed.
        if (_gridStale && now >= _gridStaleAt + QuietSearchSeconds) StartGrid();
        if (!_gridStale && _grid != null && _grid.Ready && cfg.Doors.Value)
        {
            // Doors are tagged again whenever the grid object changes.
            if (_doors == null || !ReferenceEquals(_doors.Grid, _grid))
            {
                _doors = DoorLinks.Tag(_grid);
                Plugin.Log.LogInfo($"Route doors: {_doors.Doors.Length} doors, {_doors.Steps} grid steps through them");
            }
        }
        if (!_gridStale) _links.Update(_grid, now);

        // The mask fades back over MaskRecoverySeconds.
        if (_mask > 0) _mask *= Mathf.Exp(-Time.unscaledDeltaTime * 3f / cfg.MaskRecoverySeconds.Value);
        if (_mask < 0.01f) _mask = 0f;
        if ((cfg.Echo.Value || cfg.Far.Value) && now >= _nextListenerProbe)
        {
            _nextListenerProbe = now + 0.5f;
            Space.Probe(ear, out var e, out _);
            ListenerEnclosure = e;
        }

        if (now >= _nextScan)
        {
            _nextScan = now + ScanSeconds;
            Scan(now);
            _scanMs += _clock.Elapsed.TotalMilliseconds;
        }

        if (now >= _nextSearch)
        {
            // Routes are searched UpdatesPerSecond times a second while anything plays, otherwise
            // every 0.5 s.
            _nextSearch = now + (_playingEmitters > 0 ? 1f / cfg.UpdatesPerSecond.Value : QuietSearchSeconds);
            bool doors = cfg.Doors.Value && _doors != null;
            // The closed-door array is passed back in to be reused.
            if (doors) _closed = _doors.Closed(_closed);
            _search.Request(_grid, ear, cfg.MaxRouteLength.Value, doors ? _doors : null, _closed,
                cfg.DoorPenaltyMetres.Value, cfg.Portals.Value ? _links.Current : null,
                cfg.SeveralRoutes.Value, cfg.OpeningSeparation.Value);
        }

        bool view = ViewOn;
        // Frame-rate independent smoothing toward a target with a 0.1 s time constant. At 60 fps
        // this is about 0.15 per frame.
        float blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime / SmoothSeconds);

        _playingEmitters = 0;
        _redirected.Clear();
        // Backwards, so RemoveAt keeps the remaining indices valid.
        for (int i = _emitters.Count - 1; i >= 0; i--)
        {
            var e = _emitters[i];
            if (e.Go == null) { _byObject.Remove(e.Id); _emitters.RemoveAt(i); continue; }
            if (Hear(e, ear, now, blend, view)) _playingEmitters++;
        }

        if (view) DebugView.Draw(_emitters, EarOverride);
        else DebugView.Hide();

        if (LogOn && now >= _nextLog)
        {
            _nextLog = now + 1f;
            LogSounds();
        }
        TestSounds.Update(this);

        _updateMs += _clock.Elapsed.TotalMilliseconds;
        _frames++;
        _rays += LevelRays.TakeRayCount();
        if (now >= _statsFrom + 2f)
        {
            float window = now - _statsFrom;
            LastStats = $"{_emitters.Count} emitters ({_playingEmitters} playing), " +
                        $"update {_updateMs / _frames:0.000} ms/frame " +
                        $"(of which scans {_scanMs / _frames:0.000}), {_rays / window:0} rays/s, " +
                        $"last search round {_search.LastSearchMillis:0.0} ms " +
                        $"({_search.LastOpeningCount} openings, {_search.LastPairCount} pairs) " +
                        $"over {_search.LastReached} cells, " +
                        $"links {_links.Portals} portal, {_links.Teleporters} teleporter";
            _statsFrom = now;
            _updateMs = _scanMs = 0;
            _frames = _rays = 0;
        }
    }

    /// <summary>Measures a sound's place relative to the listener and drives its sources.</summary>
    private bool Hear(Emitter e, Vector3 ear, float now, float blend, bool view)
    {
        // Held back while its travel time runs.
        if (e.Held)
        {
            // A held emitter counts as playing, which keeps the route search at its faster rate.
            if (now < e.HoldUntil) return true;
            Release(e);
        }

        // What the game is playing.
        bool playing = false;
        for (int i = e.Sounds.Count - 1; i >= 0; i--)
        {
            var g = e.Sounds[i];
            if (g.Source == null) { e.Sounds.RemoveAt(i); continue; }
            bool inGame = g.Source.isPlaying;
            if (inGame || g.Redirected) ReadGame(g);
            // A 2D source, with a game blend of 0, is left to the game unless it is a voice.
            g.Playing = inGame && (g.IsVoice || g.GameBlend > 0f);
            playing |= g.Playing;
        }

        if (!playing)
        {
            // Restore when a sound has just stopped, or when anything of ours is still on it.
            if (e.WasPlaying || !Clean(e)) Restore(e);
            e.WasPlaying = false;
            e.SeenSilent = true;
            // The echo stops with the sound.
            if (e.Echo) e.Echo.Playing = false;

            // A loud sound of the local player's own, played without position, still gets its room echo.
            if (Plugin.Settings.EchoOwn.Value) OwnEcho(e, now);
            return false;
        }

        bool started = !e.WasPlaying;
        // The hold comes before StartedAt, so StartedAt is the moment the sound is released, not
        // when the game started it.
        if (started && Hold(e, ear, now)) return true;
        if (started) e.StartedAt = Time.unscaledTime;
        e.WasPlaying = true;

        if (started || now >= e.NextMeasure)
        {
            // The measure interval is jittered by ±15%, so emitters that started together spread
            // their measures over frames.
            e.NextMeasure = now + UnityEngine.Random.Range(0.85f, 1.15f) / Plugin.Settings.UpdatesPerSecond.Value;
            Measure(e, ear, view);
        }

        // The local player's own sounds keep the game's shaping.
        if (e.OwnBody) return false;

        // The routes were measured at the last Measure; their lengths follow the source's
        // move since then by the change in its straight distance to the ear.
        Geometry geo = e.Geo;
        float straight = Vector3.Distance(ear, e.At.position);
        for (int r = 0; r < geo.Routes; r++)
        {
            var v = geo.Route(r);
            // A route without links keeps its measured detour and moves with the source's straight
            // distance, never dropping below it. Measured 12 m at 8 m straight, the source now at
            // 9 m gives 13 m. Linked routes keep their measured length.
            if (v.Links == 0) v.Length = v.Straight ? straight : Mathf.Max(straight, v.Length + straight - geo.Straight);
            geo.SetRoute(r, v);
        }
        geo.Straight = straight;
        // The masker never masks itself. A loud sound started within MaskTogetherSeconds of the
        // masker is heard alongside it, not under it.
        bool masked = _mask > 0 && e != _maskBy &&
                      (!IsLoud(e) || Mathf.Abs(e.StartedAt - _maskStartedAt) >= MaskTogetherSeconds);
        float mask = masked ? SoundModel.Gain(-Plugin.Settings.MaskDb.Value * _mask) : 1f;

        // Heard from the other dimension: quieter and duller.
        float otherLevel = SoundLinks.DimensionMuffle(e.Go, out float otherCutoff);

        float loudest = -1f, cutoff = SoundModel.OpenHz; float routeShare = 0f;
        bool carries = false, voice = false;
        foreach (var g in e.Sounds)
        {
            if (!g.Playing) continue;
            carries |= g.Class != SoundClass.Quiet;
            voice |= g.IsVoice;

            // Something set a voice back toward 2D; make it positional again.
            if (g.IsVoice && g.GameBlend < 1f) { MakePositional(g.Source); g.GameBlend = 1f; }

            for (int r = 0; r < geo.Routes; r++) _fades[r] = Fade(g, geo.Route(r).Length);
            SoundModel.Hear(in geo, _fades, Fade(g, geo.Straight), g.Class, Plugin.Settings, _energy,
                out float gain, out float sourceCutoff, out float share);
            gain *= mask * otherLevel;

            // The level jumps on a start or on first shaping, and is smoothed otherwise.
            g.Volume = started || !g.Shaped ? gain : Mathf.Lerp(g.Volume, gain, blend);
            // The loudest playing source decides the emitter's cutoff, route share and route energies.
            if (gain > loudest) { loudest = gain; cutoff = sourceCutoff; routeShare = share; Array.Copy(_energy, _loudestEnergy, RouteSearch.MaxRoutes); }
        }

        // The mask's cutoff moves geometrically from 22 kHz down to MaskCutoffHz as the mask goes
        // from 0 to 1. With 2200 Hz and a mask of 0.5 it is about 6960 Hz.
        if (masked) cutoff = Mathf.Min(cutoff,
            SoundModel.OpenHz * Mathf.Pow(Plugin.Settings.MaskCutoffHz.Value / SoundModel.OpenHz, _mask));

        // A door's own sound is never muffled.
        if (e.IsDoor) cutoff = SoundModel.OpenHz;
        if (otherLevel < 1f) cutoff = Mathf.Min(cutoff, otherCutoff);

        Aim(e, in geo, ear, routeShare, _loudestEnergy, started, blend);

        // Every playing source gets the result.
        foreach (var g in e.Sounds) if (g.Playing) Apply(g, e);

        e.Loudest = loudest;
        // Cutoff is smoothed in log frequency, so a halfway step from 22000 Hz toward 2200 Hz
        // lands near 6960 Hz rather than 12100 Hz.
        float oldCutoff = Mathf.Log(e.Cutoff), target = Mathf.Log(cutoff);
        e.Cutoff = started ? cutoff : Mathf.Exp(Mathf.Lerp(oldCutoff, target, blend));
        ApplyCutoff(e);
        ApplyFar(e, in geo, carries, voice);
        return true;
    }

    /// <summary>
    /// Far sounds: a room tail through the echo, and voices thinned through a high-pass.
    /// </summary>
    private static void ApplyFar(Emitter e, in Geometry g, bool carries, bool voice)
    {
        var cfg = Plugin.Settings;
        // Farness follows the first route, or the straight line without one. Only quiet sounds
        // give none.
        e.Far = carries ? SoundModel.Farness(g.HasRoute ? g.R0.Length : g.Straight, cfg) : 0f;

        // An echo is added only once a loud echo or a far tail is wanted for a sound that carries.
        if (!e.Echo && carries && (cfg.Echo.Value && cfg.EchoLoud.Value || e.Far > 0 && cfg.TailStrength.Value > 0))
        {
            e.Echo = e.Go.GetComponent<SoundEcho>();
            if (!e.Echo)
            {
                e.Echo = e.Go.AddComponent<SoundEcho>();
                e.Echo.Init(e.Sounds[0].Source, voice ? SoundEcho.Kind.Voice : SoundEcho.Kind.Loud);
            }
        }
        if (e.Echo) { e.Echo.Far = e.Far; e.Echo.Playing = true; }

        // With ThinHz 300 and Far 0.5 the voice is thinned at 150 Hz. Under 30 Hz the filter stays
        // off.
        float hz = voice && cfg.ThinVoices.Value ? cfg.ThinHz.Value * e.Far : 0f;
        if (!e.HighPass)
        {
            if (hz < 30) return;
            e.HighPass = e.Go.GetComponent<AudioHighPassFilter>();
            if (!e.HighPass) e.HighPass = e.Go.AddComponent<AudioHighPassFilter>();
            e.HighPass.highpassResonanceQ = 1f;
        }
        bool on = hz >= 30f;
        if (e.HighPass.enabled != on) e.HighPass.enabled = on;
        if (on) e.HighPass.cutoffFrequency = hz;
    }

    /// <summary>Re-measures an emitter's walls and routes to the ear.</summary>
    private void Measure(Emitter e, Vector3 ear, bool view)
    {
        // Sounds on the local player's own body are left to the game.
        var fpc = e.At.GetComponentInParent<FirstPersonController>();
        bool local = fpc && fpc.IsOwner;
        // When a source comes onto the local player's body, what we did to it is undone once.
        if (local != e.OwnBody) { e.OwnBody = local; if (local) Restore(e); }
        if (local) return;

        // Re-read the game's distance settings of what is playing.
        foreach (var g in e.Sounds) if (g.Playing) Refresh(g, e);

        e.Ear = ear;
        // The body is set for this measure only, and is cleared even if measuring throws.
        LevelRays.SetBody(e.At, e.At.position);

        try { e.Geo = MeasurePoint(e.At.position, ear, e.WallSpans, view ? e.Routes : null, out e.Mouth); }
        finally { LevelRays.SetBody(null, default); }
        // Routes are kept only for the overlay.
        if (!view) foreach (var route in e.Routes) route.Clear();

        // How much longer the route is than the straight line, for the travel time.
        Geometry geo = e.Geo;
        // The straight distance is floored at 0.1 so a source on the ear cannot divide by zero.
        // Without a route the ratio is 1.
        e.RouteRatio = geo.HasRoute ? geo.R0.Length / Mathf.Max(0.1f, geo.Straight) : 1f;
        MaskFrom(e, in geo);
    }

    /// <summary>
    /// A loud sound close by masks the other sounds for a moment.
    /// </summary>
    private void MaskFrom(Emitter e, in Geometry g)
    {
        var cfg = Plugin.Settings;
        if (!cfg.Masking.Value || !IsLoud(e)) return;
        float heard = g.HasRoute ? g.R0.Length : g.Straight;
        float range = cfg.MaskRange.Value;
        // Full mask out to MaskRange, falling to none at twice that range. With a 10 m range, a
        // sound heard over 15 m gives 0.5.
        float level = Mathf.Clamp01((2f * range - heard) / range);
        // Only a stronger mask replaces the current one, and it takes over as the masker.
        if (level <= _mask) return;
        _mask = level; _maskBy = e; _maskStartedAt = e.StartedAt;
    }

    private static bool IsLoud(Emitter e)
    {
        foreach (var g in e.Sounds) if (g.Playing && g.Class == SoundClass.Loud && !g.IsVoice) return true;
        return false;
    }

    /// <summary>
    /// Keeps a loud sound back until its own travel time has passed. Returns true when it is held.
    /// </summary>
    private bool Hold(Emitter e, Vector3 ear, float now)
    {
        var cfg = Plugin.Settings;
        if (!cfg.TravelTime.Value) return false;

        // Only a sound that starts after silence is held back.
        if (!e.SeenSilent || e.OwnBody) return false;
        // Cleared here so a sound is held at most once per start. When released, it comes back
        // through Hear as started, and Hold then returns false.
        e.SeenSilent = false;

        bool loud = false;
        foreach (var g in e.Sounds) loud |= g.Playing && g.Class == SoundClass.Loud && !g.IsVoice;
        if (!loud) return false;

        // The route is longer than the line, and that is what it is heard after.
        float route = Vector3.Distance(ear, e.At.position) * Mathf.Max(1f, e.RouteRatio);
        float seconds = SoundModel.TravelSeconds(route, cfg);
        // Delays under MinDelayMs are not worth holding, and the sound plays at once.
        if (seconds * 1000f < cfg.MinDelayMs.Value) return false;

        foreach (var g in e.Sounds)
        {
            // Only sources that are playing are paused, and Paused marks them so Release unpauses
            // ours alone.
            if (g.Source != null && g.Source.isPlaying) { g.Source.Pause(); g.Paused = true; }
        }
        e.Held = true;
        e.HoldUntil = now + seconds;
        if (LogOn) Plugin.Log.LogInfo($"Sound '{e.Name}' held back {seconds * 1000f:0} ms (travel time)");
        return true;
    }

    private static void Release(Emitter e)
    {
        e.Held = false;
        foreach (var g in e.Sounds)
            if (g.Paused) { g.Paused = false; if (g.Source) g.Source.UnPause(); }
    }

    /// <summary>
    /// Gives the local player's own loud sounds, which are played without position, their room echo.
    /// </summary>
    private static void OwnEcho(Emitter e, float now)
    {
        bool loud = false;
        foreach (var g in e.Sounds) loud |= g.Source && g.Source.isPlaying
            && g.Class == SoundClass.Loud && !g.IsVoice;
        if (!loud) return; // nothing loud is playing

        if (now >= e.OwnCheckAt)
        {
            // Ownership is checked at most every two seconds while something loud plays.
            e.OwnCheckAt = now + 2f;
            var fpc = e.At.GetComponentInParent<FirstPersonController>();
            e.IsOwnPlayer = fpc && fpc.IsOwner;
        }
        if (!e.IsOwnPlayer) return;

        if (!e.Echo)
        {
            e.Echo = e.Go.GetComponent<SoundEcho>();
            if (!e.Echo)
            {
                e.Echo = e.Go.AddComponent<SoundEcho>();
                e.Echo.Init(e.Sounds[0].Source, SoundEcho.Kind.Own);
            }
        }
        // Our own sounds are heard near, so no far tail.
        e.Echo.Far = 0f;
        e.Echo.Playing = true;
    }

    /// <summary>
    /// The wall crossing and route lengths between where a sound comes out and one ear;
    /// <paramref name="routes"/> keeps each route's polyline for the overlay.
    /// </summary>
    public Geometry MeasurePoint(Vector3 at, Vector3 ear, List<float> spans, List<Vector3>[] routes, out Vector3 mouth)
    {
        var cfg = Plugin.Settings;
        var geo = new Geometry { Straight = Vector3.Distance(ear, at) };
        // The mouth is 0.35 m toward the ear, but never more than half the distance. Within 0.01 m
        // it is the source itself.
        mouth = geo.Straight > 0.01f ? Vector3.MoveTowards(at, ear, Mathf.Min(SoundRadius, geo.Straight * 0.5f)) : at;
        bool grid = _grid != null && _grid.Ready;
        // The open test is passed only while the grid is ready.
        LevelRays.Crossing(ear, mouth, out geo.Walls, out geo.WallMetres, spans, grid ? _isOpen : null);
        if (routes != null) for (int i = 0; i < routes.Length; i++) routes[i].Clear();

        if (grid)
        {
            // Routes are searched when a wall is in the way, or when several are wanted anyway.
            if (geo.Walls > 0 || cfg.SeveralRoutes.Value)
            {
                geo.Routes = _search.TryRoutes(_grid, at, ear, geo.Walls == 0, cfg.SeveralRoutes.Value,
                    _routeScratch, routes);
                for (int r = 0; r < geo.Routes; r++)
                {
                    var route = _routeScratch[r];
                    // A route without links is never shorter than the straight line.
                    if (route.Links == 0) route.Length = Mathf.Max(route.Length, geo.Straight);
                    geo.SetRoute(r, route);
                }
                // A route is trusted if one was found. With none found, the result counts only if
                // both ends are covered by the grid, away from its cut edge, and a search has run;
                // otherwise a route is guessed.
                bool trust = geo.Routes != 0 || !_grid.NearCutEdge(at, OffGridMargin)
                             && !_grid.NearCutEdge(ear, OffGridMargin) && _grid.Covers(at) && _grid.Covers(ear)
                             && _search.Searched(_grid);
                if (!trust) GuessRoute(ref geo, at);
                return geo;
            }
        }

        if (geo.Walls == 0)
        {
            // No wall and no search: the straight line is the route.
            geo.Routes = 1;
            geo.R0 = new RouteInfo { Length = geo.Straight, Straight = true, Arrival = at, DiffHz = SoundModel.OpenHz };
            if (routes != null) { routes[0].Add(at); routes[0].Add(ear); }
        }
        else if (!grid) GuessRoute(ref geo, at);

        return geo;
    }

    /// <summary>A route that could not be measured: half again the straight line, around a corner.</summary>
    private static void GuessRoute(ref Geometry g, Vector3 at)
    {
        g.Routes = 1;
        g.RouteIsGuess = true;
        // A guessed route is 1.5 times the straight line, turning 90 degrees, 3 dB down and dulled
        // to 8 kHz. For 10 m straight it is 15 m.
        g.R0 = new RouteInfo { Length = g.Straight * 1.5f, Turn = 90, Arrival = at, DiffDb = 3f, DiffHz = 8000f };
    }

    /// <summary>Re-reads a source's distance settings when the game has changed them.</summary>
    private void Refresh(Sound snd, Emitter e)
    {
        var src = snd.Source;

        // The game set a rolloff mode of its own; that becomes the preset.
        if (snd.Shaped && src.rolloffMode != AudioRolloffMode.Custom) { snd.Mode = src.rolloffMode; snd.Shaped = false; }

        float max = src.maxDistance; snd.Min = src.minDistance;
        // Class depends on the range, so a changed max distance reclassifies.
        if (!Mathf.Approximately(max, snd.Max)) { snd.Max = max; Classify(snd, e); }
        if (!snd.ClassLogged) LogClass(snd, e);
    }

    /// <summary>The level a source's own rolloff gives at a distance from it.</summary>
    private static float Fade(Sound snd, float metres)
    {
        if (snd.IsVoice)
        {
            float full = Plugin.Settings.VoiceFullVolumeDistance.Value;
            // A voice is full up to the set distance, then falls as (full/metres)^falloff. With 2
            // m, a falloff of 1 and 8 m, that gives 0.25.
            return metres <= full ? 1f : Mathf.Pow(full / metres, Plugin.Settings.VoiceFalloff.Value);
        }
        // Keeps min above zero and max above min, so the divisions below stay finite.
        float min = Mathf.Max(0.01f, snd.Min), max = Mathf.Max(min + 0.01f, snd.Max);
        float level;
        switch (snd.Mode)
        {
            case AudioRolloffMode.Linear:
                level = Mathf.Clamp01((max - metres) / (max - min));
                break;
            case AudioRolloffMode.Custom:
                // Custom curves are read at distance over max, clamped to 0..1.
                level = snd.Curve != null ? Mathf.Clamp01(snd.Curve.Evaluate(Mathf.Clamp01(metres / max))) : 1f;
                break;
            default:
                // Logarithmic rolloff, min/d. With min 1 and 4 m it gives 0.25, and it holds at
                // min/max beyond max.
                level = min / Mathf.Clamp(metres, min, max);
                break;
        }
        // Quiet sounds also fade out over the last 20% of their range. With max 20, the level
        // halves at 18 m and reaches zero at 20 m.
        if (snd.Class == SoundClass.Quiet && Plugin.Settings.QuietFadeOut.Value && !snd.Door) level *= Mathf.Clamp01((max - metres) / (0.2f * max));
        return level;
    }

    /// <summary>
    /// Pans a sound toward where its loudest routes arrive, and sets how much of it is heard
    /// from there instead of from its own position.
    /// </summary>
    private void Aim(Emitter e, in Geometry g, Vector3 ear, float routeShare, float[] energy, bool started, float blend)
    {
        var cfg = Plugin.Settings;
        float strength = 0f, pan = e.Pan;
        if (cfg.Direction.Value && g.HasRoute && !g.RouteIsGuess && Listener != null && !e.IsDoor)
        {
            var earXf = Listener.transform;
            var toSound = e.At.position - ear;
            var heard = Heard(e, in g, ear, energy, cfg.DirectionCrossfadeDb.Value);
            if (toSound.sqrMagnitude > 0.0001f && heard.sqrMagnitude > 0.0001f)
            {
                float share = Mathf.Clamp01(routeShare) * cfg.DirectionStrength.Value;
                var aimed = Vector3.Lerp(toSound.normalized, heard.normalized, share);
                // The x of a direction in listener space runs from -1 on the left to 1 on the
                // right, and is used directly as the pan.
                float bearing = earXf.InverseTransformDirection(toSound.normalized).x;
                float heardFrom = aimed.sqrMagnitude > 0.0001f ? earXf.InverseTransformDirection(aimed.normalized).x : bearing;

                // The further the heard side is from the source's own, the more is moved there.
                strength = Mathf.InverseLerp(0.08f, 0.25f, Mathf.Abs(heardFrom - bearing));
                pan = heardFrom;
            }
        }

        e.Redirect = started ? strength : Mathf.Lerp(e.Redirect, strength, blend);
        // The pan snaps to its target while almost nothing is redirected, so it never glides in
        // from a stale side.
        e.Pan = started || e.Redirect < 0.01f ? pan : Mathf.Lerp(e.Pan, pan, blend);
        // A small leftover is cleared only once the target is zero, so a rising redirect is not
        // cut back.
        if (e.Redirect < 0.01f && strength == 0f) e.Redirect = 0;
    }

    private static Vector3 Heard(Emitter e, in Geometry g, Vector3 ear, float[] energy, float crossfadeDb)
    {
        // Picks the two routes with the most energy: a the loudest, b the runner-up, or -1 when
        // there is one route.
        int a = 0, b = -1;
        for (int k = 1; k < g.Routes; k++)
        {
            if (energy[k] > energy[a]) { b = a; a = k; }
            else if (b < 0 || energy[k] > energy[b]) b = k;
        }
        var v = Arrival(e, g.Route(a)) - ear;
        if (v.sqrMagnitude < 0.0001f) return v;

        v.Normalize();
        if (b < 0 || crossfadeDb <= 0 || energy[b] <= 0) return v;

        // Energies compared in dB. Twice the energy is a 3 dB gap.
        float gap = 10f * Mathf.Log10(energy[a] / energy[b]);
        if (gap >= crossfadeDb) return v;

        var w = Arrival(e, g.Route(b)) - ear;
        if (w.sqrMagnitude < 0.0001f) return v;

        // Half the bearing's weight on the runner-up once the two are level.
        float weight = 0.5f * (1f - gap / crossfadeDb);
        return (1 - weight) * v + weight * w.normalized;
    }

    /// <summary>Where one route is heard coming out of: its arrival point, else the source.</summary>
    private static Vector3 Arrival(Emitter e, in RouteInfo r) =>
        r.Straight ? e.At.position : r.Arrival;

    /// <summary>
    /// Takes what the game has written to a source since our last write as the game's own values.
    /// </summary>
    private static void ReadGame(Sound snd)
    {
        var src = snd.Source;
        // A value that differs from our last write was set by the game and becomes its own. A
        // negative or NaN write means we have not written yet.
        if (snd.WrittenVolume < 0 || Mathf.Abs(src.volume - snd.WrittenVolume) > 0.0001f) snd.GameVolume = src.volume;
        if (snd.WrittenBlend < 0 || Mathf.Abs(src.spatialBlend - snd.WrittenBlend) > 0.0001f) snd.GameBlend = src.spatialBlend;
        if (float.IsNaN(snd.WrittenPan) || Mathf.Abs(src.panStereo - snd.WrittenPan) > 0.0001f) snd.GamePan = src.panStereo;
    }

    /// <summary>Lets a source go back to what the game last set, keeping their shaping.</summary>
    private void Unredirect(Sound snd)
    {
        if (!snd.Redirected || snd.Source == null) return;
        snd.Redirected = false;
        // Whatever we wrote into the curve goes with it, so it is laid down again.
        snd.Applied = -1f;
        if (snd.Shaped) SetCurve(snd, snd.Volume);
        snd.Source.volume = snd.GameVolume;
        snd.Source.spatialBlend = snd.GameBlend;
        snd.Source.panStereo = snd.GamePan;
        snd.WrittenVolume = snd.WrittenBlend = -1f;
        snd.WrittenPan = float.NaN;
    }

    private void SetCurve(Sound snd, float height)
    {
        snd.Applied = height;
        // A flat curve at one height replaces distance attenuation with a constant, so the level
        // comes wholly from the model.
        _flat.MoveKey(0, new Keyframe(0f, height));
        _flat.MoveKey(1, new Keyframe(1f, height));
        snd.Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _flat);
    }

    /// <summary>
    /// The last write of the frame, so what we have redirected stays so, and sources that
    /// started playing since <see cref="Update"/> are heard at once.
    /// </summary>
    private void LateUpdate()
    {
        // Runs after the game's Update writes, so redirected volume, blend and pan are what is
        // heard this frame.
        foreach (var g in _redirected) WriteRedirect(g);

        if (!_shaping || Listener == null) return;
        var now = Time.unscaledTime;
        var ear = EarOverride ?? Listener.transform.position;
        float blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime / SmoothSeconds);
        bool view = ViewOn;
        foreach (var e in _emitters)
        {
            // Catches emitters that started after Update ran this frame, by the same test Hear
            // uses for playing.
            if (e.Go != null && !e.Held && !e.WasPlaying && !e.OwnBody)
            {
                bool playing = false;
                foreach (var g in e.Sounds) playing |= g.Source != null && g.Source.isPlaying
                    && (g.IsVoice || g.Source.spatialBlend > 0);
                if (playing) Hear(e, ear, now, blend, view);
            }
        }
    }

    /// <summary>
    /// Measures and shapes the emitter a source belongs to the moment it starts, before
    /// the next frame would reach it.
    /// </summary>
    public void HearNow(AudioSource src)
    {
        if (!_shaping || Listener == null || src == null) return;
        // A source not seen before is tracked first, so its emitter exists.
        if (_knownSources.Add(src.GetInstanceID())) Track(src, false);
        if (_byObject.TryGetValue(src.gameObject.GetInstanceID(), out var e) && !e.Held && !e.WasPlaying)
        {
            // A blend of 1 makes the first shaping immediate.
            Hear(e, EarOverride ?? Listener.transform.position, Time.unscaledTime, 1f, ViewOn);
        }
    }

    /// <summary>Writes the redirected volume, blend and pan back wherever the game has changed them.</summary>
    private static void WriteRedirect(Sound snd)
    {
        var src = snd.Source;
        if (src == null || !snd.Redirected) return;
        if (Mathf.Abs(src.volume - snd.WrittenVolume) > 0.0001f) src.volume = snd.WrittenVolume;
        if (Mathf.Abs(src.spatialBlend - snd.WrittenBlend) > 0.0001f) src.spatialBlend = snd.WrittenBlend;
        if (Mathf.Abs(src.panStereo - snd.WrittenPan) > 0.0001f) src.panStereo = snd.WrittenPan;
    }

    /// <summary>Sets one source's height off the game's own presets.</summary>
    private void Apply(Sound snd, Emitter e)
    {
        var src = snd.Source;
        if (!snd.Shaped)
        {
            snd.Shaped = true;
            snd.Applied = -1f;
            src.rolloffMode = AudioRolloffMode.Custom;
        }

        if (e.Redirect > 0)
        {
            if (!snd.Redirected) { snd.Redirected = true; snd.Applied = -1f; }
            // While redirected, the gain rides on the volume and the curve sits at 1. The blend
            // moves toward 2D by Redirect so the pan is heard: a redirect of 0.6 on a fully 3D
            // source leaves a blend of 0.4.
            snd.WrittenVolume = snd.GameVolume * snd.Volume;
            snd.WrittenBlend = snd.GameBlend * (1 - e.Redirect);
            snd.WrittenPan = Mathf.Clamp(e.Pan, -1f, 1f);

            if (!Mathf.Approximately(snd.Applied, 1f)) SetCurve(snd, 1f);
            WriteRedirect(snd);
            _redirected.Add(snd);
            return;
        }
        if (snd.Redirected) Unredirect(snd);

        float volume = snd.Volume;
        // The curve is rewritten only past a tolerance of 0.004 plus 1% of what is on it, which is
        // 0.009 at 0.5.
        if (snd.Applied >= 0 && Mathf.Abs(volume - snd.Applied) <= 0.004f + 0.01f * snd.Applied) return; // close enough to what is on it
        SetCurve(snd, volume);
    }

    private static void ApplyCutoff(Emitter e)
    {
        // At 19800 Hz or higher the filter is treated as open. It is switched off, and none is
        // added until a sound needs one.
        bool open = e.Cutoff >= 19800f;
        if (!e.LowPass)
        {
            if (open) return;
            e.LowPass = e.Go.GetComponent<AudioLowPassFilter>();
            if (!e.LowPass) e.LowPass = e.Go.AddComponent<AudioLowPassFilter>();
            e.LowPass.lowpassResonanceQ = 1f;
        }
        if (e.LowPass.enabled == open) e.LowPass.enabled = !open;
        // The cutoff is never set below 250 Hz.
        if (!open) e.LowPass.cutoffFrequency = Mathf.Max(SoundModel.MinHz, e.Cutoff);
    }

    private static void Restore(Emitter e)
    {
        foreach (var g in e.Sounds)
        {
            if (g.Source == null) continue;
            if (g.Redirected)
            {
                g.Redirected = false;
                g.Source.volume = g.GameVolume;
                g.Source.spatialBlend = g.GameBlend;
                g.Source.panStereo = g.GamePan;
                g.WrittenVolume = g.WrittenBlend = -1f;
                g.WrittenPan = float.NaN;
            }
            if (g.Shaped)
            {
                g.Shaped = false;
                g.Applied = -1f;
                // The game's curve is put back only when its own mode was custom.
                if (g.Mode == AudioRolloffMode.Custom && g.Curve != null)
                    g.Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, g.Curve);
                g.Source.rolloffMode = g.Mode;
            }
        }
        if (e.LowPass) e.LowPass.enabled = false;
        if (e.HighPass) e.HighPass.enabled = false;
        e.Far = 0;
        e.Redirect = 0;
        if (e.Echo) { e.Echo.Far = 0; e.Echo.Playing = false; }
        e.Cutoff = SoundModel.OpenHz;
        e.WasPlaying = false;
    }

    private static bool Clean(Emitter e)
    {
        if (e.LowPass && e.LowPass.enabled || e.HighPass && e.HighPass.enabled || e.Echo && e.Echo.Far > 0) return false;
        foreach (var g in e.Sounds) if (g.Shaped || g.Redirected) return false;
        return true;
    }

    private void StopShaping()
    {
        _shaping = false;
        _mask = 0;
        foreach (var e in _emitters)
        {
            if (e.Go == null) continue;
            // Released before Restore, so paused sources play again.
            if (e.Held) Release(e);
            Restore(e);
        }
        _playingEmitters = 0;
        DebugView.Hide();
    }

    private void Scan(float now)
    {
        foreach (var src in FindObjectsOfType<AudioSource>())
            if (_knownSources.Add(src.GetInstanceID())) Track(src, false);

        if (now < _nextVoiceScan) return;
        _nextVoiceScan = now + VoiceScanSeconds;

        // The set of seen ids is cut back to the sources still tracked.
        if (_knownSources.Count > 4000)
        {
            _knownSources.Clear();
            foreach (var e in _emitters)
                foreach (var g in e.Sounds) if (g.Source) _knownSources.Add(g.Source.GetInstanceID());
        }
        var streams = FindObjectsOfType<VoiceStream>();
        bool heardOwn = false;
        foreach (var stream in streams)
        {
            var fpc = stream.GetComponentInParent<FirstPersonController>();
            if (fpc == null) continue;
            // Our own stream is not shaped, but seeing it triggers the once-a-scene voice report.
            if (fpc.IsOwner) { heardOwn = true; continue; } // the local player's own stream
            var src = stream.outputSource;
            if (src && Track(src, true) != null)
                Plugin.Log.LogInfo($"Voice of '{fpc.name}' now propagates ({Describe(src)})");
        }

        if (heardOwn && !_voiceReportedThisScene)
        {
            _voiceReportedThisScene = true;
            ReportVoices(streams);
        }
    }

    /// <summary>Tracks and hears a source found playing elsewhere, before the next scan would.</summary>
    public static void Adopt(AudioSource src)
    {
        var r = Instance;
        if (r == null || !r._shaping || Listener == null || src == null) return;
        r.Track(src, false);
        // Counts toward the playing emitters when it is found playing.
        if (r._byObject.TryGetValue(src.gameObject.GetInstanceID(), out var e)
            && r.Hear(e, EarOverride ?? Listener.transform.position, Time.unscaledTime, 1f, ViewOn))
            r._playingEmitters++;
    }

    /// <summary>The 0..1 level this source is being heard at, whatever the route has done to it.</summary>
    public static float HeardVolume(AudioSource src)
    {
        var r = Instance;
        if (r == null || !r._shaping || src == null) return -1f;
        if (!r._byObject.TryGetValue(src.gameObject.GetInstanceID(), out var e)) return -1f;
        // -1 when the source is not being shaped or is not playing.
        foreach (var g in e.Sounds) if (g.Source == src && g.Playing) return Mathf.Clamp01(g.Volume);
        return -1f;
    }

    public Sound Track(AudioSource src, bool voice)
    {
        _knownSources.Add(src.GetInstanceID());

        var go = src.gameObject;
        if (!_byObject.TryGetValue(go.GetInstanceID(), out var e))
        {
            // A source under the game's sound manager, or on the listener itself, is never
            // an emitter; everything else becomes one.
            if (go.GetComponentInParent<SoundManager>() != null || go.GetComponent<AudioListener>() != null)
                return null;
            e = new Emitter { Go = go, Id = go.GetInstanceID(), At = go.transform, Name = go.name.Replace("(Clone)", ""),
                              IsDoor = go.GetComponentInParent<Door>() != null };
            _byObject[go.GetInstanceID()] = e;
            _emitters.Add(e);
        }

        var snd = e.Sounds.FirstOrDefault(x => x.Source == src);
        // A source already tracked is taken again only when it first becomes a voice. It is then
        // re-marked and reclassified below.
        if (snd != null) { if (snd.IsVoice || !voice) return null; } // already tracked; only a voice is taken again
        if (snd == null)
        {
            snd = new Sound
            {
                Source = src,
                Mode = src.rolloffMode,
                Min = src.minDistance,
                Max = src.maxDistance,
                GameVolume = src.volume,
                GameBlend = src.spatialBlend,
                GamePan = src.panStereo
            };
            // The game's own curve is kept, so Restore can put it back.
            if (snd.Mode == AudioRolloffMode.Custom) snd.Curve = src.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            e.Sounds.Add(snd);
        }

        snd.IsVoice = voice;
        snd.Door = e.IsDoor;
        Classify(snd, e);

        if (voice)
        {
            MakePositional(src);
            snd.GameBlend = 1f;
            // An echo is added only when the object has none.
            if (go.GetComponent<SoundEcho>() == null)
            {
                e.Echo = go.AddComponent<SoundEcho>();
                e.Echo.Init(src, SoundEcho.Kind.Voice);
            }
        }
        return snd;
    }

    /// <summary>Makes a voice fully positional, without doppler or spread.</summary>
    private static void MakePositional(AudioSource src)
    {
        src.spatialBlend = 1f;
        src.dopplerLevel = 0f;
        src.spread = 0f;
    }

    private void Classify(Sound snd, Emitter e)
    {
        var cfg = Plugin.Settings;
        if (snd.IsVoice)
        {
            snd.Class = SoundClass.Voice;
            snd.Why = "a voice";
            snd.ClassLogged = false;
            return;
        }

        string clip = snd.Source.clip == null ? "" : snd.Source.clip.name;
        string root = e.At.root.name;
        string hit;
        // QuietNames is checked first, so it wins over LoudNames.
        if ((hit = Named(cfg.QuietNames.Value, e.Name, root, clip)) != null)
        { snd.Class = SoundClass.Quiet; snd.Why = $"'{hit}' is in QuietNames"; }
        else if ((hit = Named(cfg.LoudNames.Value, e.Name, root, clip)) != null)
        { snd.Class = SoundClass.Loud; snd.Why = $"'{hit}' is in LoudNames"; }
        else
        {
            // Without a name rule, the range decides: at least LoudMinRange is loud.
            bool big = snd.Max >= cfg.LoudMinRange.Value;
            snd.Class = big ? SoundClass.Loud : SoundClass.Quiet;
            snd.Why = $"range {(big ? "at least" : "under")} LoudMinRange {cfg.LoudMinRange.Value:0.#} m";
        }
        snd.ClassLogged = false;
    }

    private void LogClass(Sound snd, Emitter e)
    {
        snd.ClassLogged = true;
        string key = $"{e.Name}|{snd.Class}|{snd.Mode}|{snd.Max:0}";
        // At most 400 distinct lines are logged, and each only once.
        if (_classLogged.Count >= 400 || !_classLogged.Add(key)) return;
        Plugin.Log.LogInfo($"Sound class: '{e.Name}' ({snd.Mode} rolloff, {snd.Min:0.#}-{snd.Max:0.#} m) is {Word(snd.Class)}: {snd.Why}");
    }

    private static string Named(string list, string name, string root, string clip)
    {
        if (string.IsNullOrWhiteSpace(list)) return null;
        foreach (var part in list.Split(','))
        {
            string p = part.Trim();
            // Case-insensitive substring match against the emitter, root or clip name. Returns the
            // first entry that hits.
            if (p.Length > 0 && (Has(name, p) || Has(root, p) || Has(clip, p))) return p;
        }
        return null;
    }

    private static bool Has(string text, string part) =>
        text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    public static string Word(SoundClass c) => c switch
    {
        SoundClass.Voice => "a voice (Floor)",
        SoundClass.Loud => "loud (Floor)",
        _ => "quiet (no Floor)"
    };
    private void StartGrid()
    {
        _gridStale = false;
        // A build still running is stopped and its grid cancelled before a new one starts.
        if (_gridBuild != null) { StopCoroutine(_gridBuild); _building?.Cancel(); }
        _gridBuild = null;
        _building = null;
        _search.Reset();

        // The grid is keyed to every loaded scene.
        var names = new List<string>();
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            names.Add(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).name);

        var grid = new NavGrid();
        // The grid's key comes from every loaded scene name, joined with '+'.
        if (!grid.Measure(string.Join("+", names), Plugin.Settings.CellSize.Value))
        {
            _grid = null;
            Plugin.Log.LogInfo("Route grid: no level colliders in this scene; sounds use their straight lines");
            return;
        }
        // A cached grid for the same scene set is reused only if it finished building.
        if (_gridCache.TryGetValue(grid.Key, out var same) && same.Ready)
        {
            _grid = same;
            Plugin.Log.LogInfo($"Route grid for {names[^1]}: reused ({same.Stats})");
            return;
        }
        _grid = grid;
        _building = grid;
        _gridBuild = StartCoroutine(BuildGrid(grid));
    }

    private IEnumerator BuildGrid(NavGrid grid)
    {
        yield return grid.Build();
        _gridBuild = null;
        _building = null;
        // A cancelled or failed build is not cached.
        if (!grid.Ready) yield break;
        // The cache is held to 12 grids by emptying it.
        if (_gridCache.Count >= 12) _gridCache.Clear();
        _gridCache[grid.Key] = grid;
        Plugin.Log.LogInfo($"Route grid for {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}: {grid.Stats}");
    }

    private static AudioListener FindListener()
    {
        var cam = Camera.main;
        var onCam = cam != null ? cam.GetComponentInChildren<AudioListener>() : null;
        // Prefers the main camera's listener, then any active one.
        return onCam != null && onCam.isActiveAndEnabled
            ? onCam
            : FindObjectsOfType<AudioListener>().FirstOrDefault(l => l.isActiveAndEnabled);
    }

    private static void ReportVoices(VoiceStream[] streams)
    {
        var cam = Camera.main;
        var sb = new StringBuilder("Voice setup in this scene (Camera.main: " +
            (cam != null ? Path(cam.transform) : "none") + ", listener: " +
            (Listener != null ? Path(Listener.transform) : "none") + "):");
        foreach (var s in streams)
        {
            var fpc = s.GetComponentInParent<FirstPersonController>();
            string who = fpc != null ? (fpc.IsOwner ? "local player" : "remote player") : "not a player";
            sb.Append($"\n  stream {Path(s.transform)} [{who}] -> {Describe(s.outputSource)}");
        }
        foreach (var r in FindObjectsOfType<VoiceRecorder>())
        {
            var ev = r.evtVoiceStream;
            int n = ev != null ? ev.GetPersistentEventCount() : 0;
            var targets = Enumerable.Range(0, n)
                .Select(i => $"{((object)ev.GetPersistentTarget(i))?.GetType().Name}.{ev.GetPersistentMethodName(i)}");
            sb.Append($"\n  recorder {Path(r.transform)} enabled={r.isActiveAndEnabled} " +
                      $"recording={r.IsRecording} sends to [{string.Join(", ", targets)}]");
        }
        Plugin.Log.LogInfo(sb.ToString());
    }

    public static string Describe(AudioSource s)
    {
        if (s == null) return "no AudioSource";
        int count = s.GetComponents<AudioSource>().Length;
        return $"source on '{Path(s.transform)}', {count} AudioSource(s) on it, spatialBlend={s.spatialBlend:0.##}, " +
               $"rolloff={s.rolloffMode}, min={s.minDistance:0.#} max={s.maxDistance:0.#}, volume={s.volume:0.##}, " +
               $"mute={s.mute}, mixer={(s.outputAudioMixerGroup != null ? s.outputAudioMixerGroup.name : "none")}";
    }

    public static string Path(Transform t)
    {
        var sb = new StringBuilder(t.name);
        for (var p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
        return sb.ToString();
    }

    public static string Line(Emitter e)
    {
        var g = e.Geo;
        Sound best = null;
        // The line describes the loudest playing source.
        foreach (var s in e.Sounds) if (s.Playing && (best == null || s.Volume > best.Volume)) best = s;

        var routes = new StringBuilder();
        for (int i = 0; i < g.Routes; i++)
        {
            var rt = g.Route(i);
            routes.Append(i == 0 ? "Route " : " + ");
            routes.Append(rt.Straight
                ? $"straight {rt.Length:0.0} m"
                : $"{rt.Length:0.0} m turn {rt.Turn:0} deg detour {rt.Detour:0.00} m (-{rt.DiffDb:0.0} dB, {rt.DiffHz:0} Hz)");
            if (rt.Links > 0) routes.Append($" via {rt.Links} link{(rt.Links > 1 ? "s" : "")}");
            if (rt.ShutDoors > 0) routes.Append($" shut doors {rt.ShutDoors}");
        }
        if (g.RouteIsGuess) routes.Append(" (guessed: grid not ready, or past its edge)");
        string route = g.HasRoute ? routes.ToString() : "no Route";
        string walls = g.Walls == 0
            ? "no walls"
            : $"walls {g.Walls} / {g.WallMetres:0.00} m";
        string kind = best == null ? "?" : best.Class.ToString().ToLowerInvariant();
        string fade = best == null ? "" : $", own fade {Fade(best, g.HasRoute ? g.R0.Length : g.Straight):0.000}";

        var cut = new StringBuilder();
        // WallSpans holds start and end pairs along the line.
        for (int i = 0; i + 1 < e.WallSpans.Count && g.Walls > 0; i += 2) cut.Append($"{(i == 0 ? " at " : ", ")}{e.WallSpans[i]:0.00}-{e.WallSpans[i + 1]:0.00}");

        return $"'{e.Name}' [{kind}] straight {g.Straight:0.0} m, {route}, {walls}{cut}{fade} -> " +
               $"volume {e.Loudest:0.000}, cutoff {e.Cutoff:0} Hz" +
               (SoundLinks.DimensionMuffle(e.Go, out float otherHz) < 1f ? $", other dimension (muffled to {otherHz:0} Hz)" : "") +
               (e.Held ? ", held back (travel time)" : "") +
               (e.Echo && e.Echo.Wet > 0.01f ? $", room echo {e.Echo.Wet:0.00} decay {e.Echo.DecaySeconds:0.0} s" : "") +
               (e.Redirect > 0 ? $", heard from corner {e.Redirect:0.00} pan {e.Pan:0.00}" : "") +
               (e.Far > 0 ? $", far {e.Far:0.00} echo {(e.Echo ? e.Echo.FarWet : 0):0.00}" +
               (e.HighPass && e.HighPass.enabled ? $" thin {e.HighPass.cutoffFrequency:0} Hz" : "") : "");
    }

    private void LogSounds()
    {
        int lines = 0;
        foreach (var e in _emitters)
        {
            // At most 16 lines each time.
            if (e.WasPlaying && !e.OwnBody && ++lines <= 16) Plugin.Log.LogInfo("Sound " + Line(e));
        }
    }
}
