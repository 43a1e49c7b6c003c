// Stand-in for UnityEngine's Mesh and GraphicsBuffer, and UnityEngine.Rendering's mesh layout
// types: CPU data that UploadMeshData(true) makes unreadable, and GPU buffers holding the real
// bytes (Float32 positions, stride 12, stream 0; UInt16 or UInt32 indices, submeshes in order).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        internal readonly List<int[]> subMeshes = new List<int[]>();

        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public int subMeshCount => subMeshes.Count;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public void SetVertices(Vector3[] inVertices) => verts = (Vector3[])inVertices.Clone();

        /// <summary>
        /// Indices are stored as given, with no check against vertexCount. Unity's SetTriangles
        /// reports an error and sets nothing when an index points past the vertices.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds() => bounds = BoundsOf(verts);

        internal static Bounds BoundsOf(Vector3[] points)
        {
            if (points.Length == 0) return default;
            Vector3 lo = points[0], hi = points[0];
            foreach (var p in points) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            return new Bounds((lo + hi) * .5f, hi - lo);
        }

        /// <summary>Sends the data to the GPU; with markNoLongerReadable the CPU copy is gone to
        /// scripts (the stand-in keeps it for physics and the GPU buffers).</summary>
        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;

        /// <summary>Every triangle, moved by offset, as physics and the NavMesh bake see it.</summary>
        internal IEnumerable<(Vector3, Vector3, Vector3)> Triangles(Vector3 offset)
        {
            foreach (var tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    yield return (verts[tris[i]] + offset, verts[tris[i + 1]] + offset, verts[tris[i + 2]] + offset);
        }

        public bool HasVertexAttribute(VertexAttribute attr) => attr == VertexAttribute.Position;
        public int GetVertexAttributeStream(VertexAttribute attr) => 0;
        public int GetVertexAttributeOffset(VertexAttribute attr) => 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexBufferStride(int stream) => 12;

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            var data = new byte[verts.Length * 12];
            for (int i = 0; i < verts.Length; i++)
            {
                BitConverter.GetBytes(verts[i].x).CopyTo(data, i * 12);
                BitConverter.GetBytes(verts[i].y).CopyTo(data, i * 12 + 4);
                BitConverter.GetBytes(verts[i].z).CopyTo(data, i * 12 + 8);
            }
            return new GraphicsBuffer(data, 12);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int width = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            var data = subMeshes.SelectMany(t => t).SelectMany(i => width == 4
                ? BitConverter.GetBytes((uint)i) : BitConverter.GetBytes((ushort)i)).ToArray();
            return new GraphicsBuffer(data, width);
        }

        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor
        {
            indexStart = subMeshes.Take(index).Sum(t => t.Length),
            indexCount = subMeshes[index].Length,
            topology = MeshTopology.Triangles
        };
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        private readonly byte[] bytes;
        internal GraphicsBuffer(byte[] bytes, int stride) { this.bytes = bytes; this.stride = stride; }
        public int count => bytes.Length / stride;
        public int stride { get; }
        public void GetData(Array data) => Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, Buffer.ByteLength(data)));
        /// <summary>
        /// Empty in this stub, so disposing frees nothing; Unity's Dispose releases the buffer.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position = 0 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
    }
}
