using System.Collections.Generic;
using UnityEngine;

namespace SoundPropagation
{
    // Shared ray primitives for level geometry, so every caller uses the same collider filter.
    internal static class LevelRays
    {
        /// <summary>
        /// Shared by every ray here, so hits are valid only until the next cast; at most 128 are
        /// returned per ray.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[128];
        private static int _rays;

        /// <summary>
        /// Returns the rays cast since the last call and resets the count.
        /// </summary>
        public static int TakeRayCount() { var n = _rays; _rays = 0; return n; }

        // Most walls counted along one segment.
        public const int MaxWalls = 6;

        // Thickness given to a single face, and the least thickness of a paired wall.
        private const float SheetMetres = .1f;
        // Faces closer together than this are paired into one wall.
        private const float MaxWallMetres = 2f;

        // Backwards-running rays must not re-hit the surface they just left.
        private const float Skin = .01f;

        // The emitting body: its own colliders around its point are skipped.
        private static Transform _body;
        private static Vector3 _bodyPoint;

        public static bool Clear(Vector3 a, Vector3 b)
        {
            var d = b - a;
            var len = d.magnitude;
            // Segments under 2 cm count as clear.
            if (len < Skin * 2) return true;
            d /= len;
            // A ray starting inside a collider does not report it, so casting from both ends
            // catches a wall that either end sits in.
            return FirstHit(a, d, len) < 0f && FirstHit(b, -d, len) < 0f;
        }

        public static void SetBody(Transform body, Vector3 at) { _body = body; _bodyPoint = at; }

        // Only within the body's own volume: a wall anywhere near the speaker must still break the path.
        private static bool OwnBody(Collider c)
        {
            if (!_body || !c.transform.IsChildOf(_body)) return false;
            var bounds = c.bounds;
            // Expand grows the size by .6, so the body's point may lie up to .3 m outside each
            // collider.
            bounds.Expand(.6f);
            return bounds.Contains(_bodyPoint);
        }

        // Nearest hit beyond the start, anything not ignored counts as a wall.
        // Returns -1 when the ray runs clear.
        public static float FirstHit(Vector3 from, Vector3 dir, float range)
            => FirstHit(from, dir, range, out _);

        public static float FirstHit(Vector3 from, Vector3 dir, float range, out Collider hit)
        {
            _rays++;
            // Trigger volumes never occlude.
            int n = Physics.RaycastNonAlloc(from, dir, Hits, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = -1f;
            hit = null;
            for (int i = 0; i < n; i++)
            {
                var c = Hits[i].collider;
                if (Ignored(c)) continue;
                // Hits come unordered; farther hits are dropped before the costlier OwnBody test.
                if (best >= 0f && Hits[i].distance >= best) continue;
                if (_body && OwnBody(c)) continue;
                best = Hits[i].distance;
                hit = c;
            }
            return best;
        }

        private const float ProbeStep = .02f;
        private static readonly float[] Entries = new float[12];
        private static readonly float[] Exits = new float[12];
        private static readonly float[] Faces = new float[24];
        private static readonly byte[] FaceSeen = new byte[24];
        private static readonly Dictionary<int, bool> IgnoredColliders = new Dictionary<int, bool>();

        // Triggers, players, moving rigidbodies and items are not walls. The answer never changes
        // per collider, so it is cached by instance id; the cache is cleared if it grows large.
        public static bool Ignored(Collider c)
        {
            var id = c.GetInstanceID();
            if (IgnoredColliders.TryGetValue(id, out var result)) return result;
            var body = c.attachedRigidbody;
            result = c.isTrigger
                || c.GetComponentInParent<FirstPersonController>() != null
                || body && !body.isKinematic
                || c.GetComponentInParent<ItemBehaviour>() != null;
            // Past 4096 entries the cache is cleared and refilled on demand.
            if (IgnoredColliders.Count > 4096) IgnoredColliders.Clear();
            IgnoredColliders[id] = result;
            return result;
        }

        // The grid capture also skips colliders that can move: any rigidbody, and doors.
        // It keeps its own cache.
        private static readonly Dictionary<int, bool> MovingColliders = new Dictionary<int, bool>();

        public static bool IgnoredForGrid(Collider c)
        {
            if (Ignored(c)) return true;
            var id = c.GetInstanceID();
            if (MovingColliders.TryGetValue(id, out var result)) return result;
            // Any rigidbody, kinematic included, and anything under a Door.
            result = c.attachedRigidbody || c.GetComponentInParent<Door>() != null;
            if (MovingColliders.Count > 4096) MovingColliders.Clear();
            MovingColliders[id] = result;
            return result;
        }

        // Line of sight as the grid capture sees it, tested from both ends.
        public static bool ClearForGrid(Vector3 a, Vector3 b)
        {
            var d = b - a;
            var len = d.magnitude;
            d /= len;
            return !AnyForGrid(a, d, len) && !AnyForGrid(b, -d, len);
        }

        private static bool AnyForGrid(Vector3 from, Vector3 dir, float range)
        {
            _rays++;
            var n = Physics.RaycastNonAlloc(from, dir, Hits, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (!IgnoredForGrid(Hits[i].collider)) return true;
            return false;
        }

        // Counts the walls between a and b and their total thickness; spans receives each wall's
        // start and end distance from a. isOpen tells whether a point lies in open air.
        public static void Crossing(Vector3 a, Vector3 b, out int walls, out float metres,
            List<float> spans = null, System.Func<Vector3, bool> isOpen = null)
        {
            walls = 0;
            metres = 0f;
            spans?.Clear();
            var d = b - a;
            var len = d.magnitude;
            if (len < Skin * 2) return;
            d /= len;

            // March from each end, collecting the faces hit on the way in and on the way out
            int enters = March(a, d, len, Entries);
            // Nothing hit from either end means no walls, so the return march is skipped.
            if (enters == 0 && FirstHit(b, -d, len) < 0f) return;
            int exitCount = March(b, -d, len, Exits);
            // Exit distances become distances from a, so they descend in path order; the merge
            // walks them from the end.
            for (int i = 0; i < exitCount; i++) Exits[i] = len - Exits[i];

            // Merge in path order; an entry and an exit at almost the same distance are one face
            int n = 0, ei = 0, xi = exitCount - 1;
            // Faces holds 24, enough for 12 entries plus 12 exits.
            while ((ei < enters || xi >= 0) && n < Faces.Length)
            {
                // An entry and an exit within 3 cm are one face seen from both sides (FaceSeen 3;
                // 1 is entry only, 2 is exit only).
                if (ei < enters && xi >= 0 && Mathf.Abs(Entries[ei] - Exits[xi]) <= Skin * 3f)
                {
                    Faces[n] = Entries[ei++]; FaceSeen[n++] = 3; xi--;
                }
                else if (xi < 0 || (ei < enters && Entries[ei] < Exits[xi])) { Faces[n] = Entries[ei++]; FaceSeen[n++] = 1; }
                else { Faces[n] = Exits[xi--]; FaceSeen[n++] = 2; }
            }
            for (int i = 0; i < n && walls < MaxWalls; i++)
            {
                // The last face has no partner, so its gap is infinite and it becomes a single
                // sheet.
                float gap = i + 1 < n ? Faces[i + 1] - Faces[i] : float.MaxValue;
                // An entry face followed by an exit face bounds one solid; a wider gap counts as
                // solid when its mid point is not in open air
                bool solid = i + 1 < n && FaceSeen[i] == 1 && FaceSeen[i + 1] == 2;
                if (!solid && gap > MaxWallMetres && i + 1 < n && isOpen != null)
                    solid = !isOpen(a + d * (Faces[i] + gap * .5f));
                // Two paired faces make one wall at least SheetMetres thick. Example: faces at 3.0
                // and 3.25 give one wall of .25 m; a lone face at 5 gives 5 to 5.1. A gap within
                // MaxWallMetres implies i + 1 < n.
                if (solid || gap <= MaxWallMetres)
                {
                    Add(Faces[i], Mathf.Max(Faces[i + 1], Faces[i] + SheetMetres), ref walls, ref metres, spans);
                    i++;
                }
                else Add(Faces[i], Faces[i] + SheetMetres, ref walls, ref metres, spans);
            }
        }

        static void Add(float from, float to, ref int walls, ref float metres, List<float> spans)
        {
            walls++; metres += to - from;
            if (spans != null) { spans.Add(from); spans.Add(to); }
        }

        static int March(Vector3 from, Vector3 dir, float len, float[] into)
        {
            int n = 0;
            // After each hit the loop steps a further ProbeStep past the face before casting
            // again. Example: a hit at 1.0 gives the next ray a start of 1.02. At most into.Length
            // faces are collected.
            for (float start = 0f; n < into.Length && start < len; start += ProbeStep)
            {
                float h = FirstHit(from + dir * start, dir, len - start);
                if (h < 0f) break;
                start += h;
                into[n++] = start;
            }
            return n;
        }
    }
}
