using System;
using System.Linq;
using UnityEngine;

namespace CapsulePath.Tests;

/// <summary>
/// Builds one collider of the host's scene format: "box|mesh NAME LAYER x0 y0 z0 x1 y1 z1 [flags]".
/// A mesh is that box's 12 triangles, centred on its GameObject.
/// </summary>
internal static class SceneItems
{
    /// <summary>Corner i of a box is (x, y, z) = bits (1, 2, 4) of i; every face faces outwards.</summary>
    private static readonly int[] BoxTriangles =
        { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 };

    public static Collider Add(string line)
    {
        var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float F(int i) => float.Parse(t[i], System.Globalization.CultureInfo.InvariantCulture);
        Vector3 lo = new Vector3(F(3), F(4), F(5)), hi = new Vector3(F(6), F(7), F(8)), half = (hi - lo) * .5f;
        var go = new GameObject(t[1]) { layer = LayerMask.NameToLayer(t[2]) };
        if (go.layer < 0) throw new FormatException($"unknown layer {t[2]}");
        go.transform.position = lo + half;
        Collider col;
        Mesh mesh = null;
        if (t[0] == "box") col = go.AddComponent<BoxCollider>();
        else if (t[0] == "mesh")
        {
            mesh = new Mesh { name = t[1] };
            mesh.SetVertices(Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -half.x : half.x,
                (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)).ToArray());
            mesh.SetTriangles(BoxTriangles.ToList(), 0);
            col = go.AddComponent<MeshCollider>();
            ((MeshCollider)col).sharedMesh = mesh;
        }
        else throw new FormatException($"unknown item {t[0]}");
        if (col is BoxCollider box) box.size = hi - lo;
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
}
