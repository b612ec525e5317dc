// Stand-in for the Unity engine: colliders and ray casts (no simulation, only queries).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        bool on = true;

        public bool enabled { get => on; set => on = value; }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!on || !gameObject.activeInHierarchy || !Hit(ray, maxDistance, out float t)) return false;
            hitInfo = new RaycastHit { collider = this, point = ray.GetPoint(t), distance = t };
            return true;
        }

        // Distance along the ray to the first surface crossed, within maxDistance.
        internal virtual bool Hit(Ray ray, float maxDistance, out float distance) { distance = 0; return false; }

        // The ray in the collider's local space, parametrised by world distance; false when the transform is singular.
        internal bool LocalRay(Ray ray, out Vector3 origin, out Vector3 direction)
        {
            Matrix4x4 inv = transform.localToWorldMatrix.inverse;
            origin = inv.MultiplyPoint3x4(ray.origin); direction = inv.MultiplyVector(ray.direction);
            return direction.sqrMagnitude > 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        // Slab test; like the engine, a ray starting inside the box does not hit it.
        internal override bool Hit(Ray ray, float maxDistance, out float distance)
        {
            distance = 0;
            if (!LocalRay(ray, out Vector3 o, out Vector3 d)) return false;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float half = Math.Abs(size[i]) * 0.5f, lo = center[i] - half, hi = center[i] + half;
                if (d[i] == 0f) { if (o[i] < lo || o[i] > hi) return false; continue; }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = Math.Max(near, t1); far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (near < 0f || near > maxDistance) return false;
            distance = near;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // Möller–Trumbore against every triangle, both faces, in local space.
        internal override bool Hit(Ray ray, float maxDistance, out float distance)
        {
            distance = 0;
            if (sharedMesh == null || !LocalRay(ray, out Vector3 o, out Vector3 d)) return false;
            Vector3[] v = sharedMesh.vertices; int[] tri = sharedMesh.triangles;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                // Only edge-on triangles are dropped, and no sign test culls back faces, which
                // Unity's ray casts against mesh colliders skip by default.
                if (Math.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t >= 0f && t <= maxDistance && t < best) best = t;
            }
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            return true;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            // The mask -1 searches every layer, including layer 2, which Unity's default mask for
            // this overload leaves out.
            var hits = Cast(ray, maxDistance, -1);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return direction.sqrMagnitude > 0f && Raycast(new Ray(origin, direction), out hitInfo, maxDistance);
        }

        /// <summary>
        /// Every layer is searched here too, unlike Unity's default mask for this overload.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => Cast(ray, maxDistance, -1).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray, maxDistance, layerMask).ToArray();

        // Transforms are read directly at every query, so there is nothing to sync.
        public static void SyncTransforms() { }

        // Hits on enabled colliders of active objects in the mask, nearest first.
        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude == 0f) return hits;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Raycast(ray, out RaycastHit hit, maxDistance))
                    hits.Add(hit);
            // Unity promises no order for RaycastAll results, while this stub sorts them by
            // distance and Raycast takes the first.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
