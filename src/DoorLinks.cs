using System.Collections.Generic;
using UnityEngine;

namespace SoundPropagation
{
    // Which grid links run through a door's solid, found per door from its colliders at rest pose.
    internal sealed class DoorLinks
    {
        private const float ClosedDegrees = 15f;

        public readonly NavGrid Grid;
        public readonly Door[] Doors;
        public readonly uint[] Mask;      // link steps that run through a door, same layout as Grid.Open
        public readonly Dictionary<int, int> DoorOfStep = new Dictionary<int, int>(); // cell*27+step -> door
        private readonly List<KeyValuePair<int, Matrix4x4>> _boxes = new List<KeyValuePair<int, Matrix4x4>>();

        /// <summary>
        /// Each door crossing adds two entries, one per direction.
        /// </summary>
        public int Steps => DoorOfStep.Count;

        private DoorLinks(NavGrid grid, Door[] doors)
        {
            Grid = grid;
            Doors = doors;
            Mask = new uint[grid.Count];
        }

        // Which doors are shut now: within ClosedDegrees of their rest rotation
        public bool[] Closed(bool[] into)
        {
            // The caller's array is reused when its length matches the door count; otherwise a new
            // one is allocated.
            if (into == null || into.Length != Doors.Length) into = new bool[Doors.Length];
            for (int i = 0; i < Doors.Length; i++)
            {
                var door = Doors[i];
                // Rest pose is identity local rotation. A destroyed door counts as open. Example:
                // a door swung 10° is shut, one at 20° is open.
                into[i] = door && Quaternion.Angle(door.transform.localRotation, Quaternion.identity) < ClosedDegrees;
            }
            return into;
        }

        // Whether step k out of cell u runs through a door that is shut
        public bool Shut(int u, int k, bool[] closed)
        {
            // The mask test first skips the dictionary lookup for steps that cross no door. A door
            // index past the end of closed counts as open.
            if ((Mask[u] & (1 << k)) == 0) return false;
            return DoorOfStep.TryGetValue(u * 27 + k, out var d) && d < closed.Length && closed[d];
        }

        public static DoorLinks Tag(NavGrid grid)
        {
            // A door's index in this array is its id in DoorOfStep, _boxes and the closed array.
            var doors = Object.FindObjectsOfType<Door>();
            var result = new DoorLinks(grid, doors);
            var corners = new Vector3[8]; // one scratch array for the whole pass: Mark reads it and keeps nothing
            for (int d = 0; d < doors.Length; d++)
            {
                var door = doors[d];
                var chain = door.transform;
                // Parent chain with the door's own rotation dropped, so the box is taken at the closed pose
                var up = (chain.parent ? chain.parent.localToWorldMatrix : Matrix4x4.identity)
                    * Matrix4x4.TRS(chain.localPosition, Quaternion.identity, chain.localScale);
                // down takes world space into the door's local space, and up takes it back out
                // with the door's rotation left out.
                var down = chain.worldToLocalMatrix;
                foreach (var col in door.GetComponentsInChildren<Collider>(true))
                {
                    if (col.isTrigger || !BoxOf(col, out var centre, out var size)) continue;
                    size = Vector3.Max(size, Vector3.one * .05f); // a flat collider gets a minimum thickness
                    // TRS rather than AABB-of-corners, so rotated slabs stay tight
                    var box = up * down * col.transform.localToWorldMatrix * Matrix4x4.TRS(centre, Quaternion.identity, size);
                    result.Mark(d, box, corners);
                    // The inverse is kept so CrossesShut can map segment ends straight into
                    // unit-box space.
                    result._boxes.Add(new KeyValuePair<int, Matrix4x4>(d, box.inverse));
                }
            }
            return result;
        }

        // BoxColliders give their own box; MeshColliders use their mesh's local bounds.
        private static bool BoxOf(Collider col, out Vector3 centre, out Vector3 size)
        {
            // Collider types other than these two are skipped.
            if (col is BoxCollider box)
            {
                centre = box.center;
                size = box.size;
                return true;
            }
            if (col is MeshCollider mesh && mesh.sharedMesh)
            {
                centre = mesh.sharedMesh.bounds.center;
                size = mesh.sharedMesh.bounds.size;
                return true;
            }
            centre = size = Vector3.zero;
            return false;
        }

        // corners: scratch array for the box's eight corners
        private void Mark(int door, Matrix4x4 box, Vector3[] corners)
        {
            // box maps the unit cube spanning -.5 to .5 into world space; inverse maps world
            // points back into it.
            var inverse = box.inverse;
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                corners[i] = box.MultiplyPoint3x4(new Vector3((i & 1) - .5f, ((i >> 1) & 1) - .5f, ((i >> 2) & 1) - .5f));
                min = Vector3.Min(min, corners[i]);
                max = Vector3.Max(max, corners[i]);
            }
            var d = Grid.Cell;
            // A one-cell margin on each side, since a link from a cell outside the box can still
            // pass through it.
            var lo = (min - Grid.Origin) / d - Vector3.one;
            var hi = (max - Grid.Origin) / d + Vector3.one;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(lo.x)), y0 = Mathf.Max(0, Mathf.FloorToInt(lo.y)), z0 = Mathf.Max(0, Mathf.FloorToInt(lo.z));
            int x1 = Mathf.Min(Grid.Nx - 1, Mathf.FloorToInt(hi.x)), y1 = Mathf.Min(Grid.Ny - 1, Mathf.FloorToInt(hi.y)), z1 = Mathf.Min(Grid.Nz - 1, Mathf.FloorToInt(hi.z));
            var open = Grid.Open;
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                    {
                        int a = Grid.Index(x, y, z);
                        var m = open[a];
                        if (m == 0) continue;
                        var pa = inverse.MultiplyPoint3x4(Grid.Centre(a)); // one inverse transform per end, not per test
                        for (int k = 0; k < 27; k++)
                        {
                            if ((m & (1 << k)) == 0) continue;
                            int b = a + Grid.Offset[k];
                            // A step already marked keeps its first door. 26 - k is taken as the
                            // reverse step, so the link is marked from both ends.
                            if ((Mask[a] & (1 << k)) == 0 && Crosses(pa, inverse.MultiplyPoint3x4(Grid.Centre(b))))
                            {
                                Mask[a] |= 1u << k; Mask[b] |= 1u << (26 - k);
                                DoorOfStep[a * 27 + k] = door;
                                DoorOfStep[b * 27 + (26 - k)] = door;
                            }
                        }
                    }
        }

        // Straight line against the boxes of doors that are shut now.
        public bool CrossesShut(Vector3 a, Vector3 b, bool[] closed)
        {
            foreach (var pair in _boxes)
            {
                // Doors past the end of closed count as open.
                if (pair.Key >= closed.Length || !closed[pair.Key]) continue;
                if (Crosses(pair.Value.MultiplyPoint3x4(a), pair.Value.MultiplyPoint3x4(b))) return true;
            }
            return false;
        }

        /// <summary>
        /// Slab test of segment p-q (t from 0 to 1) against the unit cube centred on the origin.
        /// Example: p = (-1,0,0), q = (1,0,0) enters at t = .25 and leaves at .75, so it crosses.
        /// </summary>
        private static bool Crosses(Vector3 p, Vector3 q)
        {
            float t0 = 0, t1 = 1;
            var dir = q - p;
            for (int axis = 0; axis < 3; axis++)
            {
                float p0 = p[axis], d = dir[axis];
                // On an axis the segment runs parallel to, it must already lie inside that slab.
                if (Mathf.Abs(d) < 1e-6f) { if (p0 < -.5f || p0 > .5f) return false; continue; }
                float near = (-.5f - p0) / d, far = (.5f - p0) / d;
                if (near > far) { var s = far; far = near; near = s; }
                t0 = Mathf.Max(t0, near);
                t1 = Mathf.Min(t1, far);
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}
