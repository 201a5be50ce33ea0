// Stand-in for Unity's physics (UnityEngine's Physics, Collider, BoxCollider, Rigidbody, RaycastHit): no engine
// runs here, so the world is axis-aligned boxes (the ground is one large box) that raycasts and sphere casts
// test against, and rigidbodies are plain state the host moves. IgnoreCollision is recorded so it can be shown.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds { min = transform.position, max = transform.position };
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);

        public override Bounds bounds
        {
            get
            {
                // Rotation and scale of the transform are ignored here, unlike Unity, whose bounds
                // enclose the rotated and scaled box.
                Vector3 c = transform.position + center, h = size * 0.5f;
                return new Bounds { min = c - h, max = c + h };
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) Ignored.Add((a, b)); else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b)) || Ignored.Contains((b, a));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction query)
        {
            // The query argument is ignored in this stub, unlike Unity, which uses it to decide
            // whether trigger colliders are hit.
            hit = Cast(origin, direction, 0f, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault();
            return hit.collider != null;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            int n = 0;
            foreach (RaycastHit h in Cast(origin, direction, radius, maxDistance, layerMask))
                if (n < results.Length) results[n++] = h;
            return n;
        }

        // A sphere cast is a ray against each box grown by the radius; casts starting inside a box don't see it.
        private static IEnumerable<RaycastHit> Cast(Vector3 o, Vector3 dir, float radius, float max, int mask)
        {
            dir = dir.normalized;
            // Only box colliders are tested in this stub, whereas Unity's casts hit every collider
            // type.
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!box.enabled || (mask & (1 << box.gameObject.layer)) == 0) continue;
                Bounds b = box.bounds;
                Vector3 grow = new Vector3(radius, radius, radius);
                if (Slab(o, dir, b.min - grow, b.max + grow, out float t) && t <= max)
                    yield return new RaycastHit { distance = t, point = o + dir * t, collider = box };
            }
        }

        private static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter)
        {
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < lo[i] || os[i] > hi[i]) { enter = 0; return false; }
                    continue;
                }
                float a = (lo[i] - os[i]) / ds[i], b = (hi[i] - os[i]) / ds[i];
                t0 = Math.Max(t0, Math.Min(a, b));
                t1 = Math.Min(t1, Math.Max(a, b));
            }
            enter = t0;
            return t0 <= t1 && t0 >= 0f;
        }
    }
}
