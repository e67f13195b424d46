// Stand-in for the Unity engine: colliders, rigidbodies and ray casts, with the batched ray casts of Unity.Collections and Unity.Jobs.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // A mesh here is only its local box; mesh colliders are cast as that box.
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The collider's shape as a box in its transform's local space; false when it has none.
        internal abstract bool LocalBox(out Vector3 centre, out Vector3 size);

        // The world box around the eight corners of the oriented box.
        public Bounds bounds
        {
            get
            {
                if (!LocalBox(out var centre, out var size)) return new Bounds(transform.position, Vector3.zero);
                WorldBox(transform.localToWorldMatrix, centre, size, out var min, out var max);
                return new Bounds((min + max) * .5f, max - min);
            }
        }

        internal static void WorldBox(Matrix4x4 toWorld, Vector3 centre, Vector3 size, out Vector3 min, out Vector3 max)
        {
            min = Vector3.positiveInfinity;
            max = Vector3.negativeInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                var local = centre + Vector3.Scale(size * .5f, new Vector3((corner & 1) * 2 - 1, (corner & 2) - 1, (corner >> 1 & 2) - 1));
                var world = toWorld.MultiplyPoint3x4(local);
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 centre, out Vector3 size)
        {
            centre = center;
            size = this.size;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool LocalBox(out Vector3 centre, out Vector3 size)
        {
            var mesh = sharedMesh;
            centre = mesh ? mesh.bounds.center : Vector3.zero;
            size = mesh ? mesh.bounds.size : Vector3.zero;
            return mesh;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public static class Physics
    {
        // Every layer but Ignore Raycast.
        public const int DefaultRaycastLayers = ~(1 << 2);
        // Colliders here are boxes, which have no back faces to hit.
        public static bool queriesHitBackfaces { get; set; }

        private static readonly List<RaycastHit> Found = new List<RaycastHit>();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Cast(origin, direction, maxDistance, layerMask, Shapes(queryTriggerInteraction), Found);
            int count = System.Math.Min(Found.Count, results.Length);
            Found.CopyTo(0, results, 0, count);
            return count;
        }

        // A collider's box with its maps to and from world space, taken once per query or batch.
        internal struct Shape
        {
            public Collider Collider;
            public int Layer;
            public Vector3 Centre, Size, Min, Max;
            public Matrix4x4 ToWorld, ToLocal;
        }

        // The enabled colliders on active objects that the query may hit.
        internal static Shape[] Shapes(QueryTriggerInteraction triggers)
        {
            var shapes = new List<Shape>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || collider.isTrigger && triggers == QueryTriggerInteraction.Ignore
                    || !collider.LocalBox(out var centre, out var size)) continue;
                var toWorld = collider.transform.localToWorldMatrix;
                Collider.WorldBox(toWorld, centre, size, out var min, out var max);
                shapes.Add(new Shape { Collider = collider, Layer = collider.gameObject.layer, Centre = centre, Size = size, Min = min, Max = max, ToWorld = toWorld, ToLocal = toWorld.inverse });
            }
            return shapes.ToArray();
        }

        // Puts in a hit for every shape on the mask's layers that the ray enters within maxDistance,
        // unordered as in the engine.
        internal static void Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, Shape[] shapes, List<RaycastHit> into)
        {
            into.Clear();
            if (direction.sqrMagnitude == 0f) return;
            direction = direction.normalized;
            // The box around the whole segment rules out most shapes before the exact test.
            var end = origin + direction * maxDistance;
            Vector3 low = Vector3.Min(origin, end), high = Vector3.Max(origin, end);
            for (int i = 0; i < shapes.Length; i++)
            {
                ref var shape = ref shapes[i];
                if ((layerMask & 1 << shape.Layer) == 0 || low.x > shape.Max.x || high.x < shape.Min.x
                    || low.y > shape.Max.y || high.y < shape.Min.y || low.z > shape.Max.z || high.z < shape.Min.z) continue;
                if (Enter(shape, origin, direction, maxDistance, out var hit)) into.Add(hit);
            }
        }

        // Slab test in the collider's local space. The map to local space is affine, so the ray's
        // parameter there is still the world distance.
        private static bool Enter(in Shape shape, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var start = shape.ToLocal.MultiplyPoint3x4(origin);
            var step = shape.ToLocal.MultiplyPoint3x4(origin + direction) - start;
            if (step.sqrMagnitude == 0f || float.IsNaN(step.x)) return false;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int face = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                float half = Mathf.Abs(shape.Size[axis]) * .5f, low = shape.Centre[axis] - half, high = shape.Centre[axis] + half;
                if (step[axis] == 0f)
                {
                    if (start[axis] < low || start[axis] > high) return false;
                    continue;
                }
                float near = (low - start[axis]) / step[axis], far = (high - start[axis]) / step[axis];
                if (near > far) (near, far) = (far, near);
                if (near > enter) { enter = near; face = axis; }
                exit = Mathf.Min(exit, far);
            }
            // A ray starting inside (enter < 0) does not hit the collider, as in the engine.
            if (enter > exit || enter < 0f || enter > maxDistance) return false;
            hit.collider = shape.Collider;
            hit.distance = enter;
            hit.point = origin + direction * enter;
            hit.normal = FaceNormal(shape.ToWorld, face, direction);
            return true;
        }

        // The face's two edge directions in world space span it, so their cross product is its
        // normal, turned to face the ray.
        private static Vector3 FaceNormal(Matrix4x4 toWorld, int axis, Vector3 direction)
        {
            var zero = toWorld.MultiplyPoint3x4(Vector3.zero);
            var first = toWorld.MultiplyPoint3x4(Unit((axis + 1) % 3)) - zero;
            var second = toWorld.MultiplyPoint3x4(Unit((axis + 2) % 3)) - zero;
            var normal = Vector3.Cross(first, second).normalized;
            return Vector3.Dot(normal, direction) > 0f ? -normal : normal;
        }

        private static Vector3 Unit(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
    }

    public struct RaycastCommand
    {
        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public int layerMask { get; set; }
        public int maxHits { get; set; }

        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue, int layerMask = Physics.DefaultRaycastLayers, int maxHits = 1)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        // Runs every command now, so the handle is complete at once. Command i owns results
        // i * maxHits on, nearest first; unused slots are a default hit (no collider, zero distance
        // and normal). Triggers are hit, as the engine's global setting has it by default.
        public static Unity.Jobs.JobHandle ScheduleBatch(Unity.Collections.NativeArray<RaycastCommand> commands,
            Unity.Collections.NativeArray<RaycastHit> results, int minCommandsPerJob, Unity.Jobs.JobHandle dependsOn = default)
        {
            var shapes = Physics.Shapes(QueryTriggerInteraction.UseGlobal);
            var found = new List<RaycastHit>();
            for (int i = 0; i < commands.Length; i++)
            {
                var command = commands[i];
                Physics.Cast(command.from, command.direction, command.distance, command.layerMask, shapes, found);
                if (found.Count > 1) found.Sort((a, b) => a.distance.CompareTo(b.distance));
                for (int slot = 0; slot < command.maxHits; slot++)
                    results[i * command.maxHits + slot] = slot < found.Count ? found[slot] : default;
            }
            return default;
        }
    }
}

namespace Unity.Jobs
{
    // Batches run when scheduled, so every handle is already complete.
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    // A managed array; copies of the struct share it, as copies of the engine's handle share its memory.
    public struct NativeArray<T> : System.IDisposable where T : struct
    {
        private T[] _items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            _items = new T[length];
        }

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public int Length => _items?.Length ?? 0;
        public void Dispose() => _items = null;
    }
}
