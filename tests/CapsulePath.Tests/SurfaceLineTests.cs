/*
 * These tests call SurfaceLine's WalkCorners and Finish directly against small box scenes. Scene
 * empties the shared frame state, adds the colliders, bakes a player NavMesh from the origin, and
 * steps one frame so the bake is complete. It then returns a sampler bound to that mesh's filter.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using CapsulePath.Example;
using Xunit;

namespace CapsulePath.Tests;

public class SurfaceLineTests
{
    private static SurfaceLine.NavSampler Scene(params string[] scene)
    {
        FrameDriver.Reset();
        foreach (var line in scene) Host.AddCollider(line.Split(' '));
        var nav = new PlayerNavMesh();
        nav.StartBuild(Vector3.zero, null);
        // Without this Step the bake would not yet be complete, and the sampler would query a
        // NavMesh that is not ready.
        FrameDriver.Step();
        return (Vector3 pos, out NavMeshHit hit, float radius) => NavMesh.SamplePosition(pos, out hit, radius, nav.Filter);
    }

    [Fact]
    public void WalkFollowsTheFloorUpAStepAndAWalkEndingFarFromItsCornerIsReplacedByNavMeshPoints()
    {
        // The step is a 0.3 m rise starting at x 2.1. The shelf's top is at y 3 over x 6 to 8, far
        // above the step.
        var nav = Scene("box floor Default -10 -1 -10 10 0 10", "box step Default 2.1 0 -1 10 .3 1",
            "box shelf Default 6 2.9 -1 8 3 1");
        var st = new SurfaceLine.Stats();

        var up = SurfaceLine.WalkCorners(new[] { Vector3.zero, new Vector3(4, .3f, 0) }, nav, st);
        // Points short of x 2.1 must sit on the floor at y 0, and points past it on the step at y
        // 0.3. Every step must come from physics, and no walk may be rejected.
        Assert.All(up, p => Assert.Equal(p.x > 2.1f ? .3f : 0f, p.y, 3));
        Assert.Equal(st.Steps, st.PhysicsSteps);
        Assert.Equal(0, st.RejectedWalks);

        var shelf = new Vector3(7, 3, 0);
        // A walk from the step up to the shelf corner cannot climb 2.7 m. It is counted as
        // rejected, and the NavMesh points that replace it still end exactly on the shelf corner.
        var onto = SurfaceLine.WalkCorners(new[] { new Vector3(4, .3f, 0), shelf }, nav, st);
        Assert.Equal(1, st.RejectedWalks);
        Assert.Equal(shelf, onto.Last());
    }

    [Fact]
    public void FinishKeepsClearOfTheFloorAndSplitsAChordThatCutsIt()
    {
        Scene("box floor Default -10 -1 -10 10 0 10", "box platform Default -10 0 -1 2 .5 1");
        var st = new SurfaceLine.Stats();
        // The chord from (1.9, 0.5) to (2.1, 0) crosses the platform's edge, so Finish is expected
        // both to raise points and to split that chord.
        var line = SurfaceLine.Finish(new List<Vector3>
            { new Vector3(0, .5f, 0), new Vector3(1.9f, .5f, 0), new Vector3(2.1f, 0, 0), new Vector3(4, 0, 0) }, st);

        Assert.True(st.Raised > 0);
        Assert.True(st.Split > 0);
        Assert.Equal(line.Length, st.Points);
        // Each point passes if FloorAt finds no floor below it, or if it sits at least
        // MinClearance above the floor found, with 1e-4 tolerance.
        Assert.All(line, p => Assert.True(!SurfaceLine.FloorAt(p, p.y, out var f, .4f, 1f)
            || p.y >= f.y + SurfaceLine.MinClearance - 1e-4f, $"{p} under the floor"));
    }
}
