// Stand-in for UnityEngine's player loop, input, cameras, renderers and immediate-mode GUI
// (AsyncOperation, Input, Camera, Renderer, LineRenderer, GUI, Rect, RenderPipelineManager), and
// the frame driver (stand-in only, used by the host example and the tests) that runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Pending until the next frame of the frame driver.</summary>
    public class AsyncOperation
    {
        private readonly Action work;
        internal AsyncOperation(Action work) { this.work = work; FrameDriver.pending.Add(this); }
        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            work();
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => FrameDriver.keys.Contains(key);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x, y, width, height;
    }

    public static class GUI
    {
        public static void Label(Rect position, string text) => FrameDriver.Labels.Add(text);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, this.positions, Math.Min(positions.Length, positionCount));
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Object.All<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
        public int cullingMask { get; set; } = -1;

        /// <summary>Raises beginCameraRendering, then draws the enabled renderers on its layers.</summary>
        public void Render()
        {
            RenderPipelineManager.BeginCameraRendering(this);
            FrameDriver.Drawn[this] = Object.All<Renderer>().Where(r => r.enabled && (cullingMask >> r.gameObject.layer & 1) != 0).ToList();
        }
    }

    /// <summary>Not part of Unity: drives frames for the host example and the tests.</summary>
    public static class FrameDriver
    {
        internal static readonly List<AsyncOperation> pending = new List<AsyncOperation>();
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        /// <summary>The GUI labels of the last frame.</summary>
        public static readonly List<string> Labels = new List<string>();
        /// <summary>What each camera drew in the last frame.</summary>
        public static readonly Dictionary<Camera, List<Renderer>> Drawn = new Dictionary<Camera, List<Renderer>>();

        /// <summary>The key is down during the next frame.</summary>
        public static void Press(KeyCode key) => keys.Add(key);

        /// <summary>One frame: completes the operations started before it, calls Update and
        /// LateUpdate, renders each enabled camera, calls OnGUI, and lets go of the keys.</summary>
        public static void Step()
        {
            var due = pending.ToList();
            pending.Clear();
            foreach (var op in due) op.Complete();
            Send("Update");
            Send("LateUpdate");
            Labels.Clear();
            Drawn.Clear();
            foreach (var camera in Object.All<Camera>().Where(c => c.enabled)) camera.Render();
            Send("OnGUI");
            keys.Clear();
        }

        private static void Send(string message)
        {
            foreach (var b in Object.All<MonoBehaviour>())
                if (b != null && b.enabled) Component.Call(b, message);
        }

        /// <summary>Empties the scene, the NavMesh and the frame state, for a new run.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToList()) Object.Destroy(go);
            AI.NavMesh.loaded.Clear();
            RenderPipelineManager.Clear();
            pending.Clear();
            keys.Clear();
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void BeginCameraRendering(Camera camera) => beginCameraRendering?.Invoke(default, camera);
        internal static void Clear() => beginCameraRendering = null;
    }
}
