// Stand-in for UnityEngine's player loop: AsyncOperation, and the frame driver (stand-in only,
// used by the host and the tests) that runs one frame at a time.
using System;
using System.Collections.Generic;
using System.Linq;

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

    /// <summary>Not part of Unity: drives frames for the host example and the tests.</summary>
    public static class FrameDriver
    {
        internal static readonly List<AsyncOperation> pending = new List<AsyncOperation>();

        /// <summary>One frame: completes the operations started before it.</summary>
        public static void Step()
        {
            var due = pending.ToList();
            pending.Clear();
            foreach (var op in due) op.Complete();
        }

        /// <summary>Empties the scene, the NavMesh and the frame state, for a new run.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToList()) Object.Destroy(go);
            AI.NavMesh.loaded.Clear();
            pending.Clear();
        }
    }
}
