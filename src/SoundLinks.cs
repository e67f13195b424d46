using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SoundPropagation;

/// <summary>
/// Ways for sound to jump across the map: teleporters, rescanned every few seconds, and portals when Portal Gun is installed.
/// </summary>
internal sealed class SoundLinks
{
    private const float RefreshSeconds = 0.25f;
    private const float TeleporterScanSeconds = 2f;
    // A sound leaves a portal by its mouth, not by its middle.
    private const float PortalMouth = 0.6f;
    // A large teleporter trigger is cut down to the cells nearest its centre.
    private const int MaxTeleporterCells = 48;

    /// <summary>
    /// Never null, and an empty array when there is nothing to link.
    /// </summary>
    public Link[] Current { get; private set; } = new Link[0];
    public int Portals => _portalCount;
    public int Teleporters => _teleporters.Count;
    public bool PortalGunFound => _portals != null;

    private static System.Func<List<Vector3>, int> _portals;
    private static bool _portalApiLooked;

    private NavGrid _grid;
    private float _nextRefresh, _nextTeleporterScan;
    private readonly List<Vector3> _poses = new();
    private readonly List<Link> _teleporters = new();
    private readonly List<Link> _all = new();
    private int _portalCount;

    public void Reset()
    {
        _grid = null;
        _teleporters.Clear();
        Current = new Link[0];
        _nextTeleporterScan = 0;
    }

    /// <summary>The other end of every way out of this map, as grid cells, refreshed every <see cref="RefreshSeconds"/> and at once for a new grid.</summary>
    public void Update(NavGrid grid, float now)
    {
        // Without a ready grid there are no links, since every link is given in cells of that
        // grid.
        if (grid == null || !grid.Ready) { if (Current.Length > 0) Current = new Link[0]; return; }

        // Cells are indices into one grid, so a new grid drops the old teleporters and forces a
        // rescan and a refresh now, before Current is read with the old grid's cells.
        if (grid != _grid)
        {
            _grid = grid;
            _teleporters.Clear();
            _nextTeleporterScan = 0;
            _nextRefresh = 0;
        }

        if (now < _nextRefresh) return;
        _nextRefresh = now + RefreshSeconds;

        if (now >= _nextTeleporterScan)
        {
            _nextTeleporterScan = now + TeleporterScanSeconds;
            ScanTeleporters(grid);
        }

        _all.Clear();
        _all.AddRange(_teleporters);
        _portalCount = 0;
        if (Plugin.Settings.Portals.Value && PortalApi() != null)
        {
            _portals(_poses);
            // Poses come in fours: entry point, an offset from it, exit point, and an offset from
            // that. Each offset is scaled by 0.6. A trailing group of fewer than four is skipped.
            for (var i = 0; i + 3 < _poses.Count; i += 4)
            {
                var entry = MouthCell(grid, _poses[i] + _poses[i + 1] * PortalMouth);
                var exit = MouthCell(grid, _poses[i + 2] + _poses[i + 3] * PortalMouth);
                // A portal end with no open cell near it drops that pair.
                if (entry < 0 || exit < 0) continue;
                _all.Add(new Link { Entries = new[] { entry }, Exit = exit, From = _poses[i], To = _poses[i + 2], Name = "Portal" });
                _portalCount++;
            }
        }

        // Current keeps its old array while every exit and entry cell matches, so a new array
        // means the cells changed; From, To and Name are not compared. _all is copied, so it can
        // be cleared on the next refresh.
        if (!Same(_all, Current)) Current = _all.ToArray();
    }

    private static bool Same(List<Link> now, Link[] before)
    {
        if (now.Count != before.Length) return false;
        for (var i = 0; i < now.Count; i++)
        {
            if (now[i].Exit != before[i].Exit || now[i].Entries.Length != before[i].Entries.Length) return false;
            for (var j = 0; j < now[i].Entries.Length; j++) if (now[i].Entries[j] != before[i].Entries[j]) return false;
        }
        return true;
    }

    public static bool PortalGunInstalled => PortalApi() != null;

    /// <summary>Portal Gun's list of linked portal ends, when it is installed — looked up once by reflection.</summary>
    private static System.Func<List<Vector3>, int> PortalApi()
    {
        // Looked up once, and LookForPortalGunAgain clears the flag only while nothing was found.
        if (_portalApiLooked) return _portals;
        _portalApiLooked = true;
        try
        {
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = asm.GetType("PortalGun.SoundLinks", false);
                var method = type?.GetMethod("Get", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(List<Vector3>) }, null);
                // Only a public static method taking a List<Vector3> and returning int is taken,
                // and the first assembly that has one wins.
                if (method == null || method.ReturnType != typeof(int)) continue;
                _portals = (System.Func<List<Vector3>, int>)System.Delegate.CreateDelegate(typeof(System.Func<List<Vector3>, int>), method);
                Plugin.Log.LogInfo("Portal Gun found: sound goes through Linked Portals");
                break;
            }
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogInfo($"Portal Gun's sound links could not be read: {exception.Message}");
        }
        return _portals;
    }

    /// <summary>Looks for Portal Gun again — the game can finish loading it after this plugin.</summary>
    public static void LookForPortalGunAgain()
    {
        // A delegate already found is kept, and only a failed lookup is tried again.
        if (_portals == null) _portalApiLooked = false;
        if (_muffle == null) _muffleLooked = false;
    }

    private static MuffleApi _muffle;
    private static bool _muffleLooked;

    /// <summary>Portal Gun's answer to how much of the source's sound makes it through — 1 when nothing muffles it.</summary>
    public static float DimensionMuffle(GameObject source, out float cutoffHz)
    {
        // Full range unless Portal Gun reports muffling.
        cutoffHz = SoundModel.OpenHz;
        if (!_muffleLooked)
        {
            _muffleLooked = true;
            try
            {
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    var type = asm.GetType("PortalGun.SoundLinks", false);
                    var method = type?.GetMethod("Muffle", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(GameObject), typeof(float).MakeByRefType() }, null);
                    if (method == null || method.ReturnType != typeof(float)) continue;
                    _muffle = (MuffleApi)System.Delegate.CreateDelegate(typeof(MuffleApi), method);
                    Plugin.Log.LogInfo("Portal Gun found: sounds from the other dimension are muffled");
                    break;
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogInfo($"Portal Gun's dimension muffling could not be read: {exception.Message}");
            }
        }
        // A null source is heard in full.
        if (_muffle == null || source == null) return 1f;
        var volume = _muffle(source, out var hz);
        // The cut-off is only lowered, and only when the volume is also reduced.
        if (volume < 1f) cutoffHz = Mathf.Min(cutoffHz, hz);
        return volume;
    }

    private void ScanTeleporters(NavGrid grid)
    {
        _teleporters.Clear();
        var cells = new List<int>();
        foreach (var teleporter in Object.FindObjectsOfType<Teleporter>())
        {
            if (!teleporter || !teleporter.isActiveAndEnabled || !teleporter.teleportPoint) continue;

            Collider trigger = null;
            foreach (var c in teleporter.GetComponents<Collider>())
            {
                // The first enabled trigger collider is the teleporter's area, and a teleporter
                // without one is skipped.
                if (c.isTrigger && c.enabled) { trigger = c; break; }
            }
            if (!trigger) continue;
            // The exit is looked up one metre above the teleport point.
            var exit = MouthCell(grid, teleporter.teleportPoint.position + Vector3.up);
            if (exit < 0) continue;

            cells.Clear();
            var b = trigger.bounds;
            b.Expand(grid.Cell); // the trigger plus a margin, so cells at its edge are not missed
            // These are the bounds in cell units. Flooring gives the cell range, with both ends
            // included.
            var lo = (b.min - grid.Origin) / grid.Cell;
            var hi = (b.max - grid.Origin) / grid.Cell;
            for (var y = Mathf.FloorToInt(lo.y); y <= Mathf.FloorToInt(hi.y); y++)
            for (var z = Mathf.FloorToInt(lo.z); z <= Mathf.FloorToInt(hi.z); z++)
            for (var x = Mathf.FloorToInt(lo.x); x <= Mathf.FloorToInt(hi.x); x++)
            {
                if (!grid.Inside(x, y, z)) continue;
                var cell = grid.Index(x, y, z);
                if (grid.Open[cell] == 0) continue;
                // A cell counts only if it is open and its centre lies in the widened bounds.
                if (b.Contains(grid.Centre(cell))) cells.Add(cell);
            }
            // A trigger too thin to hold any cell centre falls back to the open cell nearest its
            // middle.
            if (cells.Count == 0)
            {
                var centre = MouthCell(grid, b.center);
                if (centre >= 0) cells.Add(centre);
            }
            if (cells.Count == 0) continue;

            var near = b.center;
            // Sorted nearest first, so the cut below keeps the 48 cells closest to the centre.
            cells.Sort((p, q) => (grid.Centre(p) - near).sqrMagnitude.CompareTo((grid.Centre(q) - near).sqrMagnitude));
            if (cells.Count > MaxTeleporterCells) cells.RemoveRange(MaxTeleporterCells, cells.Count - MaxTeleporterCells);

            _teleporters.Add(new Link
            {
                Entries = cells.ToArray(),
                Exit = exit,
                From = b.center,
                To = teleporter.teleportPoint.position,
                Name = "Teleporter " + teleporter.name,
            });
        }
    }

    /// <summary>The nearest open cell to a point — a portal end or a teleporter's middle may not be in an open cell itself.</summary>
    private static int MouthCell(NavGrid grid, Vector3 p)
    {
        var g = (p - grid.Origin) / grid.Cell;
        var x = Mathf.FloorToInt(g.x);
        var y = Mathf.FloorToInt(g.y);
        var z = Mathf.FloorToInt(g.z);
        // The cell holding the point wins without a search when it is open.
        if (grid.Inside(x, y, z) && grid.Open[grid.Index(x, y, z)] != 0) return grid.Index(x, y, z);

        var near = new int[8];
        // Otherwise the nearest open cell among those Around returns is taken, or -1 when none of
        // them is open.
        var n = grid.Around(p, near);
        var best = -1;
        var bestAt = float.MaxValue;
        for (var i = 0; i < n; i++)
        {
            if (grid.Open[near[i]] == 0) continue;
            var d = (grid.Centre(near[i]) - p).sqrMagnitude;
            if (d >= bestAt) continue;
            bestAt = d;
            best = near[i];
        }
        return best;
    }

    private delegate float MuffleApi(GameObject source, out float cutoffHz);
}
