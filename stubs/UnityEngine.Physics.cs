// Stand-in for Unity's physics and navigation: axis-aligned box colliders, rays, rigid bodies, nav floor rectangles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationZ = 64 }

    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "Player", "Enemy" };
        public int value;

        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Aggregate(0, (m, n) => NameToLayer(n) < 0 ? m : m | 1 << NameToLayer(n));
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // Slab test against the box around the object's position; its rotation is left out.
        internal bool Hit(Vector3 origin, Vector3 dir, out float distance)
        {
            // The near distance starts at 0, so a ray that starts inside a box hits it at distance
            // 0. Unity's raycasts do not detect a collider that contains the ray's origin.
            distance = 0f;
            float far = float.MaxValue;
            var min = transform.position + center - size / 2f;
            var max = min + size;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                distance = Mathf.Max(distance, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (distance > far) return false;
            }
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var dir = direction.normalized;
            foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
                if ((layerMask & 1 << box.gameObject.layer) != 0 && box.Hit(origin, dir, out var d) && d <= maxDistance)
                    yield return new RaycastHit { point = origin + dir * d, distance = d, collider = box };
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = Cast(origin, direction, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider;
        }

        /// <summary>
        /// The trigger setting is ignored in this stub, and only box colliders are tested.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            int n = 0;
            foreach (var hit in Cast(origin, direction, maxDistance, layerMask))
                if (n < results.Length) results[n++] = hit;
            return n;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Stand-in only: the walkable floor, as rectangles on the ground (x1, z1, x2, z2).
        public static readonly List<(float x1, float z1, float x2, float z2)> floors = new List<(float, float, float, float)>();

        /// <summary>
        /// The area mask is ignored, and every point found has a height of 0. A real nav mesh gives
        /// the height of its surface.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var f in floors)
            {
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, Mathf.Min(f.x1, f.x2), Mathf.Max(f.x1, f.x2)), 0f,
                    Mathf.Clamp(sourcePosition.z, Mathf.Min(f.z1, f.z2), Mathf.Max(f.z1, f.z2)));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best) { best = d; hit.position = p; }
            }
            return best < float.MaxValue;
        }
    }
}
