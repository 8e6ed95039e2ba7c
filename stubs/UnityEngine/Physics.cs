// Stand-in for UnityEngine's physics: the engine can't be had here. Colliders are axis-aligned boxes
// around their transform, rays hit the nearest one on the masked layers, and ignored collider pairs
// are kept for the game's physics to honour. Bodies keep pose and velocity; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public Vector3 center;
        public bool isTrigger;
        public bool enabled = true;
        internal abstract Vector3 HalfExtents { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal override Vector3 HalfExtents => size * 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        internal override Vector3 HalfExtents => new Vector3(radius, height * 0.5f, radius);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        internal static void Reset() => ignored.Clear();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            // Both orders are kept, so a pair reads the same whichever collider is named first.
            if (ignore)
            {
                ignored.Add((collider1, collider2));
                ignored.Add((collider2, collider1));
            }
            else
            {
                ignored.Remove((collider1, collider2));
                ignored.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));

        /// <summary>Transforms are the bodies' poses here, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            direction.Normalize();
            foreach (Collider collider in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || (layerMask & (1 << collider.gameObject.layer)) == 0 ||
                    (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    continue;
                // A ray that starts inside a box hits it here at distance 0, unlike Unity, whose
                // raycasts do not report colliders that contain the ray's origin.
                if (HitBox(origin, direction, collider.transform.position + collider.center, collider.HalfExtents, out float distance, out Vector3 normal) &&
                    distance <= maxDistance && (!found || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = collider };
                    found = true;
                }
            }
            return found;
        }

        /// <summary>The slab test: where the ray enters the box, and the face it enters through.</summary>
        private static bool HitBox(Vector3 origin, Vector3 direction, Vector3 center, Vector3 half, out float distance, out Vector3 normal)
        {
            float near = 0f, far = float.MaxValue;
            normal = Vector3.up;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] min = { center.x - half.x, center.y - half.y, center.z - half.z }, max = { center.x + half.x, center.y + half.y, center.z + half.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                float sign = t1 < t2 ? -1f : 1f;
                if (Math.Min(t1, t2) > near)
                {
                    near = Math.Min(t1, t2);
                    float[] n = new float[3];
                    n[axis] = sign;
                    normal = new Vector3(n[0], n[1], n[2]);
                }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far;
        }
    }
}
