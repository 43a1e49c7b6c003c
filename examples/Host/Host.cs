// The host example: does the game's part for the plug-in on a scene file (format in README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;

namespace CapsulePath.Example;

public sealed class Host
{
    /// <summary>Corner i of a box is (x, y, z) = bits (1, 2, 4) of i; every face faces outwards.</summary>
    private static readonly int[] BoxTriangles =
        { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 };

    private readonly List<(int Frame, string Where, Action Act)> _script = new List<(int, string, Action)>();
    private Camera _main, _footage;
    public int Frames { get; private set; }

    /// <summary>
    /// Creates the GameHandler and the cameras, prints the Mods settings, loads the scene, bakes the
    /// game's NavMesh from all its colliders and adds each [BepInPlugin] class of the plug-in.
    /// A bad scene line throws a FormatException naming it.
    /// </summary>
    public static Host Start(string[] scene)
    {
        var plugins = Assembly.Load("CapsulePath"); // loaded first, so the settings handler finds its settings
        FrameDriver.Reset();
        var settings = new GameObject("GameHandler").AddComponent<GameHandler>().SettingsHandler;
        foreach (var s in settings.ModsSettings)
            Console.WriteLine($"Mods setting: {((Zorro.Settings.IExposedSetting)s).GetDisplayName()} = {SettingsHandler.ValueText(s)}");
        var host = new Host
        {
            _main = new GameObject("main camera") { tag = "MainCamera" }.AddComponent<Camera>(),
            _footage = new GameObject("footage camera").AddComponent<Camera>()
        };
        for (int i = 0; i < scene.Length; i++)
        {
            var line = scene[i].Split('#')[0].Trim();
            if (line == "") continue;
            var where = $"scene line {i + 1} ({line})";
            try { host.Load(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), where); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            { throw new FormatException($"{where}: {e.Message}"); }
        }

        var everywhere = new Bounds(Vector3.zero, new Vector3(1e6f, 1e6f, 1e6f));
        var sources = new List<NavMeshBuildSource>();
        NavMeshBuilder.CollectSources(everywhere, ~0, NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), sources);
        var gameMesh = new NavMeshData(0);
        NavMesh.AddNavMeshData(gameMesh);
        NavMeshBuilder.UpdateNavMeshDataAsync(gameMesh, new NavMeshBuildSettings { agentSlope = 45 }, sources, everywhere);

        foreach (var type in plugins.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
            new GameObject(type.Name).AddComponent(type);
        return host;
    }

    private void Load(string[] t, string where)
    {
        Vector3 V(int i) => Point(t, i);
        switch (t[0])
        {
            case "box": case "mesh": AddCollider(t); break;
            case "player": Player.localPlayer = Place<Player>("player", V(1)); break;
            case "bell": Place<DivingBell>("diving bell", V(1)); break;
            case "frames": Frames = int.Parse(t[1]); break;
            case "at":
                int frame = int.Parse(t[1]);
                Action act = t[2] switch
                {
                    "key" => Enum.TryParse<KeyCode>(t[3], out var key) ? () => FrameDriver.Press(key) : throw new FormatException($"no key {t[3]}"),
                    "move" => PlayerTo(V(3)),
                    "set" => () => GameHandler.Instance.SettingsHandler.SetFromMenu(t[3], t[4]),
                    "leave" => () => UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<DivingBell>()?.gameObject),
                    _ => throw new FormatException($"unknown action {t[2]}")
                };
                _script.Add((frame, where, act));
                break;
            default: throw new FormatException($"unknown item {t[0]}");
        }
    }

    /// <summary>The point written as tokens i to i + 2.</summary>
    private static Vector3 Point(string[] t, int i) => new Vector3(float.Parse(t[i], CultureInfo.InvariantCulture),
        float.Parse(t[i + 1], CultureInfo.InvariantCulture), float.Parse(t[i + 2], CultureInfo.InvariantCulture));

    private static Action PlayerTo(Vector3 position) => () => Player.localPlayer.transform.position = position;

    private static T Place<T>(string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    /// <summary>"box|mesh NAME LAYER x0 y0 z0 x1 y1 z1 [flags]": a BoxCollider spanning the two
    /// corners, or a MeshCollider whose mesh is that box's 12 triangles, centred on its GameObject.</summary>
    public static Collider AddCollider(string[] t)
    {
        Vector3 lo = Point(t, 3), hi = Point(t, 6), half = (hi - lo) * .5f;
        var go = new GameObject(t[1]) { layer = LayerMask.NameToLayer(t[2]) };
        if (go.layer < 0) throw new FormatException($"unknown layer {t[2]}");
        go.transform.position = lo + half;
        Collider col;
        Mesh mesh = null;
        if (t[0] == "box") { var box = go.AddComponent<BoxCollider>(); box.size = hi - lo; col = box; }
        else
        {
            mesh = new Mesh { name = t[1] };
            mesh.SetVertices(Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -half.x : half.x,
                (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)).ToArray());
            mesh.SetTriangles(BoxTriangles.ToList(), 0);
            col = go.AddComponent<MeshCollider>();
            ((MeshCollider)col).sharedMesh = mesh;
        }
        foreach (var flag in t.Skip(9))
            switch (flag)
            {
                case "trigger": col.isTrigger = true; break;
                case "rigidbody": go.AddComponent<Rigidbody>(); break;
                case "kinematic": go.AddComponent<Rigidbody>().isKinematic = true; break;
                case "slidingdoor": go.AddComponent<SlidingDoor>(); break;
                case "belldoor": go.AddComponent<DivingBellDoor>(); break;
                case "unreadable" when mesh != null: mesh.UploadMeshData(true); break;
                case "badbounds" when mesh != null: mesh.bounds = new Bounds(mesh.bounds.center + Vector3.up, mesh.bounds.size); break;
                default: throw new FormatException($"unknown flag {flag}");
            }
        return col;
    }

    /// <summary>Runs frame f: its scripted actions, then the frame itself.</summary>
    public void RunFrame(int f)
    {
        foreach (var (_, where, act) in _script.Where(s => s.Frame == f))
        {
            try { act(); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is NullReferenceException)
            { throw new FormatException($"{where}: {e.Message}"); }
        }
        FrameDriver.Step();
    }

    /// <summary>The frame's GUI labels, and for each camera whether it drew the line.</summary>
    public string Report()
    {
        var line = UnityEngine.Object.FindObjectOfType<LineRenderer>();
        var report = new StringBuilder();
        foreach (var label in FrameDriver.Labels) report.AppendLine("  label: " + label.Replace("\n", "\n         "));
        foreach (var camera in new[] { _main, _footage })
            report.AppendLine($"  {camera.gameObject.name}: " + (Drew(camera, line)
                ? $"line of {line.positionCount} points from {line.GetPosition(0)} to {line.GetPosition(line.positionCount - 1)}"
                : "no line"));
        return report.ToString();
    }

    /// <summary>Whether the camera drew the line in the last frame, with at least one point.</summary>
    public static bool Drew(Camera camera, LineRenderer line)
        => line != null && line.positionCount > 0 && FrameDriver.Drawn.TryGetValue(camera, out var drawn) && drawn.Contains(line);
}
