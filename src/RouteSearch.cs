/*
 * Runs a Dijkstra search over grid cells on a background thread, starting from the cells around
 * the listener, and turns the results into up to three sound routes when asked. Request copies a
 * job into the _job fields and wakes the worker. Work fills the back Set with one or more distance
 * fields, then swaps it to the front under _swap, and TryRoutes reads the front set under the same
 * lock. Besides the main field, a search can ignore links, start only from link entries, or block
 * cells around remembered openings, so alternative routes appear. Each route is walked back from
 * the sound, pulled taut, measured for length and corner loss, and filtered by Keep, while the
 * places routes arrived through are remembered for a few seconds and fed into the next Request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace SoundPropagation
{
    /// <summary>
    /// Searches the walkable grid outward from the listener on a background
    /// thread and reads back the routes a sound can take to reach the
    /// listener, telling a sound heard in a straight line apart from one that
    /// came round corners, the latter arriving from where it came out into
    /// the listener's space.
    /// </summary>
    internal sealed class RouteSearch
    {
        // A turn of a few degrees has no measurable diffraction behind it.
        private const float MinTurnDegrees = 6f;

        /// <summary>
        /// Upper bound on routes handed out: TryRoutes clamps the MaxRoutes setting to 1 through
        /// this value, so a setting of 5 gives 3.
        /// </summary>
        public const int MaxRoutes = 3;

        /// <summary>
        /// At most this many remembered openings get a blocked search each, and at most MaxPairs
        /// pairs of them are blocked together; these counts fix the field layout below.
        /// </summary>
        private const int MaxOpenings = 3;
        private const int MaxPairs = 2;

        // How long a place a sound came out at keeps getting its own search.
        private const float OpeningSeconds = 3f;

        // Cells this close to the listener are never blocked.
        private const float KeepNearEar = 1.5f;

        // Indices into a set's fields.
        private const int Main = 0;
        private const int NoLinks = 1;
        private const int LinkOnly = 2;
        /// <summary>
        /// Blocked + i for opening i uses fields 3 to 5, since MaxOpenings is 3, and Paired + p
        /// uses fields 6 and 7, since MaxPairs is 2, which is why FieldCount is 8.
        /// </summary>
        private const int Blocked = 3;
        private const int Paired = 6;
        private const int FieldCount = 8;

        /// <summary>
        /// Whether _front holds a finished search that readers may use. It is set on each swap and
        /// cleared by Reset or by the third request in a row that finds no start cell.
        /// </summary>
        private bool _frontValid;

        // ---- background thread ------------------------------------------
        //
        // Each search is built into _back and swapped with _front once it
        // completes, so readers never touch a set that is still being filled.

        private readonly Thread _thread;
        /// <summary>
        /// True from the moment Request hands over a job until Work finishes it, even if it threw.
        /// While it is set, Request returns at once, so the _job fields are not overwritten
        /// mid-search; it is volatile because the worker writes it and the requesting thread reads
        /// it.
        /// </summary>
        private volatile bool _busy;
        private NavGrid _jobGrid;
        private Vector3 _jobListener;
        private float _jobMaxLength;
        private DoorLinks _jobDoors;
        /// <summary>
        /// Private copy of the door states, so the caller's own array may change while the search
        /// runs.
        /// </summary>
        private bool[] _jobClosed;
        private float _jobDoorPenalty;

        // Where to start the search from, each in the clear from the listener.
        private readonly int[] _jobStartCells = new int[8];
        /// <summary>
        /// Sized to match _around, which the start cells are drawn from. Each distance is the
        /// straight line from the listener to the cell centre and becomes that cell's starting
        /// cost.
        /// </summary>
        private readonly float[] _jobStartDist = new float[8];
        private int _jobStarts;

        /// <summary>
        /// Each link joins one exit cell to a list of entry cells at no cost.
        /// </summary>
        private Link[] _jobLinks;

        /// <summary>
        /// Whether the extra fields (without links, only through links, blocked openings and pairs)
        /// are searched as well as the main one.
        /// </summary>
        private bool _jobSeveral;

        // Where else a sound might have come out into the room. Copied from the
        // main thread when the search is started.
        private float _jobSep;
        private readonly Vector3[] _jobOpenings = new Vector3[MaxOpenings];
        private int _jobOpeningCount;
        /// <summary>
        /// Each pair holds two distinct indices into _jobOpenings.
        /// </summary>
        private readonly int[] _jobPairA = new int[MaxPairs];
        private readonly int[] _jobPairB = new int[MaxPairs];
        private int _jobPairCount;

        // A binary heap of cells keyed by their distance in metres.
        private int _heapCount;
        /// <summary>
        /// Grows by doubling in Push and never shrinks; _heapKey[i] and _heapCell[i] always move
        /// together.
        /// </summary>
        private float[] _heapKey = new float[4096];
        private int[] _heapCell = new int[4096];

        /// <summary>
        /// Cells blocked around an opening for the current search. Stamped
        /// rather than cleared between searches.
        /// </summary>
        private int[] _block;
        /// <summary>
        /// Current stamp: a cell is blocked for a run only when _block[i] equals this value, so
        /// raising it unblocks everything at once.
        /// </summary>
        private int _blockGen;

        /// <summary>
        /// The closed state of doors, copied so it can be read while the
        /// front set is swapped.
        /// </summary>
        private bool[] _closedCopy;

        /// <summary>
        /// Consecutive requests that found no start cell in the clear.
        /// </summary>
        private int _noStart;

        /// <summary>
        /// One distance field from one Dijkstra run. Per cell, Dist is the cost in metres and Next
        /// is the cell one step closer to the listener, or -1 at a start cell. Jump equals Gen when
        /// that step crosses a link, and Stamp equals Gen when the cell was reached in the latest
        /// run; cells with an older stamp are stale and ignored.
        /// </summary>
        private sealed class Field
        {
            public float[] Dist;
            public int[] Next;
            public int[] Stamp;
            public int[] Jump;
            public int Gen;
            public bool Used;
            /// <summary>
            /// The field to continue in after a link step: the field itself, except in the
            /// link-only run, which continues into the main field.
            /// </summary>
            public Field After;
            public int Reached;

            public void Fit(NavGrid grid)
            {
                // The arrays are kept while the grid's cell count is unchanged. Reallocating
                // resets Gen, and Run raises Gen before using it, so the zeros in fresh Stamp
                // arrays never match a live stamp.
                if (Dist != null && Dist.Length == grid.Count) return;
                Dist = new float[grid.Count];
                Next = new int[grid.Count];
                Stamp = new int[grid.Count];
                Jump = new int[grid.Count];
                Gen = 0;
            }
        }

        /// <summary>
        /// Everything a reader needs from one finished search: the grid, the listener, a copy of
        /// the door states, all the fields, and the openings and pairs the blocked fields were
        /// built for. Two sets alternate as front and back.
        /// </summary>
        private sealed class Set
        {
            public NavGrid Grid;
            public readonly Field[] Fields = new Field[FieldCount];
            public Vector3 Listener;
            public DoorLinks Doors;
            public bool[] Closed;
            public float Millis;
            public int Reached;

            public readonly Vector3[] Openings = new Vector3[MaxOpenings];
            public int OpeningCount;
            public int PairCount;
            public readonly int[] PairA = new int[MaxPairs];
            public readonly int[] PairB = new int[MaxPairs];

            public Set()
            {
                for (int i = 0; i < FieldCount; i++) Fields[i] = new Field();
            }
        }

        /// <summary>
        /// Signalled by Request once a job is ready; because it resets automatically, each Set
        /// wakes the worker for one search.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Guards _front, _frontValid and the swap; the worker's swap and every reader take it.
        /// </summary>
        private readonly object _swap = new object();
        private Set _front = new Set();
        private Set _back = new Set();

        // Places a sound came out at, remembered with when they stop being
        // searched from.
        private readonly List<Vector3> _seenAt = new List<Vector3>();
        /// <summary>
        /// Parallel to _seenAt, holding the unscaled time at which each entry expires; the pair
        /// lists are parallel in the same way.
        /// </summary>
        private readonly List<float> _seenUntil = new List<float>();
        private readonly List<Vector3> _pairSeenA = new List<Vector3>();
        private readonly List<Vector3> _pairSeenB = new List<Vector3>();
        private readonly List<float> _pairSeenUntil = new List<float>();

        // Exits, with pooled lists so they are not allocated fresh every search.
        private readonly Dictionary<int, List<int>> _exits = new Dictionary<int, List<int>>();
        /// <summary>
        /// Keyed by exit cell, listing every entry cell any link out of that cell leads to; rebuilt
        /// for each search with lists reused from _listPool.
        /// </summary>
        private readonly Stack<List<int>> _listPool = new Stack<List<int>>();
        private readonly List<Vector3> _chain = new List<Vector3>(256);
        /// <summary>
        /// Indices in _chain after which the route crosses a link.
        /// </summary>
        private readonly List<int> _chainJumps = new List<int>(4);
        /// <summary>
        /// Up to eight cells around a point, filled by grid.Join; Read overwrites the entries it
        /// has tried with -1.
        /// </summary>
        private readonly int[] _around = new int[8];

        // Buffers for straightening a route against the level.
        private readonly List<Vector3> _seg = new List<Vector3>(256);
        private readonly List<Vector3> _segA = new List<Vector3>(64);
        private readonly List<Vector3> _segB = new List<Vector3>(64);
        private readonly List<Vector3> _pulled = new List<Vector3>(64);
        /// <summary>
        /// The last index in _pulled of each segment that ends at a link.
        /// </summary>
        private readonly List<int> _pulledJumps = new List<int>(4);

        /// <summary>
        /// At most four candidates are read per call (main, the links variant, one blocked and one
        /// paired), so five slots always suffice.
        /// </summary>
        private readonly RouteInfo[] _cand = new RouteInfo[5];

        private readonly List<Vector3>[] _candPoints;
        private readonly int[] _order = new int[5];
        /// <summary>
        /// Sorts candidate indices in _order by route length, so the candidates themselves never
        /// move.
        /// </summary>
        private readonly IComparer<int> _byLength;

        public RouteSearch()
        {
            _candPoints = new List<Vector3>[5];
            for (int i = 0; i < _candPoints.Length; i++) _candPoints[i] = new List<Vector3>();

            _byLength = Comparer<int>.Create((a, b) => _cand[a].Length.CompareTo(_cand[b].Length));
            // The worker runs for the object's whole lifetime; as a background thread it does not
            // keep the process alive.
            _thread = new Thread(Work)
            {
                IsBackground = true,
                Name = "SoundPropagation routes",
                Priority = System.Threading.ThreadPriority.BelowNormal,
            };
            _thread.Start();
        }

        /// <summary>
        /// Copied from the front set by TryRoutes, and only when the front set holds a search over
        /// the grid being asked about.
        /// </summary>
        public float LastSearchMillis { get; private set; }
        public int LastReached { get; private set; }
        public int LastOpeningCount { get; private set; }
        public int LastPairCount { get; private set; }

        public void Reset()
        {
            // Readers see no routes until the next swap; a search that is already running still
            // swaps in when it ends.
            lock (_swap) { _frontValid = false; }
            _seenAt.Clear(); _seenUntil.Clear();
            _pairSeenA.Clear(); _pairSeenB.Clear(); _pairSeenUntil.Clear();
        }

        public void Request(NavGrid grid, Vector3 listener, float maxLength, DoorLinks doors, bool[] closed, float doorPenalty,
            Link[] links, bool several, float separation)
        {
            // One search at a time: a call made while the worker is busy is dropped, not queued.
            if (_busy || grid == null || !grid.Ready) return;

            // The start cells are those around the listener with an unobstructed line to it, so
            // the search does not begin on the far side of a wall.
            int around = grid.Join(listener, _around);
            int starts = 0;
            for (int i = 0; i < around; i++)
            {
                Vector3 c = grid.Centre(_around[i]);
                if (!LevelRays.Clear(listener, c)) continue;
                _jobStartCells[starts] = _around[i];
                _jobStartDist[starts++] = Vector3.Distance(listener, c);
            }

            // A first or second miss keeps serving the last finished search; the third consecutive
            // miss marks it invalid.
            if (starts == 0) { if (++_noStart >= 3) { lock (_swap) _frontValid = false; } return; }
            _noStart = 0;

            _jobGrid = grid;
            _jobListener = listener;
            _jobMaxLength = maxLength;
            // Doors are used only if they were built for this same grid and states were given;
            // otherwise the search runs as if there were no doors.
            _jobDoors = doors != null && doors.Grid == grid && closed != null ? doors : null;
            if (_jobDoors != null)
            {
                if (_jobClosed == null || _jobClosed.Length != closed.Length) _jobClosed = new bool[closed.Length];
                Array.Copy(closed, _jobClosed, closed.Length);
            }
            _jobDoorPenalty = doorPenalty;
            _jobStarts = starts;
            _jobLinks = links;
            _jobSeveral = several;
            _jobSep = separation;

            // Runs on the requesting side because it reads and prunes the lists that Note and
            // NotePair fill from TryRoutes.
            PickOpenings(separation);

            // _busy is set before the wake, so the worker never runs while it reads false and a
            // second Request cannot start in between.
            _busy = true;
            _wake.Set();
        }

        private void PickOpenings(float sep)
        {
            // Expired entries are dropped first, walking backwards so that RemoveAt does not shift
            // items not yet visited.
            float unscaled = Time.unscaledTime;
            for (int i = _seenAt.Count - 1; i >= 0; i--)
                if (_seenUntil[i] < unscaled) { _seenAt.RemoveAt(i); _seenUntil.RemoveAt(i); }
            for (int i = _pairSeenA.Count - 1; i >= 0; i--)
                if (_pairSeenUntil[i] < unscaled)
                {
                    _pairSeenA.RemoveAt(i); _pairSeenB.RemoveAt(i); _pairSeenUntil.RemoveAt(i);
                }

            _jobOpeningCount = 0;
            _jobPairCount = 0;
            if (!_jobSeveral) return;

            // Newest first.
            for (int i = _seenAt.Count - 1; i >= 0 && _jobOpeningCount < MaxOpenings; i--)
            {
                // An entry within sep of one already picked is skipped, so three notes of nearly
                // the same place take one slot, not three.
                if (Nearest(_jobOpenings, _jobOpeningCount, _seenAt[i], sep) < 0)
                    _jobOpenings[_jobOpeningCount++] = _seenAt[i];
            }

            // Only pairs both of whose ends were picked as openings.
            for (int i = _pairSeenA.Count - 1; i >= 0 && _jobPairCount < MaxPairs; i--)
            {
                // Each end maps to the nearest picked opening within sep. Both ends on the same
                // opening make no pair, and a pair found in either order counts once.
                int a = Nearest(_jobOpenings, _jobOpeningCount, _pairSeenA[i], sep);
                int b = Nearest(_jobOpenings, _jobOpeningCount, _pairSeenB[i], sep);
                if (a < 0 || b < 0 || a == b) continue;

                bool dup = false;
                for (int p = 0; p < _jobPairCount; p++)
                    dup |= (_jobPairA[p] == a && _jobPairB[p] == b) || (_jobPairA[p] == b && _jobPairB[p] == a);
                if (dup) continue;

                _jobPairA[_jobPairCount] = a; _jobPairB[_jobPairCount] = b; _jobPairCount++;
            }
        }

        private static int Nearest(Vector3[] points, int count, Vector3 at, float within)
        {
            // Returns the index of the closest of the first count points strictly within `within`
            // of `at`, or -1, comparing squared distances. With within 2, a point 1.9 away matches
            // and one exactly 2 away does not.
            int found = -1;
            float best = within * within;
            for (int i = 0; i < count; i++)
            {
                float d = (points[i] - at).sqrMagnitude;
                if (d < best) { best = d; found = i; }
            }
            return found;
        }

        private void Note(Vector3 at, float sep)
        {
            float until = Time.unscaledTime + OpeningSeconds;
            // Noting a place within sep of an existing entry removes that entry and appends the
            // new one, moving it to the newest end with a fresh three-second expiry.
            for (int i = 0; i < _seenAt.Count; i++)
                if ((_seenAt[i] - at).sqrMagnitude < sep * sep)
                {
                    _seenAt.RemoveAt(i); _seenUntil.RemoveAt(i);
                    break;
                }
            // Once the list holds 32 entries, the oldest is dropped to make room.
            if (_seenAt.Count >= 32) { _seenAt.RemoveAt(0); _seenUntil.RemoveAt(0); }
            _seenAt.Add(at); _seenUntil.Add(until);
        }

        private void NotePair(Vector3 a, Vector3 b, float sep)
        {
            float until = Time.unscaledTime + OpeningSeconds;
            // Ends are matched in order: an old (A, B) is replaced by a new (a, b) only when a is
            // near A and b is near B.
            for (int i = 0; i < _pairSeenA.Count; i++)
                if ((_pairSeenA[i] - a).sqrMagnitude < sep * sep && (_pairSeenB[i] - b).sqrMagnitude < sep * sep)
                {
                    _pairSeenA.RemoveAt(i); _pairSeenB.RemoveAt(i); _pairSeenUntil.RemoveAt(i);
                    break;
                }
            // Capped at 16 entries, with the oldest dropped first.
            if (_pairSeenA.Count >= 16) { _pairSeenA.RemoveAt(0); _pairSeenB.RemoveAt(0); _pairSeenUntil.RemoveAt(0); }
            _pairSeenA.Add(a); _pairSeenB.Add(b); _pairSeenUntil.Add(until);
        }

        private void Work()
        {
            while (true)
            {
                _wake.WaitOne();
                try
                {
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // Always fills _back, which readers never touch, since they use only _front
                    // and only under the lock.
                    Compute(_back);
                    _back.Millis = (float)clock.Elapsed.TotalMilliseconds;

                    lock (_swap)
                    {
                        // Swapping references under the lock publishes the whole set at once; the
                        // old front becomes the next back and is overwritten by the next search.
                        var t = _back; _back = _front; _front = t;
                        _frontValid = true;
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Route search failed: " + ex); }
                // Cleared even after a failure, so the next Request can start a new search; after
                // a failure the front set is left unchanged.
                _busy = false;
            }
        }

        private void Compute(Set set)
        {
            NavGrid grid = _jobGrid;
            set.Grid = grid;
            set.Listener = _jobListener;
            set.Doors = _jobDoors;
            if (_jobDoors != null)
            {
                if (set.Closed == null || set.Closed.Length != _jobClosed.Length) set.Closed = new bool[_jobClosed.Length];
                Array.Copy(_jobClosed, set.Closed, _jobClosed.Length);
            }

            // Fields not run this time are marked unused, so Read reports no route from them
            // instead of returning stale data.
            for (int i = 0; i < set.Fields.Length; i++) set.Fields[i].Used = false;

            // Lists go back to the pool before the map is cleared, so rebuilding allocates nothing
            // once the pool is warm. Links that share an exit merge their entries into one list.
            foreach (var list in _exits.Values) { list.Clear(); _listPool.Push(list); }
            _exits.Clear();
            Link[] links = _jobLinks;
            bool useLinks = links != null && links.Length > 0;
            if (useLinks)
                foreach (var link in links)
                {
                    if (!_exits.TryGetValue(link.Exit, out var list))
                    {
                        list = _listPool.Count > 0 ? _listPool.Pop() : new List<int>();
                        _exits[link.Exit] = list;
                    }
                    list.AddRange(link.Entries);
                }

            // The main field starts from the listener's start cells, follows links, and blocks
            // nothing.
            Run(set, set.Fields[Main], useLinks, false, null);
            set.Reached = set.Fields[Main].Reached;

            set.PairCount = set.OpeningCount = 0;
            if (!_jobSeveral) return;

            if (useLinks)
            {
                // Only when links exist: one run ignores them, and one is seeded solely at link
                // entries and continues out of the main field's exits.
                Run(set, set.Fields[NoLinks], false, false, null);
                Run(set, set.Fields[LinkOnly], true, false, set.Fields[Main]);
            }

            for (int i = 0; i < _jobOpeningCount; i++)
            {
                // fresh = true starts a new block generation, so each opening's run blocks only
                // that opening.
                BlockAround(grid, _jobOpenings[i], true);
                Run(set, set.Fields[Blocked + i], useLinks, true, null);
                set.Openings[i] = _jobOpenings[i];
            }
            set.OpeningCount = _jobOpeningCount;

            for (int p = 0; p < _jobPairCount; p++)
            {
                // The second call adds to the same generation, so the pair run has both openings
                // blocked at once.
                BlockAround(grid, _jobOpenings[_jobPairA[p]], true);
                BlockAround(grid, _jobOpenings[_jobPairB[p]], false);
                Run(set, set.Fields[Paired + p], useLinks, true, null);
                set.PairA[p] = _jobPairA[p];
                set.PairB[p] = _jobPairB[p];
            }
            set.PairCount = _jobPairCount;
        }

        private void BlockAround(NavGrid grid, Vector3 at, bool fresh)
        {
            // A new grid size gets a new zeroed array. The generation restarts at 0 and the next
            // fresh call raises it to 1, so zeros always mean unblocked.
            if (_block == null || _block.Length != grid.Count) { _block = new int[grid.Count]; _blockGen = 0; }
            if (fresh) _blockGen++;

            // r is the block radius in cells, and p is the point in cell units less half a cell,
            // so each integer (x, y, z) is tested as that cell's centre. With a separation of 2
            // and a cell size of 0.5, r is 4, and the loops scan a box about nine cells a side,
            // keeping the cells inside the sphere.
            float r = _jobSep / grid.Cell;
            Vector3 p = (at - grid.Origin) / grid.Cell - new Vector3(0.5f, 0.5f, 0.5f);
            int x0 = Mathf.FloorToInt(p.x - r), x1 = Mathf.CeilToInt(p.x + r);
            int y0 = Mathf.FloorToInt(p.y - r), y1 = Mathf.CeilToInt(p.y + r);
            int z0 = Mathf.FloorToInt(p.z - r), z1 = Mathf.CeilToInt(p.z + r);

            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                    {
                        if (!grid.Inside(x, y, z)) continue;
                        float dx = x - p.x, dy = y - p.y, dz = z - p.z;
                        if (dx * dx + dy * dy + dz * dz > r * r) continue;
                        int i = grid.Index(x, y, z);
                        if ((grid.Centre(i) - _jobListener).sqrMagnitude < KeepNearEar * KeepNearEar) continue;
                        _block[i] = _blockGen;
                    }
        }

        private void Run(Set set, Field f, bool useLinks, bool blocked, Field linkRoots)
        {
            NavGrid grid = _jobGrid;
            f.Fit(grid);
            f.Used = true;
            // A link step in this field's chain continues in linkRoots when one is given, and
            // otherwise in this field.
            f.After = linkRoots ?? f;

            DoorLinks doors = set.Doors;
            bool[] closed = set.Closed;
            uint[] doorMask = doors != null ? doors.Mask : null;
            float doorPenalty = _jobDoorPenalty;

            // Raising Gen invalidates every cell of the previous run at once; a cell counts only
            // after its Stamp is set to this gen.
            int gen = ++f.Gen;
            float[] dist = f.Dist;
            int[] next = f.Next;
            int[] stamp = f.Stamp;
            int[] jump = f.Jump;
            int[] offset = grid.Offset;

            // Blocks apply only to blocked runs, and only to cells stamped with the current
            // generation.
            int[] block = blocked ? _block : null;
            int blockGen = _blockGen;
            uint[] open = grid.Open;
            float cell = grid.Cell;
            float limit = _jobMaxLength;

            // Indexed by direction, exactly as Offset is.
            var stepMetres = new float[27];
            for (int i = 0; i < 27; i++) stepMetres[i] = NavGrid.StepLength[i] * cell;

            _heapCount = 0;
            // The seed is either the listener's start cells at their straight-line distances or,
            // for the link-only run, every entry of a link whose exit the root field reached, at
            // that exit's cost. An entry reached from several exits keeps the cheapest cost.
            if (linkRoots == null)
            {
                for (int i = 0; i < _jobStarts; i++)
                {
                    int c = _jobStartCells[i];
                    dist[c] = _jobStartDist[i]; next[c] = -1; jump[c] = 0; stamp[c] = gen;
                    Push(dist[c], c);
                }
            }
            else
            {
                foreach (Link link in _jobLinks)
                {
                    int exit = link.Exit;
                    if (linkRoots.Stamp[exit] != linkRoots.Gen) continue;
                    float exitAt = linkRoots.Dist[exit];
                    foreach (int entry in link.Entries)
                    {
                        if (stamp[entry] == gen && dist[entry] <= exitAt) continue;
                        // jump = gen marks this step as a link, so Read follows Next into
                        // linkRoots instead of this field.
                        dist[entry] = exitAt; next[entry] = exit; jump[entry] = gen; stamp[entry] = gen;
                        Push(exitAt, entry);
                    }
                }
            }

            int reached = 0;
            // Dijkstra with lazy deletion: a cell may sit in the heap several times, and a popped
            // key larger than the cell's recorded Dist is a stale copy and is skipped. reached
            // counts the pops that settle a cell.
            while (_heapCount > 0)
            {
                float d = _heapKey[0];
                int c = _heapCell[0];
                Pop();
                if (d > dist[c]) continue;
                reached++;

                // Links cost nothing: each entry is offered at the exit's own distance, skipped if
                // blocked, and not checked against the length limit.
                if (useLinks && _exits.TryGetValue(c, out var entries))
                    foreach (int entry in entries)
                    {
                        if (block != null && block[entry] == blockGen) continue;
                        if (stamp[entry] == gen && dist[entry] <= d) continue;
                        stamp[entry] = gen; dist[entry] = d; next[entry] = c; jump[entry] = gen;
                        Push(d, entry);
                    }

                // Each of the 27 bits says whether the step in that direction is open; offset[i]
                // turns the direction into an index change.
                uint bits = open[c];
                for (int i = 0; i < 27; i++)
                {
                    if ((bits & (1u << i)) == 0) continue;
                    int n = c + offset[i];
                    if (block != null && block[n] == blockGen) continue;

                    float nd = d + stepMetres[i];

                    // A shut door costs extra rather than stopping the search.
                    if (doorMask != null && (doorMask[c] & (1u << i)) != 0 && doors.Shut(c, i, closed)) nd += doorPenalty;

                    // A neighbour beyond maxLength is not recorded, so cells further out stay
                    // unreached in this field. A cell that already holds an equal or lower cost is
                    // left alone.
                    if (nd > limit) continue;
                    if (stamp[n] == gen && dist[n] <= nd) continue;

                    // jump 0 never equals a live gen, which starts at 1, so this marks an ordinary
                    // step.
                    stamp[n] = gen; dist[n] = nd; next[n] = c; jump[n] = 0;
                    Push(nd, n);
                }
            }
            f.Reached = reached;
        }

        private void Push(float key, int cell)
        {
            // A full heap doubles both arrays, so 4096 slots become 8192.
            if (_heapCount == _heapKey.Length)
            {
                Array.Resize(ref _heapKey, _heapCount * 2);
                Array.Resize(ref _heapCell, _heapCount * 2);
            }

            // Sift up: parents with a larger key move down one level until one with an equal or
            // smaller key is found.
            int i = _heapCount++;
            while (i > 0)
            {
                int parent = (i - 1) >> 1;
                if (_heapKey[parent] <= key) break;
                _heapKey[i] = _heapKey[parent];
                _heapCell[i] = _heapCell[parent];
                i = parent;
            }
            _heapKey[i] = key;
            _heapCell[i] = cell;
        }

        private void Pop()
        {
            // Removes the root: the last element is taken out and sifted down from the root,
            // moving the smaller child up each time, until neither child is smaller. With one
            // element left, dropping the count to 0 empties the heap.
            int n = --_heapCount;
            if (n == 0) return;

            float key = _heapKey[n];
            int cell = _heapCell[n];
            int i = 0;
            while (true)
            {
                int child = 2 * i + 1;
                if (child >= n) break;
                if (child + 1 < n && _heapKey[child + 1] < _heapKey[child]) child++;
                if (_heapKey[child] >= key) break;
                _heapKey[i] = _heapKey[child];
                _heapCell[i] = _heapCell[child];
                i = child;
            }
            _heapKey[i] = key;
            _heapCell[i] = cell;
        }

        /// <summary>
        /// Whether the last finished search was made over this grid.
        /// </summary>
        public bool Searched(NavGrid grid)
        {
            lock (_swap) return _frontValid && _front.Grid == grid;
        }

        /// <summary>
        /// Whether the last search reached <i>point</i>. True when the point is
        /// outside the grid or no search over this grid has finished yet.
        /// </summary>
        public bool Reached(NavGrid grid, Vector3 point)
        {
            Vector3 p = (point - grid.Origin) / grid.Cell;
            int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
            if (!grid.Inside(x, y, z)) return true;

            lock (_swap)
            {
                // Only the main field counts; a cell reached only in the extra fields reports
                // false.
                Field f = _front.Fields[Main];
                return !_frontValid || _front.Grid != grid || f.Stamp[grid.Index(x, y, z)] == f.Gen;
            }
        }

        /// <summary>
        /// Reads the routes from the last search to <i>sound</i>: the main one
        /// first, then, when several are asked for, the ones found with links
        /// excluded or only through links, and those found with the openings
        /// the main route came out at blocked.
        /// </summary>
        public int TryRoutes(NavGrid grid, Vector3 sound, Vector3 listener, bool clear, bool several,
            RouteInfo[] into, List<Vector3>[] points)
        {
            SoundSettings settings = Plugin.Settings;
            // The separation is read once and used both to match openings here and to filter
            // routes in Keep.
            float separation = settings.OpeningSeparation.Value;

            int n = 0;

            lock (_swap)
            {
                Set set = _front;
                // have means the front set is finished and covers this grid; without it, only a
                // clear line of sight can give a route.
                bool have = _frontValid && set.Grid == grid;
                if (have)
                {
                    LastSearchMillis = set.Millis;
                    LastReached = set.Reached;
                    LastOpeningCount = set.OpeningCount;
                    LastPairCount = set.PairCount;
                }

                if (!have && !clear) return 0;

                // closed stays null when the set has no doors; otherwise it is the copy that Read
                // and Measure use.
                bool[] closed = null;
                if (have && set.Doors != null)
                {
                    if (_closedCopy == null || _closedCopy.Length != set.Closed.Length) _closedCopy = new bool[set.Closed.Length];
                    Array.Copy(set.Closed, _closedCopy, set.Closed.Length);
                    closed = _closedCopy;
                }
                DoorLinks doors = have ? set.Doors : null;

                // A clear line makes the direct path the main candidate, and the main field is not
                // read.
                if (clear)
                {
                    // A straight route arrives from the sound itself, and OpenHz means no corner
                    // filtering.
                    _cand[n] = new RouteInfo { Length = Vector3.Distance(sound, listener), Straight = true, Arrival = sound, DiffHz = SoundModel.OpenHz };
                    _candPoints[n].Clear(); _candPoints[n].Add(sound); _candPoints[n].Add(listener);
                    n++;
                }
                else if (Read(set, Main, grid, sound, listener, doors, closed, out _cand[n], _candPoints[n])) n++;

                // The extras need a main candidate, since the choices below depend on it.
                if (several && have && n > 0)
                {
                    RouteInfo main = _cand[0];

                    if (set.Fields[NoLinks].Used)
                    {
                        // If the main route used a link, the variant without links is read;
                        // otherwise the link-only one is read, so the extra route differs from the
                        // main one.
                        if (Read(set, main.Links > 0 ? NoLinks : LinkOnly, grid, sound, listener, doors, closed, out _cand[n], _candPoints[n])) n++;
                    }

                    if (!main.Straight)
                    {
                        // Each corner route's arrival is remembered, so a later Request may run a
                        // search with that place blocked.
                        Note(main.Arrival, separation);

                        // The blocked field whose opening lies within separation of the main
                        // arrival gives a route that must come out elsewhere; the result is -1
                        // when no searched opening is near.
                        int opening = Nearest(set.Openings, set.OpeningCount, main.Arrival, separation);
                        if (opening >= 0 && Read(set, Blocked + opening, grid, sound, listener, doors, closed, out _cand[n], _candPoints[n]))
                        {
                            RouteInfo second = _cand[n++];
                            if (!second.Straight)
                            {
                                // The pair of arrivals is remembered, so later searches can block
                                // both at once.
                                NotePair(main.Arrival, second.Arrival, separation);

                                // A third route needs a searched pair made of the main route's
                                // opening and the opening near the second arrival, in either
                                // order.
                                int third = Nearest(set.Openings, set.OpeningCount, second.Arrival, separation);
                                for (int p = 0; p < set.PairCount && third >= 0 && third != opening; p++)
                                    if ((set.PairA[p] == opening && set.PairB[p] == third) || (set.PairA[p] == third && set.PairB[p] == opening))
                                    {
                                        if (Read(set, Paired + p, grid, sound, listener, doors, closed, out _cand[n], _candPoints[n])) n++;
                                        break;
                                    }
                            }
                        }
                    }
                }
            }

            // Without several, only the shortest candidate survives.
            return Keep(n, several ? Mathf.Clamp(settings.MaxRoutes.Value, 1, MaxRoutes) : 1,
                settings.MaxLengthRatio.Value, separation, into, points);
        }

        /// <summary>
        /// Candidates sorted shortest first, then filtered: the first is always
        /// kept, and a later one only if it is no longer than
        /// <paramref name="ratio"/> times it and its arrival is more than
        /// <paramref name="sep"/> from every one already kept.
        /// </summary>
        private int Keep(int n, int max, float ratio, float sep, RouteInfo[] into, List<Vector3>[] points)
        {
            // Only indices are sorted, and candidates of equal length keep no guaranteed order.
            for (int i = 0; i < n; i++) _order[i] = i;
            Array.Sort(_order, 0, n, _byLength);

            int kept = 0;
            for (int o = 0; o < n && kept < max; o++)
            {
                RouteInfo r = _cand[_order[o]];
                if (kept > 0)
                {
                    // With a ratio of 1.5 and a first route of 10 m, a 14 m route can be kept,
                    // while a 16 m one ends the loop.
                    if (r.Length > ratio * into[0].Length) break; // sorted, so nothing later is shorter
                    bool far = true;
                    // A route arriving within sep of any kept one is skipped rather than ending
                    // the loop, since a later, longer route may still arrive elsewhere.
                    for (int k = 0; k < kept; k++) far &= (into[k].Arrival - r.Arrival).sqrMagnitude > sep * sep;
                    if (!far) continue;
                }
                into[kept] = r;
                // points may be null, in which case only into is filled.
                if (points != null) { points[kept].Clear(); points[kept].AddRange(_candPoints[_order[o]]); }
                kept++;
            }
            return kept;
        }

        /// <summary>
        /// Reconstructs one route from its field: straight from the sound into
        /// the nearest reached cell it can see, then back along the search to
        /// the listener, following links into the field they came from.
        /// </summary>
        private bool Read(Set set, int which, NavGrid grid, Vector3 sound, Vector3 listener, DoorLinks doors, bool[] closed,
            out RouteInfo route, List<Vector3> points)
        {
            route = default;

            Field f = set.Fields[which];
            if (!f.Used) return false;

            // The reached cell around the sound with the lowest total cost that
            // has a clear line to the sound, tried cheapest first.
            int around = grid.Join(sound, _around);
            int from = -1;
            for (int i = 0; i < around; i++)
            {
                int best = -1;
                float bestCost = float.MaxValue;
                for (int j = 0; j < around; j++)
                {
                    int cell = _around[j];
                    if (cell < 0 || f.Stamp[cell] != f.Gen) continue;
                    float cost = f.Dist[cell] + Vector3.Distance(sound, grid.Centre(cell));
                    if (cost >= bestCost) continue;
                    bestCost = cost;
                    best = j;
                }
                if (best < 0) break;

                int c = _around[best];
                _around[best] = -1;
                if (LevelRays.Clear(sound, grid.Centre(c))) { from = c; break; }
            }
            // No reached, visible cell lies around the sound, so this field gives no route.
            if (from < 0) return false;

            _chain.Clear();
            _chainJumps.Clear();
            int shutDoors = 0, lastDoor = -1;

            _chain.Add(sound);
            Field chain = f;
            // The cells counter limits the walk to the grid's cell count, so it ends even if Next
            // were to form a cycle.
            for (int c = from, cells = grid.Count; c >= 0 && cells > 0; cells--)
            {
                _chain.Add(grid.Centre(c));
                // Next is -1 at a start cell, which ends the walk beside the listener.
                int n = chain.Next[c];
                if (n < 0) break;
                // A link step records the chain index of the entry cell and switches to the field
                // the step leads into, where Next and Jump are read from then on.
                if (chain.Jump[c] == chain.Gen) { _chainJumps.Add(_chain.Count - 1); chain = chain.After; }
                else if (doors != null)
                {
                    // -1 when the step is not a single grid move, which then counts no door. The steps
                    // into and out of a cell inside a door's box cross that one door once.
                    int step = StepTo(grid, n - c);
                    if (step >= 0 && doors.Shut(c, step, closed) && doors.DoorOfStep[c * 27 + step] != lastDoor)
                    {
                        shutDoors++;
                        lastDoor = doors.DoorOfStep[c * 27 + step];
                    }
                }
                c = n;
            }

            // The listener's own location rather than the centre of the cell
            // the search stopped in, so the last segment is a straight line to
            // the ear.
            _chain.Add(listener);

            // shutDoors comes from the raw grid walk, before straightening.
            Measure(grid, doors, closed, shutDoors, out route, points);
            return true;
        }

        /// <summary>
        /// Straightens what the search gave back, one stretch between links at
        /// a time, then measures its length, turns and corner losses.
        /// </summary>
        private void Measure(NavGrid grid, DoorLinks doors, bool[] closed, int shutDoors, out RouteInfo route, List<Vector3> points)
        {
            _pulled.Clear();
            _pulledJumps.Clear();

            // The chain is cut at each link: each segment runs from the point after the previous
            // link up to and including the entry cell recorded in _chainJumps, and the last one
            // runs to the listener. Each segment is straightened on its own, so no line is pulled
            // across a link.
            int from = 0;
            for (int l = 0; l <= _chainJumps.Count; l++)
            {
                int to = l < _chainJumps.Count ? _chainJumps[l] : _chain.Count - 1;
                _seg.Clear();
                for (int i = from; i <= to; i++) _seg.Add(_chain[i]);
                Straighten(grid, doors, closed);
                // Before the next segment is appended, the index of the previous segment's last
                // point is recorded as a link boundary.
                if (_pulled.Count > 0) _pulledJumps.Add(_pulled.Count - 1);
                _pulled.AddRange(_seg);
                from = to + 1;
            }

            SoundSettings s = Plugin.Settings;
            route = new RouteInfo { ShutDoors = shutDoors, Links = _chainJumps.Count, DiffHz = SoundModel.OpenHz };

            float turnFreq = 0f;
            Vector3 prev = Vector3.zero;
            int ji = 0;
            for (int i = 1; i < _pulled.Count; i++)
            {
                // No length or bend across a link.
                if (ji < _pulledJumps.Count && _pulledJumps[ji] == i - 1)
                {
                    ji++;
                    prev = Vector3.zero;
                    continue;
                }

                Vector3 leg = _pulled[i] - _pulled[i - 1];
                float len = leg.magnitude;
                // Near-zero legs are skipped and do not replace prev, so a duplicated point
                // neither adds length nor hides a turn.
                if (len < 0.01f) continue;
                route.Length += len;

                if (prev != Vector3.zero)
                {
                    float turn = Vector3.Angle(prev, leg);
                    if (turn >= MinTurnDegrees)
                    {
                        route.Turn += turn;
                        // detour is how much longer the bend is than the chord across it: legs of
                        // 3 m and 4 m at a right angle give 3 + 4 - 5 = 2 m. Turns below
                        // MinTurnDegrees add nothing.
                        float detour = prev.magnitude + len - (prev + leg).magnitude;
                        route.Detour += detour;
                        route.DiffDb += SoundModel.CornerLossDb(detour, s);
                        // The reciprocals of each corner's cutoff are summed: two corners at 1000
                        // Hz give 1 / 0.002, which is 500 Hz, clamped to the range MinHz to
                        // OpenHz.
                        turnFreq += 1f / SoundModel.CornerCutoffHz(detour, s);
                    }
                }
                prev = leg;
            }

            // Harmonic combination of the corners' cutoffs.
            if (turnFreq > 0f) route.DiffHz = Mathf.Clamp(1f / turnFreq, SoundModel.MinHz, SoundModel.OpenHz);

            // Arrival is the last point before the listener, where the sound last turned; for a
            // plain two-point route it is the sound itself.
            route.Arrival = _pulled.Count >= 2 ? _pulled[_pulled.Count - 2] : _pulled[0];
            // Straight only when there is no link and nothing is left between the sound and the
            // listener after straightening.
            route.Straight = route.Links == 0 && _pulled.Count == 2;

            if (points == null) return;

            points.Clear();
            int jump = 0;
            for (int i = 0; i < _pulled.Count; i++)
            {
                points.Add(_pulled[i]);
                if (jump < _pulledJumps.Count && _pulledJumps[jump] == i)
                {
                    jump++;
                    // A NaN point is inserted after each segment that ends at a link, marking
                    // where the path jumps instead of running on.
                    points.Add(new Vector3(float.NaN, float.NaN, float.NaN));
                }
            }
        }

        /// <summary>
        /// Pulls the segment taut in both directions against the level and the
        /// shut doors, removing the zigzag left by the grid.
        /// </summary>
        private void Straighten(NavGrid grid, DoorLinks doors, bool[] closed)
        {
            // Three pulls run forward, backward and forward; the two reversals cancel, so _seg
            // ends in its original direction with both end points kept.
            Pull(grid, _seg, _segA, doors, closed);
            _segA.Reverse();
            Pull(grid, _segA, _segB, doors, closed);
            _segB.Reverse();
            Pull(grid, _segB, _seg, doors, closed);
        }

        private static int StepTo(NavGrid grid, int delta)
        {
            // A linear search over the 27 offsets; a delta that matches none returns -1.
            for (int i = 0; i < 27; i++) if (grid.Offset[i] == delta) return i;
            return -1;
        }

        private static void Pull(NavGrid grid, List<Vector3> from, List<Vector3> into, DoorLinks doors, bool[] closed)
        {
            // into is cleared before from is read, so passing the same list for both would lose
            // the points.
            if (ReferenceEquals(from, into)) throw new ArgumentException("Pull needs two lists");

            into.Clear();
            int n = from.Count;
            if (n == 0) return;

            into.Add(from[0]);
            // Greedy: from point i, j advances while the grid gives a clear line from point i to
            // point j + 1 without crossing a shut door; point j is then kept and the scan restarts
            // there. Each pass consumes at least one point, and the last point is always kept.
            for (int i = 0; i < n - 1; )
            {
                int j = i + 1;
                for (; j + 1 < n && grid.Clear(from[i], from[j + 1]) && (doors == null || !doors.CrossesShut(from[i], from[j + 1], closed)); j++) { }

                into.Add(from[j]);
                i = j;
            }
        }
    }
}
