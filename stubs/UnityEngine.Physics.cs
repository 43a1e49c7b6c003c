// Stand-in for UnityEngine's physics: box and mesh colliders, rigidbodies, layers and ray tests.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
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
        public abstract Bounds bounds { get; }
        /// <summary>The nearest hit of the ray on this collider's outside within max, if any.</summary>
        internal abstract bool Raycast(Vector3 origin, Vector3 dir, float max, out RaycastHit hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1, 1, 1);
        /// <summary>
        /// This box ignores the transform's rotation and scale. Its bounds are the position plus
        /// center with the raw size, and Raycast tests those bounds. In Unity, a collider's world
        /// bounds grow with the transform's scale and rotation.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);

        /// <summary>Slab test; a ray that starts inside the box does not hit it.</summary>
        internal override bool Raycast(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            var b = bounds;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i], d = dir[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tNear) { tNear = t1; axis = i; }
                tFar = Math.Min(tFar, t2);
            }
            if (tNear > tFar || tNear < 0 || tNear > max) return false;
            var normal = Vector3.zero;
            normal[axis] = -Math.Sign(dir[axis]);
            hit = new RaycastHit { point = origin + dir * tNear, distance = tNear, collider = this, normal = normal };
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds
        {
            // As with the box, only the position moves the mesh's bounds and its triangles here,
            // while Unity also applies rotation and scale.
            get { var b = Mesh.BoundsOf(sharedMesh.verts); b.center += transform.position; return b; }
        }

        /// <summary>Ray against each triangle's front face (Moller-Trumbore); physics keeps its
        /// own copy of the triangles, so an unreadable mesh collides too.</summary>
        internal override bool Raycast(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            bool found = false;
            foreach (var (a, b, c) in sharedMesh.Triangles(transform.position))
            {
                Vector3 e1 = b - a, e2 = c - a, n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, dir) >= 0) continue; // back face or parallel
                var p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p), inv = 1 / det;
                var s = origin - a;
                float u = Vector3.Dot(s, p) * inv;
                var q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(dir, q) * inv, t = Vector3.Dot(e2, q) * inv;
                if (u < 0 || v < 0 || u + v > 1 || t < 0 || t > max || found && t >= hit.distance) continue;
                hit = new RaycastHit { point = origin + dir * t, normal = n.normalized, distance = t, collider = this };
                found = true;
            }
            return found;
        }
    }

    public struct LayerMask
    {
        /// <summary>Unity's built-in layers, and the game's Terrain and Prop.</summary>
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Terrain", "Prop" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
            => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Every enabled collider in the scene on a layer in the mask.</summary>
        internal static IEnumerable<Collider> Colliders(int layerMask)
            => GameObject.all.Where(g => (layerMask >> g.layer & 1) != 0)
                .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            var dir = direction.normalized;
            foreach (var c in Colliders(layerMask))
            {
                if (count == results.Length) break;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (c.Raycast(origin, dir, maxDistance, out var hit)) results[count++] = hit;
            }
            return count;
        }
    }
}
