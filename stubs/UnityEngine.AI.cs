// Stand-in for UnityEngine.AI's NavMesh: collecting collider sources, an asynchronous bake of
// their upward faces, registered NavMesh data, nearest-point sampling and a plain path query.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }
    public enum NavMeshBuildSourceShape { Mesh = 0, Box = 2 }
    public struct NavMeshBuildMarkup { }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
        public float agentSlope { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        internal readonly int agentTypeID;
        internal List<(Vector3, Vector3, Vector3)> faces = new List<(Vector3, Vector3, Vector3)>();
        internal bool cancelled;
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        public bool valid => data != null && NavMesh.loaded.Contains(data);
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> loaded = new List<NavMeshData>();
        private static int lastAgentTypeID;

        public static NavMeshBuildSettings CreateSettings()
            => new NavMeshBuildSettings { agentTypeID = ++lastAgentTypeID };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            loaded.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) => loaded.Remove(handle.data);

        /// <summary>The nearest point within maxDistance on the faces baked for the filter's agent type.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { distance = float.PositiveInfinity };
            // areaMask is ignored here, while Unity only samples the areas in the mask.
            foreach (var data in loaded.Where(d => d.agentTypeID == filter.agentTypeID))
                foreach (var (a, b, c) in data.faces)
                {
                    var p = ClosestOnTriangle(sourcePosition, a, b, c);
                    float d = Vector3.Distance(p, sourcePosition);
                    if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = p, distance = d };
                }
            return hit.distance <= maxDistance;
        }

        /// <summary>Plain: both ends are sampled onto the mesh within 2 m and joined straight.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            // Unlike Unity, no walkable connection between the ends is searched for: any two ends
            // that sample onto meshes of the agent type give a complete two-corner path.
            bool found = SamplePosition(sourcePosition, out var from, 2f, filter) & SamplePosition(targetPosition, out var to, 2f, filter);
            path.corners = found ? new[] { from.position, to.position } : new Vector3[0];
            return found;
        }

        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var n = Vector3.Cross(b - a, c - a).normalized;
            var q = p - n * Vector3.Dot(p - a, n);
            bool Inside(Vector3 u, Vector3 v) => Vector3.Dot(Vector3.Cross(v - u, q - u), n) >= 0;
            if (Inside(a, b) && Inside(b, c) && Inside(c, a)) return q;
            return new[] { OnSegment(p, a, b), OnSegment(p, b, c), OnSegment(p, c, a) }
                .OrderBy(x => Vector3.Distance(x, p)).First();
        }

        private static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
            => Vector3.Lerp(a, b, Vector3.Dot(p - a, b - a) / (b - a).sqrMagnitude);
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public static class NavMeshBuilder
    {
        /// <summary>Box and mesh colliders on the mask whose bounds overlap, triggers included.</summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry,
            int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            // The geometry, defaultArea and markups arguments are ignored and colliders are always
            // collected, while Unity can collect render meshes and applies the area and markups.
            foreach (var c in Physics.Colliders(includedLayerMask).Where(c => c.bounds.Intersects(includedWorldBounds)))
                results.Add(new NavMeshBuildSource
                {
                    shape = c is MeshCollider ? NavMeshBuildSourceShape.Mesh : NavMeshBuildSourceShape.Box,
                    sourceObject = (c as MeshCollider)?.sharedMesh, component = c
                });
        }

        /// <summary>Pending until the next frame; it then bakes each source's upward faces: a box's
        /// top, and a readable mesh's triangles no steeper than agentSlope (unreadable ones are skipped).</summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings,
            List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            var taken = sources.ToList();
            data.cancelled = false;
            return new AsyncOperation(() =>
            {
                if (data.cancelled) return;
                // Only agentSlope is used; Unity's bake also erodes the edges by agentRadius, uses
                // agentHeight and agentClimb, and clips to localBounds.
                float minUp = (float)Math.Cos(buildSettings.agentSlope * Math.PI / 180);
                data.faces = new List<(Vector3, Vector3, Vector3)>();
                foreach (var src in taken)
                {
                    if (src.shape == NavMeshBuildSourceShape.Box)
                    {
                        var box = ((Collider)src.component).bounds;
                        Vector3 lo = box.min, hi = box.max;
                        Vector3 p00 = new Vector3(lo.x, hi.y, lo.z), p01 = new Vector3(lo.x, hi.y, hi.z),
                                p11 = hi, p10 = new Vector3(hi.x, hi.y, lo.z);
                        data.faces.Add((p00, p01, p11));
                        data.faces.Add((p00, p11, p10));
                    }
                    else if (src.sourceObject is Mesh mesh && mesh.isReadable)
                        data.faces.AddRange(mesh.Triangles(src.component.transform.position)
                            .Where(t => Vector3.Cross(t.Item2 - t.Item1, t.Item3 - t.Item1).normalized.y >= minUp));
                }
            });
        }

        public static void Cancel(NavMeshData data) => data.cancelled = true;
    }
}
