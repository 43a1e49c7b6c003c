/*
 * Builds a separate NavMesh around a given origin for route queries only, from the static physics
 * colliders on a few named layers. StartBuild collects sources and drops door colliders, triggers
 * and colliders on non-kinematic rigidbodies. It then swaps unreadable meshes for CPU-readable
 * copies made by ReadableCopy and starts an asynchronous bake, whose completion callback either
 * sets Ready or marks the build failed. Ready, Building and the failure flag gate later StartBuild
 * calls, so once a build has ended only Reset lets a new one start. Reset destroys the mesh
 * copies, cancels a running bake and removes the NavMesh data, while the agent settings and Filter
 * persist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace CapsulePath;

/// <summary>
/// A PRIVATE Unity NavMesh for path-finding only - nothing in the game moves, it
/// just gives an agent-aware graph of the same world geometry. Collected
/// through NavMeshBuilder.CollectSources on the walkable layers, but
/// trigger and dynamic colliders are dropped.
/// </summary>
internal sealed class PlayerNavMesh
{
    /// <summary>
    /// Agent shape handed to NavMesh.CreateSettings: radius and height in metres, step height in
    /// metres, and maximum walkable slope in degrees.
    /// </summary>
    private const float AgentRadius = .35f;
    private const float AgentHeight = 1.8f;
    private const float AgentClimb = .9f;
    private const float AgentSlope = 55f;
    /// <summary>
    /// The bake volume is a box centred on the build origin, 1200 m wide in X and Z and 400 m tall,
    /// so geometry beyond 600 m horizontally or 200 m vertically is not collected.
    /// </summary>
    private const float BoundsSizeXZ = 1200f;
    private const float BoundsSizeY = 400f;

    /// <summary>Layer names whose colliders define the walkable world.</summary>
    private static readonly string[] WalkableLayers = { "Default", "Terrain", "Prop" };

    /// <summary>
    /// Created on the first StartBuild and reused afterwards; its agentTypeID ties the NavMeshData
    /// and the query Filter together.
    /// </summary>
    private NavMeshBuildSettings? _settings;
    private NavMeshData _data;
    private NavMeshDataInstance _instance;
    /// <summary>
    /// The pending bake; the completion callback compares against it, so a callback from a bake
    /// superseded by Reset does nothing.
    /// </summary>
    private AsyncOperation _buildOp;
    /// <summary>
    /// Set when the build was rejected or baked nothing near the origin; it blocks StartBuild until
    /// Reset clears it.
    /// </summary>
    private bool _failed;

    public bool Ready { get; private set; }
    /// <summary>
    /// True only between starting the bake and the moment its callback decides success or failure.
    /// </summary>
    public bool Building => _buildOp != null && !Ready && !_failed;
    public NavMeshQueryFilter Filter { get; private set; }
    public int CopiedMeshes { get; private set; }
    public int FailedMeshes { get; private set; }

    public void StartBuild(Vector3 origin, Action<string> log)
    {
        // Returns without effect while a build is pending, after a success or after a failure, so
        // a new attempt needs Reset first.
        if (Ready || Building || _failed) return;

        if (_settings == null)
        {
            var settings = NavMesh.CreateSettings();
            settings.agentRadius = AgentRadius;
            settings.agentHeight = AgentHeight;
            settings.agentClimb = AgentClimb;
            settings.agentSlope = AgentSlope;
            _settings = settings;
            // areaMask ~0 sets every bit, so route queries accept all area types; the data and the
            // queries share the same agentTypeID.
            Filter = new NavMeshQueryFilter { agentTypeID = settings.agentTypeID, areaMask = ~0 };
        }

        var bounds = new Bounds(origin, new Vector3(BoundsSizeXZ, BoundsSizeY, BoundsSizeXZ));
        var sources = new List<NavMeshBuildSource>();
        // defaultArea 0 and an empty markup list mean every collected collider bakes as the same
        // area, with no overrides.
        NavMeshBuilder.CollectSources(bounds, WalkableLayerMask(),
            NavMeshCollectGeometry.PhysicsColliders, defaultArea: 0,
            new List<NavMeshBuildMarkup>(), sources);
        // Door sources are removed before the trigger/dynamic pass, so a door collider is counted
        // only in the first tally.
        int doorsDropped = RemoveDynamicDoorSources(sources);
        int triggersDropped = sources.RemoveAll(IsTriggerOrDynamic);
        // With nothing left to bake, no data is created and no flag is set, so a later StartBuild,
        // for example from another origin, can try again.
        if (sources.Count == 0)
        {
            log?.Invoke("player NavMesh: no geometry collected, keeping the game mesh");
            return;
        }
        if (doorsDropped > 0 || triggersDropped > 0)
            log?.Invoke($"player NavMesh: excluded {doorsDropped} dynamic door collider(s), "
                      + $"{triggersDropped} trigger/dynamic collider(s)");

        // Mesh-backed sources must be CPU-readable for the async build to bake them.
        // Read any unreadable mesh back through its GPU buffers into a readable copy,
        // ONCE, before the async build; a mesh whose buffers can't be read is dropped.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int copied = 0, failed = 0;
        // Iterates from the end so that RemoveAt does not shift entries still to be visited.
        // NavMeshBuildSource is a struct, so the changed copy must be written back into the list.
        for (int i = sources.Count - 1; i >= 0; i--)
        {
            var src = sources[i];
            if (src.shape != NavMeshBuildSourceShape.Mesh) continue;
            // Primitive shapes and meshes that are already readable pass through unchanged.
            if (!(src.sourceObject is Mesh mesh) || mesh.isReadable) continue;
            var readable = ReadableCopy(mesh);
            if (readable != null)
            {
                src.sourceObject = readable;
                sources[i] = src;
                copied++;
            }
            else { sources.RemoveAt(i); failed++; }
        }
        CopiedMeshes = copied; FailedMeshes = failed;
        log?.Invoke($"player NavMesh: {copied} unreadable collider mesh(es) read back from the GPU, "
                  + $"{failed} failed and left out ({sw.ElapsedMilliseconds} ms)");
        // Rejects the bake when more than a quarter as many meshes failed as were copied. Example:
        // 8 copied and 3 failed gives 3 > 8/4 = 2, so the bake is rejected; 12 copied and 3 failed
        // gives 3 > 3, false, so the bake goes ahead. Because of integer division, any failure
        // rejects when nothing was copied.
        if (failed > 0 && failed > copied / 4)
        {
            // a bake with too many holes is rejected outright - the game's pathing is the fallback.
            _failed = true;
            log?.Invoke("player NavMesh: too many meshes unreadable - not built, the game mesh is used");
            return;
        }

        // The data is registered with NavMesh before the async bake fills it, and _instance keeps
        // the handle that Reset needs to remove it.
        _data = new NavMeshData(_settings.Value.agentTypeID);
        _instance = NavMesh.AddNavMeshData(_data);
        var op = NavMeshBuilder.UpdateNavMeshDataAsync(_data, _settings.Value, sources, bounds);
        _buildOp = op;
        op.completed += (_) =>
        {
            // A bake completing after Reset or a newer StartBuild has replaced _buildOp is
            // ignored.
            if (_buildOp != op) return; // a Reset/rebuild happened meanwhile
            // a build that produced nothing near the player counts as failed.
            if (NavMesh.SamplePosition(origin, out var _, 10f, Filter))
            {
                // Success requires a surface point for this agent within 10 m of the origin
                // captured when StartBuild was called.
                Ready = true;
                log?.Invoke("player NavMesh ready");
            }
            else
            {
                _failed = true;
                log?.Invoke("player NavMesh build produced no usable surface - keeping the game mesh");
            }
        };
        log?.Invoke($"player NavMesh build started ({sources.Count} collider sources)");
    }

    /// <summary>Private copy of a mesh - built from the GPU buffers when CPU data is
    /// not readable. NEVER touches the game's Mesh.
    /// 
    /// Only vertex positions and triangles are copied, and the copy is a NEW mesh,
    /// never written into the source. A copy whose recalculated bounds don't match
    /// the source's bounds is rejected. Results (also failures) are cached.</summary>
    private Mesh ReadableCopy(Mesh src)
    {
        // Returns the earlier stored result for this mesh, which may be null.
        if (_copies.TryGetValue(src, out var cached)) return cached;
        Mesh copy = null;
        try
        {
            // Positions are read straight from raw GPU buffer bytes, so the method needs the
            // attribute's stream, its byte offset within a vertex, its format and the stream's
            // stride.
            if (!src.HasVertexAttribute(VertexAttribute.Position)) return null;
            int stream = src.GetVertexAttributeStream(VertexAttribute.Position);
            int offset = src.GetVertexAttributeOffset(VertexAttribute.Position);
            var format = src.GetVertexAttributeFormat(VertexAttribute.Position);
            int stride = src.GetVertexBufferStride(stream);
            int n = src.vertexCount;
            if (n <= 0 || stride <= 0) return null;

            var verts = new Vector3[n];
            // The whole vertex stream is copied to the CPU in one GetData call, and the buffer
            // handle is disposed when the using block ends.
            using (var vb = src.GetVertexBuffer(stream) as GraphicsBuffer)
            {
                if (vb == null) return null;
                var data = new byte[vb.count * vb.stride];
                vb.GetData(data);
                for (int i = 0; i < n; i++)
                {
                    // Byte position of vertex i is i * stride + offset. Example: with stride 32
                    // and offset 0, vertex 3 starts at byte 96, with its X, Y and Z floats at 96,
                    // 100 and 104, or its Float16 halves at 96, 98 and 100.
                    int p = i * stride + offset;
                    if (format == VertexAttributeFormat.Float32)
                        verts[i] = new Vector3(BitConverter.ToSingle(data, p),
                            BitConverter.ToSingle(data, p + 4), BitConverter.ToSingle(data, p + 8));
                    else if (format == VertexAttributeFormat.Float16)
                        verts[i] = new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(data, p)),
                            Mathf.HalfToFloat(BitConverter.ToUInt16(data, p + 2)),
                            Mathf.HalfToFloat(BitConverter.ToUInt16(data, p + 4)));
                    else return null; // other position formats - skip it
                }
            }

            var tris = new List<int>();
            using (var ib = src.GetIndexBuffer() as GraphicsBuffer)
            {
                if (ib == null) return null;
                // Index width follows the source mesh: 4 bytes per index for UInt32, otherwise 2,
                // so entry k of a submesh is read at (indexStart + k) times that width.
                bool use32 = src.indexFormat == IndexFormat.UInt32;
                var data = new byte[ib.count * ib.stride];
                ib.GetData(data);
                for (int sm = 0; sm < src.subMeshCount; sm++)
                {
                    var sub = src.GetSubMesh(sm);
                    // Line, point and other non-triangle submeshes add no indices.
                    if (sub.topology != MeshTopology.Triangles) continue;
                    for (int k = 0; k < sub.indexCount; k++)
                    {
                        int off = sub.indexStart + k;
                        int idx = use32 ? (int)BitConverter.ToUInt32(data, off * 4)
                                        : BitConverter.ToUInt16(data, off * 2);
                        // baseVertex shifts the submesh's stored indices; the shifted index must
                        // address one of the n copied vertices, or the whole copy is abandoned.
                        idx += sub.baseVertex;
                        if (idx < 0 || idx >= n) return null; // bad index -> skip
                        tris.Add(idx);
                    }
                }
            }
            // Fewer indices than one triangle leaves nothing to bake.
            if (tris.Count < 3) return null;

            copy = new Mesh
            {
                name = src.name + " (readable)",
                // more than 65535 vertices need 32-bit indices. UInt32 only when needed.
                indexFormat = n > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            copy.SetVertices(verts);
            // The triangles of all submeshes are merged into submesh 0 of the copy.
            copy.SetTriangles(tris, 0);
            // the recalculated bounds must match the source's bounds, otherwise the
            // copy is discarded.
            copy.RecalculateBounds();
            var srcB = src.bounds; var copyB = copy.bounds;
            // The tolerance is 5 cm plus 1% of the length of the source extents. Example: extents
            // of length 10 m allow 0.15 m both for the centre shift and for the extents
            // difference.
            if ((srcB.center - copyB.center).magnitude > .05f + srcB.extents.magnitude * .01f
                || (srcB.extents - copyB.extents).magnitude > .05f + srcB.extents.magnitude * .01f)
            {
                UnityEngine.Object.Destroy(copy); copy = null;
            }
        }
        catch { if (copy != null) UnityEngine.Object.Destroy(copy); copy = null; }
        // Stored copies are owned by this class and destroyed by Reset.
        _copies[src] = copy;
        return copy;
    }

    /// <summary>Full teardown - the surface and every cache are rebuilt from scratch
    /// on the next build. An in-flight async build is Cancel()ed before the data is
    /// destroyed, so a reset never leaves a build writing into freed data.</summary>
    public void Reset()
    {
        // The readable copies belong to this class, so they are destroyed here; the game's own
        // meshes appear in the map only as keys.
        foreach (var copy in _copies.Values)
            if (copy != null) UnityEngine.Object.Destroy(copy);
        _copies.Clear();
        CopiedMeshes = FailedMeshes = 0;

        if (_data != null && _buildOp != null && !_buildOp.isDone)
            NavMeshBuilder.Cancel(_data);
        // The surface is unregistered before its data object is destroyed; a default instance is
        // not valid, so a second Reset skips this step.
        if (_instance.valid) NavMesh.RemoveNavMeshData(_instance);
        _instance = default;
        if (_data != null) UnityEngine.Object.Destroy(_data);
        _data = null;
        _buildOp = null;
        Ready = false;
        // Clearing the failure flag is what lets StartBuild run again.
        _failed = false;
        // _settings / Filter stay: the agent shape never changes
    }

    private static int WalkableLayerMask()
    {
        // Layer names not defined in the project return -1 and are skipped. If none exist, the
        // mask falls back to Unity's default raycast layers, since a mask of 0 would collect
        // nothing.
        int mask = 0;
        foreach (var name in WalkableLayers)
        {
            int layer = LayerMask.NameToLayer(name);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask == 0 ? Physics.DefaultRaycastLayers : mask;
    }

    /// <summary>
    /// Door colliders must never bake into this surface: a baked copy keeps refusing
    /// passage after the door opens or closes. Drops every source that belongs to an
    /// enabled sliding door or to a diving bell door.
    /// </summary>
    private static int RemoveDynamicDoorSources(List<NavMeshBuildSource> sources)
        => sources.RemoveAll(src =>
        {
            // The explicit == null check catches a destroyed Unity component; sources that do not
            // come from a Component are kept.
            if (!(src.component is Component c) || c == null) return false;
            var door = c.GetComponentInParent<SlidingDoor>();
            // A disabled sliding door is kept, while any diving bell door is dropped whatever its
            // enabled state.
            if (door != null && door.enabled) return true;
            return c.GetComponentInParent<DivingBellDoor>() != null;
        });

    private static bool IsTriggerOrDynamic(NavMeshBuildSource src)
    {
        // Only collider sources are judged. A trigger, or a collider on a rigidbody that physics
        // moves (not kinematic), is dropped; kinematic and body-less colliders stay.
        if (!(src.component is Collider col)) return false;
        if (col.isTrigger) return true;
        var rb = col.attachedRigidbody;
        return rb != null && !rb.isKinematic;
    }

    /// <summary>
    /// Maps each source mesh to its readable copy or to null, keyed by the game's Mesh, whose own
    /// data is never changed.
    /// </summary>
    private readonly Dictionary<Mesh, Mesh> _copies = new Dictionary<Mesh, Mesh>();
}
