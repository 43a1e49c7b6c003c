using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using CapsulePath.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CapsulePath.Tests;

public class PlayerNavMeshTests
{
    /// <summary>
    /// The floor box's top face lies at y 0, so the later samples at y 0.1 land on it; a box that
    /// reaches y 2 and is left out of the bake leaves a sample at y 2.1 with nothing baked within
    /// reach.
    /// </summary>
    private const string Floor = "box floor Default -10 -1 -10 10 0 10";
    private readonly List<string> _log = new List<string>();

    /// <summary>
    /// Resetting the FrameDriver first empties the shared scene, so colliders from an earlier test
    /// never reach this bake. The bake starts at the origin, and its messages go to _log.
    /// </summary>
    private PlayerNavMesh Build(params string[] scene)
    {
        FrameDriver.Reset();
        foreach (var line in scene) Host.AddCollider(line.Split(' '));
        var nav = new PlayerNavMesh();
        nav.StartBuild(Vector3.zero, _log.Add);
        return nav;
    }

    /// <summary>
    /// With a 0.2 m radius, a point 0.1 above a baked surface matches. A point 2.1 above the floor
    /// of a box that was dropped finds nothing, because the floor is 2.1 m below it.
    /// </summary>
    private static bool Baked(PlayerNavMesh nav, float x, float y, float z)
        => NavMesh.SamplePosition(new Vector3(x, y, z), out _, .2f, nav.Filter);

    [Fact]
    public void BuildDropsDoorsTriggersAndDynamicBodiesReadsBackUnreadableMeshesAndIsReadyNextFrame()
    {
        // The door, the trigger zone and the non-kinematic crate are the ones expected to be
        // dropped. The kinematic ledge stays, and the unreadable rock mesh is copied (CopiedMeshes
        // 1).
        var nav = Build(Floor, "box door Default 1 0 1 2 2 2 slidingdoor", "box zone Default 3 0 3 4 2 4 trigger",
            "box crate Prop 5 0 5 6 2 6 rigidbody", "box ledge Prop 7 0 7 8 2 8 kinematic",
            "mesh rock Terrain -4 0 -4 -3 1 -3 unreadable");

        Assert.Contains("player NavMesh: excluded 1 dynamic door collider(s), 2 trigger/dynamic collider(s)", _log);
        Assert.Equal(1, nav.CopiedMeshes);
        Assert.True(nav.Building);
        Assert.False(nav.Ready);
        // The bake completes only on the next frame, so Ready turns true only after this Step.
        FrameDriver.Step();
        Assert.True(nav.Ready);
        Assert.True(Baked(nav, 0, .1f, 9));           // the floor
        Assert.True(Baked(nav, -3.5f, 1.1f, -3.5f));  // the rock's top, baked from its readable copy
        Assert.True(Baked(nav, 7.5f, 2.1f, 7.5f));    // a kinematic body stays
        // Each of these three samples sits 0.1 above the top of a dropped box (door, trigger,
        // crate). Only the floor lies below, out of range, so false shows the box was not baked.
        Assert.False(Baked(nav, 1.5f, 2.1f, 1.5f));
        Assert.False(Baked(nav, 3.5f, 2.1f, 3.5f));
        Assert.False(Baked(nav, 5.5f, 2.1f, 5.5f));
    }

    [Fact]
    public void RefusedBuildWaitsForResetAndABakeCompletingAfterResetChangesNothing()
    {
        // An unreadable mesh flagged badbounds cannot be copied, so it counts as failed and the
        // build is refused.
        var nav = Build(Floor, "mesh rock Default 1 0 1 2 1 2 unreadable badbounds");
        Assert.Equal(1, nav.FailedMeshes);
        Assert.Contains("player NavMesh: too many meshes unreadable - not built, the game mesh is used", _log);
        Assert.False(nav.Building);

        _log.Clear();
        // After a refusal, StartBuild logs nothing and starts no bake until Reset is called.
        nav.StartBuild(Vector3.zero, _log.Add);
        Assert.Empty(_log);

        Object.Destroy(Object.FindObjectOfType<MeshCollider>().gameObject);
        nav.Reset();
        nav.StartBuild(Vector3.zero, _log.Add);
        Assert.True(nav.Building);
        // This Reset lands while the bake is still pending. The Step below completes that bake,
        // but the mesh stays not Ready, and even the floor under the origin is not found.
        nav.Reset();
        FrameDriver.Step();
        Assert.False(nav.Ready);
        Assert.False(Baked(nav, 0, 0, 0));
        // After that stale completion, a new build can still be started.
        nav.StartBuild(Vector3.zero, _log.Add);
        Assert.True(nav.Building);
    }
}
