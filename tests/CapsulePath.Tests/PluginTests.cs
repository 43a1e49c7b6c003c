using System;
using System.IO;
using System.Linq;
using CapsulePath.Example;
using UnityEngine;
using Xunit;

namespace CapsulePath.Tests;

/// <summary>The plug-in's jobs, loaded by the host example on a floor with the player and the bell 8 m apart.</summary>
public class PluginTests
{
    private Host _host;
    private static LineRenderer Line => UnityEngine.Object.FindObjectOfType<LineRenderer>();
    private static string Label => string.Join("\n", FrameDriver.Labels);
    private static Camera Main => Camera.main;
    /// <summary>
    /// Single throws unless exactly one camera other than the main one rendered in the last frame.
    /// </summary>
    private static Camera Footage => FrameDriver.Drawn.Keys.Single(c => c != Camera.main);

    private void Start(params string[] script)
        => _host = Host.Start(new[] { "box floor Default -20 -1 -20 20 0 20", "player 0 0 0", "bell 8 0 0" }.Concat(script).ToArray());

    /// <summary>
    /// Both ends are inclusive, so Run(1, 3) runs frames 1, 2 and 3.
    /// </summary>
    private void Run(int from, int to) { for (int f = from; f <= to; f++) _host.RunFrame(f); }

    /// <summary>
    /// Only x and z are compared, with 0.01 tolerance, because the line's points are lifted above
    /// the ground.
    /// </summary>
    private static void AssertStartsAt(float x, float z)
    {
        var p = Line.GetPosition(0);
        Assert.True(Math.Abs(p.x - x) < .01f && Math.Abs(p.z - z) < .01f, $"line starts at {p}");
    }

    [Fact]
    public void Job1LoadLogsTheLoadLine()
    {
        var output = new StringWriter();
        // The console is redirected before Start, so the load line written during loading is
        // captured.
        Console.SetOut(output);
        Start();
        Assert.Contains("[Info   :Capsule Path] Capsule Path 0.5.0 loaded", output.ToString());
    }

    [Fact]
    public void Job2SettingsAreListedWithDefaultsAndReadLive()
    {
        // The toggle key is changed to P at frame 2 and P is pressed at frame 3. The hidden label
        // after frame 3 shows that the new key is read live, not the default O.
        Start("at 2 set CapsulePathToggleKeySetting P", "at 3 key P");
        Assert.Equal(new[] { "[CapsulePath] Recalculate path key K", "[CapsulePath] Toggle path key O",
                "[CapsulePath] Hide path in camera footage on", "[CapsulePath] Show on-screen status on",
                "[CapsulePath] Debug: show raw route data off" },
            GameHandler.Instance.SettingsHandler.ModsSettings
                .Select(s => $"{((Zorro.Settings.IExposedSetting)s).GetDisplayName()} {SettingsHandler.ValueText(s)}"));
        Run(1, 3);
        Assert.Contains("path hidden (P shows it)", Label);
    }

    [Fact]
    public void Job3RouteLineRunsFromThePlayerToTheBellOnTheFloor()
    {
        Start();
        Run(1, 1);
        Assert.True(Host.Drew(Main, Line));
        AssertStartsAt(0, 0);
        // The last point must reach the bell's x of 8 to two decimals. Every point's y must stay
        // between MinClearance and 0.3 above the floor top at 0.
        var end = Line.GetPosition(Line.positionCount - 1);
        Assert.Equal(8f, end.x, 2);
        Assert.All(Enumerable.Range(0, Line.positionCount).Select(Line.GetPosition),
            p => Assert.InRange(p.y, SurfaceLine.MinClearance, .3f));
    }

    [Fact]
    public void Job4RouteUsesTheGameMeshUntilThePlayerMeshIsReadyAndLeavingResetsIt()
    {
        Start("at 3 leave");
        // In frame 1 the route uses the game mesh. The player mesh bakes during that frame, and it
        // is ready in frame 2.
        Run(1, 1);
        Assert.Contains("on the game NavMesh (player NavMesh building)", Label);
        Run(2, 2);
        Assert.Contains("on the player NavMesh", Label);
        // Leaving at frame 3 empties the line to zero points. A new bell then makes frame 4 build
        // the player mesh again, so the route falls back to the game mesh.
        Run(3, 3);
        Assert.Equal(0, Line.positionCount);
        new GameObject("bell").AddComponent<DivingBell>().transform.position = new Vector3(0, 0, 5);
        Run(4, 4);
        Assert.Contains("on the game NavMesh (player NavMesh building)", Label);
    }

    [Fact]
    public void Job5RecalculateKeyRedrawsFromWhereThePlayerStands()
    {
        // The player moves at frame 3, but the line keeps starting at the origin until K is
        // pressed at frame 4.
        Start("at 3 move 2 0 3", "at 4 key K");
        Run(1, 3);
        AssertStartsAt(0, 0);
        Run(4, 4);
        AssertStartsAt(2, 3);
    }

    [Fact]
    public void Job6ToggleKeyHidesThePathAndShowingRecalculates()
    {
        // The path is hidden at frame 3 and the player moves at frame 4 while it is hidden.
        // Showing it at frame 5 draws from the new spot, which proves that showing recalculates.
        Start("at 3 key O", "at 4 move 2 0 3", "at 5 key O");
        Run(1, 3);
        Assert.False(Host.Drew(Main, Line));
        Assert.Contains("path hidden", Label);
        Run(4, 5);
        Assert.True(Host.Drew(Main, Line));
        AssertStartsAt(2, 3);
    }

    [Fact]
    public void Job7OnlyTheMainCameraDrawsThePathWhileHiddenFromFootage()
    {
        // Frame 1 keeps the default, which hides the line from footage. Turning the setting off at
        // frame 2 lets the other camera draw it.
        Start("at 2 set CapsulePathHideFromCameraSetting off");
        Run(1, 1);
        Assert.True(Host.Drew(Main, Line));
        Assert.False(Host.Drew(Footage, Line));
        Run(2, 2);
        Assert.True(Host.Drew(Footage, Line));
    }

    [Fact]
    public void Job8And9StatusAndDebugLabelsFollowTheirSettings()
    {
        // Frame 1 shows only the status label. Frame 2 adds the debug lines after the status, and
        // frame 3 drops the status, leaving the debug text first.
        Start("at 2 set CapsulePathDebugRouteSetting on", "at 3 set CapsulePathShowStatusSetting off");
        Run(1, 1);
        Assert.Equal($"CapsulePath: {Line.positionCount} points on the game NavMesh (player NavMesh building)", Label);
        Run(2, 2);
        Assert.Contains($"{Line.positionCount} points on the player NavMesh\nNavMesh corners 2;", Label);
        Assert.Contains($"points {Line.positionCount}; meshes copied 0, failed 0", Label);
        Run(3, 3);
        Assert.StartsWith("NavMesh corners 2;", Label);
        Assert.DoesNotContain("CapsulePath:", Label);
    }
}
