/*
 * Builds a voxel grid of free space over the loaded level and answers queries on it. Measure sizes
 * the grid from the scene's enabled colliders, cuts it down around spawn points and item spawners,
 * and coarsens the cell until the count fits; Build must only run after it. Build, a coroutine,
 * casts short rays between neighbouring cell centres in batched physics jobs and stores one free
 * bit per axis in _edges. Link then runs on a worker thread and turns those bits into a 27-bit
 * step mask per cell in Open. Ready is set last, and Cancel completes and frees any batch in
 * flight.
 */
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SoundPropagation;

// A voxel grid over the level: each cell centre is linked to its axis neighbours
// when rays both ways find no collider between them, and to all 26 neighbours
// when every axis line of the box between them is free.
internal sealed class NavGrid
{
    private const int MaxCells = 600000;
    private const int SlabCells = 24000;
    private const float HugeCollider = 250f;
    private const float Pad = 2.5f;
    private const float PlaySide = 18f;
    private const float PlayBelow = 8f;
    private const float PlayAbove = 14f;
    private const int GrowCells = 400000;
    private const float Reach = 60f;
    private const float ReachBelow = 20f;
    private const float ReachAbove = 40f;

    /// <summary>
    /// Neighbour offsets for direction d in 0..26: x = d%3-1, z = d/3%3-1, y = d/9-1, so d=13 is
    /// the cell itself, d=14 is +x, and 26-d is always the opposite direction.
    /// </summary>
    public static readonly int[] Dx;
    public static readonly int[] Dy;
    public static readonly int[] Dz;
    /// <summary>
    /// Step length in cells: 1 to a face neighbour, about 1.414 to an edge neighbour, about 1.732
    /// to a corner neighbour, 0 for d=13.
    /// </summary>
    public static readonly float[] StepLength;

    /// <summary>
    /// Set only after Build has finished and assigned Open and Stats.
    /// </summary>
    public volatile bool Ready;
    /// <summary>
    /// Index difference to the neighbour in direction d, valid only for the Nx and Nz of the last
    /// Measure; e.g. d=14 gives +1 and d=16 gives +Nx.
    /// </summary>
    public readonly int[] Offset = new int[27];

    /// <summary>
    /// 1 on each side where Measure stopped the grid short of the whole level, 0 where it reaches
    /// it.
    /// </summary>
    private Vector3Int _cutMin;
    private Vector3Int _cutMax;
    /// <summary>
    /// Per cell, bits 0, 1 and 2 mean the line from its centre to the next centre along +x, +y or
    /// +z is free; cells on the far face leave that bit clear.
    /// </summary>
    private byte[] _edges;
    /// <summary>
    /// The batch in flight, kept in fields so Cancel can complete and free it.
    /// </summary>
    private NativeArray<RaycastCommand> _commands;
    private NativeArray<RaycastHit> _hits;
    private JobHandle _job;
    private bool _casting;
    private string _far = "";

    public Vector3 Origin { get; private set; }
    public float Cell { get; private set; }
    public int Nx { get; private set; }
    public int Ny { get; private set; }
    public int Nz { get; private set; }
    public int Count { get; private set; }
    public string Key { get; private set; }
    public int Anchors { get; private set; }
    public Bounds Level { get; private set; }
    /// <summary>
    /// Per cell, bit d set means the step in direction d is open.
    /// </summary>
    public uint[] Open { get; private set; }
    public string Stats { get; private set; } = "building";

    static NavGrid()
    {
        Dx = new int[27];
        Dy = new int[27];
        Dz = new int[27];
        StepLength = new float[27];
        for (int d = 0; d < 27; d++)
        {
            Dx[d] = d % 3 - 1;
            Dz[d] = d / 3 % 3 - 1;
            Dy[d] = d / 9 - 1;
            StepLength[d] = Mathf.Sqrt(Dx[d] * Dx[d] + Dy[d] * Dy[d] + Dz[d] * Dz[d]);
        }
    }

    /// <summary>
    /// Cells are laid out x fastest, then z, then y, so one horizontal layer holds Nx*Nz cells.
    /// </summary>
    public int Index(int x, int y, int z) => x + Nx * (z + Nz * y);

    public bool Inside(int x, int y, int z) => x >= 0 && y >= 0 && z >= 0 && x < Nx && y < Ny && z < Nz;

    public bool Covers(Vector3 p)
    {
        Vector3 local = (p - Origin) / Cell;
        return Inside(Mathf.FloorToInt(local.x), Mathf.FloorToInt(local.y), Mathf.FloorToInt(local.z));
    }

    /// <summary>
    /// Inverse of Index, giving the cell's centre in world space.
    /// </summary>
    public Vector3 Centre(int i)
    {
        int x = i % Nx;
        int z = i / Nx % Nz;
        int y = i / (Nx * Nz);
        return Origin + new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * Cell;
    }

    // The cells around a point pulled inside the grid.
    public int Join(Vector3 p, int[] into)
    {
        // Clamping to the box between the first and last cell centres means Around always finds at
        // least one cell: one at a grid corner, up to eight inside.
        Vector3 lowest = Origin + Vector3.one * (Cell * 0.5f);
        Vector3 highest = Origin + new Vector3(Nx - 0.5f, Ny - 0.5f, Nz - 0.5f) * Cell;
        return Around(Vector3.Max(lowest, Vector3.Min(highest, p)), into);
    }

    // The up to eight cells whose centres surround a point.
    public int Around(Vector3 p, int[] into)
    {
        // The half-cell shift makes the floor land on the cell whose centre is the low corner of
        // the surrounding box; corner bits 0, 1 and 2 pick +x, +y and +z. A point exactly at the
        // centre of cell (3,4,5) yields cells 3..4 on each axis. into needs room for eight.
        Vector3 local = (p - Origin) / Cell - new Vector3(0.5f, 0.5f, 0.5f);
        int x0 = Mathf.FloorToInt(local.x);
        int y0 = Mathf.FloorToInt(local.y);
        int z0 = Mathf.FloorToInt(local.z);
        int found = 0;
        for (int corner = 0; corner < 8; corner++)
        {
            int x = x0 + (corner & 1);
            int y = y0 + (corner >> 1 & 1);
            int z = z0 + (corner >> 2);
            if (Inside(x, y, z))
            {
                into[found++] = Index(x, y, z);
            }
        }
        return found;
    }

    // Walks the cells on the line from a to b and fails at the first blocked axis line.
    public bool Clear(Vector3 a, Vector3 b)
    {
        Vector3 from = (a - Origin) / Cell;
        Vector3 to = (b - Origin) / Cell;
        int x = Mathf.FloorToInt(from.x);
        int y = Mathf.FloorToInt(from.y);
        int z = Mathf.FloorToInt(from.z);
        int endX = Mathf.FloorToInt(to.x);
        int endY = Mathf.FloorToInt(to.y);
        int endZ = Mathf.FloorToInt(to.z);
        // An end outside the grid counts as blocked.
        if (!Inside(x, y, z) || !Inside(endX, endY, endZ))
        {
            return false;
        }
        // Walks cells in the order the segment crosses their faces: next* is the fraction of the
        // segment at which the next x, y or z face is crossed, delta* the fraction between two
        // such faces.
        Vector3 dir = to - from;
        int stepX = dir.x > 0f ? 1 : -1;
        int stepY = dir.y > 0f ? 1 : -1;
        int stepZ = dir.z > 0f ? 1 : -1;
        float deltaX = dir.x != 0f ? Mathf.Abs(1f / dir.x) : float.PositiveInfinity;
        float deltaY = dir.y != 0f ? Mathf.Abs(1f / dir.y) : float.PositiveInfinity;
        float deltaZ = dir.z != 0f ? Mathf.Abs(1f / dir.z) : float.PositiveInfinity;
        float nextX = dir.x != 0f ? (stepX > 0 ? x + 1 - from.x : from.x - x) * deltaX : float.PositiveInfinity;
        float nextY = dir.y != 0f ? (stepY > 0 ? y + 1 - from.y : from.y - y) * deltaY : float.PositiveInfinity;
        float nextZ = dir.z != 0f ? (stepZ > 0 ? z + 1 - from.z : from.z - z) * deltaZ : float.PositiveInfinity;
        // The step cap is above the face count of any straight walk across the grid; running out
        // of steps or reaching the end cell counts as clear.
        for (int left = Nx + Ny + Nz + 3; left > 0 && (x != endX || y != endY || z != endZ); left--)
        {
            if (nextX <= nextY && nextX <= nextZ)
            {
                // A crossing on an axis where the walk already sits at the end cell's coordinate
                // ends the walk as clear.
                if (x == endX)
                {
                    return true;
                }
                // Each crossing reads the free bit of the lower of the two cells, so a step
                // towards -x reads the +x bit of the cell at x-1.
                if ((_edges[Index(stepX > 0 ? x : x - 1, y, z)] & 1) == 0)
                {
                    return false;
                }
                x += stepX;
                nextX += deltaX;
            }
            else if (nextY <= nextZ)
            {
                if (y == endY)
                {
                    return true;
                }
                if ((_edges[Index(x, stepY > 0 ? y : y - 1, z)] & 2) == 0)
                {
                    return false;
                }
                y += stepY;
                nextY += deltaY;
            }
            else
            {
                if (z == endZ)
                {
                    return true;
                }
                if ((_edges[Index(x, y, stepZ > 0 ? z : z - 1)] & 4) == 0)
                {
                    return false;
                }
                z += stepZ;
                nextZ += deltaZ;
            }
        }
        return true;
    }

    // Sizes the grid to the level's colliders, cut down around the spawn points
    // when the whole level would take too many cells.
    public bool Measure(string sceneKey, float wantedCell)
    {
        int anchors = 0;
        Bounds play = default;
        // Each spawn point and item spawner position is an anchor; play is the box around all of
        // them.
        foreach (SpawnPoint spawn in Object.FindObjectsOfType<SpawnPoint>())
        {
            Anchor(spawn.transform.position, ref play, ref anchors);
        }
        foreach (ItemSpawner spawner in Object.FindObjectsOfType<ItemSpawner>())
        {
            Anchor(spawner.transform.position, ref play, ref anchors);
        }
        Bounds reach = default;
        // Reach is the play box widened by 60 m sideways, 20 m below and 40 m above; it only
        // filters colliders when there are two or more anchors.
        reach.SetMinMax(play.min - new Vector3(Reach, ReachBelow, Reach), play.max + new Vector3(Reach, ReachAbove, Reach));
        bool any = false;
        Bounds level = default;
        int far = 0;
        Collider farthest = null;
        float farthestSq = 0f;
        foreach (Collider collider in Object.FindObjectsOfType<Collider>())
        {
            if (!collider.enabled || LevelRays.IgnoredForGrid(collider) || collider.gameObject.scene.name == "DontDestroyOnLoad")
            {
                continue;
            }
            Bounds bounds = collider.bounds;
            // Colliders over 250 m on any side are dropped unless there are two or more anchors
            // and the collider touches reach, in which case only its part inside reach counts.
            if (Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) > HugeCollider)
            {
                if (anchors < 2 || !reach.Intersects(bounds))
                {
                    continue;
                }
                bounds.SetMinMax(Vector3.Max(bounds.min, reach.min), Vector3.Min(bounds.max, reach.max));
            }
            // Colliders outside reach are counted, and the one whose centre is farthest is named
            // in Stats, but they do not widen the level.
            if (anchors >= 2 && !reach.Intersects(bounds))
            {
                far++;
                float sq = reach.SqrDistance(bounds.center);
                if (sq > farthestSq)
                {
                    farthestSq = sq;
                    farthest = collider;
                }
            }
            else
            {
                if (!any)
                {
                    level = bounds;
                }
                else
                {
                    level.Encapsulate(bounds);
                }
                any = true;
            }
        }
        if (!any)
        {
            return false;
        }
        // Expand grows the size, so this adds 2.5 m on every side.
        level.Expand(Pad * 2f);
        Level = level;
        _far = far == 0 ? "" : $", {far} colliders far from the play area left out (farthest '{farthest.name}' at {farthest.bounds.center}, scene '{farthest.gameObject.scene.name}')";
        // whole keeps the padded level so the cut flags below can compare the final box with it.
        Bounds whole = level;
        if (anchors >= 2)
        {
            // The smallest box kept is the play box padded 18 m sideways, 8 m below and 14 m
            // above, clipped to the whole level.
            Vector3 min = Vector3.Max(play.min - new Vector3(PlaySide, PlayBelow, PlaySide), whole.min);
            Vector3 max = Vector3.Min(play.max + new Vector3(PlaySide, PlayAbove, PlaySide), whole.max);
            if (max.x > min.x && max.y > min.y && max.z > min.z)
            {
                // Grows the play area towards the whole level as far as the cell budget allows.
                float lo = 0f;
                float hi = 1f;
                if (Cells(whole.min, whole.max, wantedCell) <= GrowCells)
                {
                    lo = 1f;
                }
                else
                {
                    // Twelve halvings find, to within 1/4096, the largest fraction t for which the
                    // box t of the way from the padded play box to the whole level stays within
                    // 400000 cells; if even t=0 is over, t stays 0.
                    for (int round = 0; round < 12; round++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Cells(Vector3.Lerp(min, whole.min, mid), Vector3.Lerp(max, whole.max, mid), wantedCell) <= GrowCells)
                        {
                            lo = mid;
                        }
                        else
                        {
                            hi = mid;
                        }
                    }
                }
                level.SetMinMax(Vector3.Lerp(min, whole.min, lo), Vector3.Lerp(max, whole.max, lo));
            }
        }
        Anchors = anchors;
        // A side counts as cut when the chosen box ends more than 1 cm inside the whole level
        // there.
        _cutMin = new Vector3Int(level.min.x > whole.min.x + 0.01f ? 1 : 0, level.min.y > whole.min.y + 0.01f ? 1 : 0, level.min.z > whole.min.z + 0.01f ? 1 : 0);
        _cutMax = new Vector3Int(level.max.x < whole.max.x - 0.01f ? 1 : 0, level.max.y < whole.max.y - 0.01f ? 1 : 0, level.max.z < whole.max.z - 0.01f ? 1 : 0);
        float cell = wantedCell;
        // Coarsens the cell by 10% until the box needs at most 600000 cells; each step cuts the
        // count to about three quarters, so roughly 800000 becomes about 601000 and then about
        // 450000.
        while (Cells(level.min, level.max, cell) > MaxCells)
        {
            cell *= 1.1f;
        }
        Cell = cell;
        // Ceiling rounding lets the last row of cells run up to one cell past the level's far
        // side.
        Nx = Mathf.CeilToInt(level.size.x / cell);
        Ny = Mathf.CeilToInt(level.size.y / cell);
        Nz = Mathf.CeilToInt(level.size.z / cell);
        Count = Nx * Ny * Nz;
        Origin = level.min;
        // The key changes whenever the scene key, origin, dimensions or cell size change.
        Key = $"{sceneKey}|{Origin.x:0.0},{Origin.y:0.0},{Origin.z:0.0}|{Nx}x{Ny}x{Nz}|{cell:0.00}";
        // The offsets depend on Nx and Nz, so they are rebuilt for every new size.
        for (int d = 0; d < 27; d++)
        {
            Offset[d] = Dx[d] + Nx * (Dz[d] + Nz * Dy[d]);
        }
        return true;
    }

    /// <summary>
    /// Counts in float, so a huge box cannot overflow an int while it is compared with the budgets.
    /// </summary>
    private static float Cells(Vector3 min, Vector3 max, float cell) =>
        Mathf.Ceil((max.x - min.x) / cell) * Mathf.Ceil((max.y - min.y) / cell) * Mathf.Ceil((max.z - min.z) / cell);

    // Whether a point lies within a margin of a side where the level was cut off.
    public bool NearCutEdge(Vector3 p, float margin)
    {
        Vector3 min = Origin;
        // Uses the grid's full extent, which can reach past the measured box because of the
        // ceiling rounding.
        Vector3 max = Origin + new Vector3(Nx, Ny, Nz) * Cell;
        return (_cutMin.x == 1 && p.x < min.x + margin)
            || (_cutMax.x == 1 && p.x > max.x - margin)
            || (_cutMin.y == 1 && p.y < min.y + margin)
            || (_cutMax.y == 1 && p.y > max.y - margin)
            || (_cutMin.z == 1 && p.z < min.z + margin)
            || (_cutMax.z == 1 && p.z > max.z - margin);
    }

    private static void Anchor(Vector3 at, ref Bounds play, ref int count)
    {
        // The first anchor starts a zero-size box at its own position, so the default box at the
        // world origin is never included.
        if (count++ == 0)
        {
            play = new Bounds(at, Vector3.zero);
            return;
        }
        play.Encapsulate(at);
    }

    /// <summary>
    /// The job must complete before the arrays it writes are disposed; between batches the arrays
    /// are already freed and this does nothing.
    /// </summary>
    public void Cancel()
    {
        if (!_casting)
        {
            return;
        }
        _casting = false;
        _job.Complete();
        _commands.Dispose();
        _hits.Dispose();
    }

    // Casts the axis rays slab by slab over frames, then links the cells on a worker thread.
    public IEnumerator Build()
    {
        Stopwatch clock = Stopwatch.StartNew();
        _edges = new byte[Count];
        int layer = Nx * Nz;
        int rechecked = 0;
        float cell = Cell;
        Vector3[] axis = { Vector3.right, Vector3.up, Vector3.forward };
        // Slabs of 24000 cells, six rays each (144000 commands), are scheduled one at a time and
        // polled once a frame so the frame is not held up.
        for (int first = 0; first < Count; first += SlabCells)
        {
            int n = Mathf.Min(SlabCells, Count - first);
            NativeArray<RaycastCommand> commands = _commands = new NativeArray<RaycastCommand>(n * 6, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            NativeArray<RaycastHit> hits = _hits = new NativeArray<RaycastHit>(n * 6, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            for (int k = 0; k < n; k++)
            {
                Vector3 centre = Centre(first + k);
                for (int s = 0; s < 3; s++)
                {
                    // Each axis gets a ray from this centre to the next and another back from the
                    // next centre, so a surface met from behind by one ray can still be hit by the
                    // other.
                    commands[k * 6 + s * 2] = new RaycastCommand(centre, axis[s], cell, Physics.DefaultRaycastLayers, 1);
                    commands[k * 6 + s * 2 + 1] = new RaycastCommand(centre + axis[s] * cell, -axis[s], cell, Physics.DefaultRaycastLayers, 1);
                }
            }
            // At least 512 commands per job, and each command keeps a single hit.
            JobHandle job = _job = RaycastCommand.ScheduleBatch(commands, hits, 512, default);
            _casting = true;
            while (!job.IsCompleted)
            {
                yield return null;
            }
            job.Complete();
            for (int k = 0; k < n; k++)
            {
                int i = first + k;
                int x = i % Nx;
                int z = i / Nx % Nz;
                int y = i / layer;
                int open = 0;
                for (int s = 0; s < 3; s++)
                {
                    // Cells on the far face of an axis have no neighbour that way and keep the bit
                    // clear.
                    bool atEnd = s == 0 ? x + 1 >= Nx : s == 1 ? y + 1 >= Ny : z + 1 >= Nz;
                    if (atEnd)
                    {
                        continue;
                    }
                    // The results are ORed, so any level collider hit from either side sets bit 0
                    // and closes the line, e.g. 1|2 = 3; exactly 2 means the only hits were
                    // colliders the grid ignores.
                    int blocks = Blocks(hits[k * 6 + s * 2]) | Blocks(hits[k * 6 + s * 2 + 1]);
                    if (blocks == 2)
                    {
                        // Only colliders the grid ignores were hit: ask the finer test.
                        rechecked++;
                        Vector3 centre = Centre(i);
                        blocks = LevelRays.ClearForGrid(centre, centre + axis[s] * cell) ? 0 : 1;
                    }
                    if ((blocks & 1) == 0)
                    {
                        open |= 1 << s;
                    }
                }
                _edges[i] = (byte)open;
            }
            // Cleared before disposing, so a Cancel after this point does not free the arrays
            // again.
            _casting = false;
            commands.Dispose();
            hits.Dispose();
            yield return null;
        }
        long castMs = clock.ElapsedMilliseconds;
        // Link runs on a worker thread while the coroutine waits for it without blocking the
        // frame.
        Task link = Task.Run(Link);
        while (!link.IsCompleted)
        {
            yield return null;
        }
        // On failure Ready stays false and this build assigns no Open.
        if (link.IsFaulted)
        {
            Plugin.Log.LogWarning("Route grid: linking failed: " + link.Exception?.GetBaseException().Message);
            yield break;
        }
        int free = 0;
        foreach (byte edge in _edges)
        {
            // Sums the free bits; Count*3 in Stats is an upper bound, since far-face cells never
            // have that bit.
            free += (edge & 1) + (edge >> 1 & 1) + (edge >> 2 & 1);
        }
        Stats = $"{Nx}x{Ny}x{Nz} = {Count} cells of {Cell:0.00} m from {Origin} (around {Anchors} spawn points and item spawners, {Cut()}), {free} of {Count * 3} lines free, "
            + $"level {Level.min} to {Level.max}{_far}, {rechecked} re-cast, back faces {(Physics.queriesHitBackfaces ? "hit" : "not hit")}, rays {castMs} ms + links {clock.ElapsedMilliseconds - castMs} ms";
        // Set last, so a thread that reads Ready as true also sees Open and Stats.
        Ready = true;
    }

    /// <summary>
    /// Names the sides where Measure cut the level, for Stats.
    /// </summary>
    private string Cut()
    {
        StringBuilder sides = new StringBuilder();
        if (_cutMin.x == 1)
        {
            sides.Append(" -x");
        }
        if (_cutMax.x == 1)
        {
            sides.Append(" +x");
        }
        if (_cutMin.y == 1)
        {
            sides.Append(" below");
        }
        if (_cutMax.y == 1)
        {
            sides.Append(" above");
        }
        if (_cutMin.z == 1)
        {
            sides.Append(" -z");
        }
        if (_cutMax.z == 1)
        {
            sides.Append(" +z");
        }
        return sides.Length != 0 ? "level cut off at" + sides : "the whole level";
    }

    // 0: nothing hit, 1: a level collider, 2: only a collider the grid ignores.
    private static int Blocks(RaycastHit hit)
    {
        // A result with zero distance and zero normal is read as no hit.
        if (hit.distance == 0f && hit.normal == Vector3.zero)
        {
            return 0;
        }
        Collider collider = hit.collider;
        if (collider == null)
        {
            return 0;
        }
        return LevelRays.IgnoredForGrid(collider) ? 2 : 1;
    }

    // A step to any of the 26 neighbours is open when every axis line inside the
    // box spanned by the two cells is free; each step is set on both of its cells.
    private void Link()
    {
        uint[] open = new uint[Count];
        for (int y = 0; y < Ny; y++)
        {
            for (int z = 0; z < Nz; z++)
            {
                for (int x = 0; x < Nx; x++)
                {
                    int i = Index(x, y, z);
                    // Only directions 14..26 are visited; each is opposite one of 0..12, so
                    // setting both ends covers all 26 directions.
                    for (int d = 14; d < 27; d++)
                    {
                        int dx = Dx[d];
                        int dy = Dy[d];
                        int dz = Dz[d];
                        if (!Inside(x + dx, y + dy, z + dz))
                        {
                            continue;
                        }
                        // The box starts at the lower cell on each moved axis and spans 2 cells
                        // there, 1 elsewhere: a face step checks 1 line, an edge diagonal 4 lines,
                        // a corner diagonal all 12 lines of its 2x2x2 box.
                        int baseX = dx < 0 ? x - 1 : x;
                        int baseY = dy < 0 ? y - 1 : y;
                        int baseZ = dz < 0 ? z - 1 : z;
                        int spanX = dx != 0 ? 2 : 1;
                        int spanY = dy != 0 ? 2 : 1;
                        int spanZ = dz != 0 ? 2 : 1;
                        bool clear = true;
                        for (int oy = 0; oy < spanY && clear; oy++)
                        {
                            for (int oz = 0; oz < spanZ && clear; oz++)
                            {
                                for (int ox = 0; ox < spanX && clear; ox++)
                                {
                                    byte edge = _edges[Index(baseX + ox, baseY + oy, baseZ + oz)];
                                    // A line is tested from its lower cell, and only when the next
                                    // cell along that axis is still inside the box.
                                    if (ox + 1 < spanX && (edge & 1) == 0)
                                    {
                                        clear = false;
                                    }
                                    if (oy + 1 < spanY && (edge & 2) == 0)
                                    {
                                        clear = false;
                                    }
                                    if (oz + 1 < spanZ && (edge & 4) == 0)
                                    {
                                        clear = false;
                                    }
                                }
                            }
                        }
                        if (clear)
                        {
                            open[i] |= 1u << d;
                            // Bit 26-d on the neighbour is the same step taken back.
                            open[i + Offset[d]] |= 1u << (26 - d);
                        }
                    }
                }
            }
        }
        // Assigned only when complete, so no reader sees a half-filled array.
        Open = open;
    }
}
