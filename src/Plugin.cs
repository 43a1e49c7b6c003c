/*
 * The plug-in's start. BepInEx adds it to a GameObject. In a level, that is while a local player
 * and a diving bell exist, it calculates the route from the player to the bell and draws it with
 * one LineRenderer: on the first frame of the level, on the recalculate key, when the path is shown
 * again and on the frame the private NavMesh turns Ready, never every frame. The toggle key hides
 * and shows the path. While the camera setting is on, only the main camera draws the line, so
 * recorded footage does not show it. OnGUI shows the status and, when enabled, the raw route data.
 * Leaving the level resets the private NavMesh and clears the line.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Zorro.Settings;

namespace CapsulePath;

[BepInPlugin(PluginInfo.GUID, PluginInfo.Name, PluginInfo.Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>The game's own NavMesh: agent type 0, every area. Used until the private one is Ready.</summary>
    private static readonly NavMeshQueryFilter GameFilter =
        new NavMeshQueryFilter { agentTypeID = 0, areaMask = NavMesh.AllAreas };

    // The settings, read live on every use, since the menu can change them at any time.
    private static KeyCode RecalculateKey => Get<CapsulePathRecalculateKeySetting>().Keycode();
    private static KeyCode ToggleKey => Get<CapsulePathToggleKeySetting>().Keycode();
    private static bool HideFromCamera => Get<CapsulePathHideFromCameraSetting>().Value;
    private static bool ShowStatus => Get<CapsulePathShowStatusSetting>().Value;
    private static bool DebugRoute => Get<CapsulePathDebugRouteSetting>().Value;
    private static T Get<T>() where T : Setting => GameHandler.Instance.SettingsHandler.GetSetting<T>();

    private readonly PlayerNavMesh _navMesh = new PlayerNavMesh();
    private LineRenderer _line;
    /// <summary>The last route's counters and NavMesh corner count, for the debug display.</summary>
    private SurfaceLine.Stats _stats = new SurfaceLine.Stats();
    private int _corners;
    private bool _inLevel, _hidden, _usedPlayerMesh;
    /// <summary>Ready as of the last frame, so the frame it turns Ready is seen.</summary>
    private bool _wasReady;

    private void Awake()
    {
        _line = gameObject.AddComponent<LineRenderer>();
        RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        Logger.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded");
    }

    private void Update()
    {
        var player = Player.localPlayer;
        var bell = FindObjectOfType<DivingBell>();
        if (player == null || bell == null)
        {
            // Leaving the level: the private NavMesh was baked from that level's geometry.
            if (_inLevel) { _navMesh.Reset(); _line.positionCount = _corners = 0; _stats = new SurfaceLine.Stats(); }
            _inLevel = false;
            return;
        }
        bool calculate = !_inLevel || Input.GetKeyDown(RecalculateKey) || _navMesh.Ready && !_wasReady;
        _inLevel = true;
        if (Input.GetKeyDown(ToggleKey))
        {
            // Showing the path again calculates it from where the player stands now.
            _hidden = !_hidden;
            calculate = !_hidden;
            if (_hidden) _line.positionCount = 0;
        }
        if (calculate && !_hidden) Calculate(player.transform.position, bell.transform.position);
        _wasReady = _navMesh.Ready;
    }

    /// <summary>
    /// The route on the private NavMesh once it is Ready, else on the game's; the same filter
    /// samples the NavMesh for the floor walk. No path leaves the line empty.
    /// </summary>
    private void Calculate(Vector3 from, Vector3 to)
    {
        _navMesh.StartBuild(from, Logger.LogInfo);
        _usedPlayerMesh = _navMesh.Ready;
        var filter = _usedPlayerMesh ? _navMesh.Filter : GameFilter;
        var path = new NavMeshPath();
        _stats = new SurfaceLine.Stats();
        _corners = 0;
        var points = new Vector3[0];
        if (NavMesh.CalculatePath(from, to, filter, path))
        {
            _corners = path.corners.Length;
            points = SurfaceLine.Finish(SurfaceLine.WalkCorners(path.corners,
                (Vector3 pos, out NavMeshHit hit, float radius) => NavMesh.SamplePosition(pos, out hit, radius, filter),
                _stats), _stats);
        }
        _line.positionCount = points.Length;
        _line.SetPositions(points);
    }

    /// <summary>Runs before each camera renders: the line is drawn by the main camera only while
    /// the hide setting is on, and by every camera while it is off.</summary>
    private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        => _line.enabled = !HideFromCamera || camera == Camera.main;

    private void OnGUI()
    {
        string text = !ShowStatus ? ""
            : _hidden ? $"CapsulePath: path hidden ({ToggleKey} shows it)"
            : _line.positionCount == 0 ? "CapsulePath: no route to the diving bell"
            : $"CapsulePath: {_line.positionCount} points on the " + (_usedPlayerMesh ? "player NavMesh"
                : $"game NavMesh (player NavMesh {(_navMesh.Building ? "building" : "failed")})");
        if (DebugRoute)
            text += $"\nNavMesh corners {_corners}; corners {_stats.Corners}, steps {_stats.Steps} (physics "
                  + $"{_stats.PhysicsSteps}, nav {_stats.NavSteps}, chord {_stats.ChordSteps}), rejected walks "
                  + $"{_stats.RejectedWalks}, raised {_stats.Raised}, split {_stats.Split}, points {_stats.Points}; "
                  + $"meshes copied {_navMesh.CopiedMeshes}, failed {_navMesh.FailedMeshes}";
        if (text != "") GUI.Label(new Rect(10, 10, 900, 60), text.TrimStart('\n'));
    }
}
