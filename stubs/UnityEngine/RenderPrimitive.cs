// Stand-in for the Unity engine: the built-in primitives. Each has a real mesh (shared between all
// primitives of its kind, as in the engine), a renderer with the default material and a collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (!primitiveMeshes.TryGetValue(type, out var mesh) || !mesh)
                primitiveMeshes[type] = mesh = type == PrimitiveType.Cube ? Cube() : type == PrimitiveType.Sphere ? Sphere() : Cylinder();
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            // Only the cube gets the collider Unity gives it. Here the sphere and the cylinder get
            // a MeshCollider on their shared mesh, where Unity adds a SphereCollider and a
            // CapsuleCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        // Unit cube centred at the origin: four vertices a face, 24 in all.
        static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            foreach (var face in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 u = face.y != 0 ? Vector3.right : Vector3.up, w = Vector3.Cross(u, face);
                int start = v.Count;
                v.Add((face - u - w) * .5f); v.Add((face - u + w) * .5f); v.Add((face + u + w) * .5f); v.Add((face + u - w) * .5f);
                for (int i = 0; i < 4; i++) n.Add(face);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                tri.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            return Build("Cube", v, n, uv, tri);
        }

        // Radius 0.5: 16 rings by 24 segments, with a seam column for the UVs.
        static Mesh Sphere()
        {
            const int rings = 16, segments = 24;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int i = 0; i <= rings; i++)
                for (int j = 0; j <= segments; j++)
                {
                    float theta = MathF.PI * i / rings, phi = 2 * MathF.PI * j / segments;
                    var p = new Vector3(MathF.Sin(theta) * MathF.Cos(phi), MathF.Cos(theta), MathF.Sin(theta) * MathF.Sin(phi));
                    v.Add(p * .5f); n.Add(p); uv.Add(new Vector2((float)j / segments, 1 - (float)i / rings));
                }
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < segments; j++)
                {
                    int a = i * (segments + 1) + j, b = a + 1, d = a + segments + 1, c = d + 1;
                    if (i > 0) tri.AddRange(new[] { a, b, c });
                    if (i < rings - 1) tri.AddRange(new[] { a, c, d });
                }
            return Build("Sphere", v, n, uv, tri);
        }

        // Radius 0.5, y from -1 to 1, with flat caps.
        static Mesh Cylinder()
        {
            const int segments = 24;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int j = 0; j <= segments; j++)
            {
                float phi = 2 * MathF.PI * j / segments;
                var r = new Vector3(MathF.Cos(phi), 0, MathF.Sin(phi));
                v.Add(r * .5f + Vector3.down); v.Add(r * .5f + Vector3.up); n.Add(r); n.Add(r);
                uv.Add(new Vector2((float)j / segments, 0)); uv.Add(new Vector2((float)j / segments, 1));
                if (j < segments) tri.AddRange(new[] { 2 * j, 2 * j + 3, 2 * j + 2, 2 * j, 2 * j + 1, 2 * j + 3 });
            }
            foreach (float y in new[] { 1f, -1f })
            {
                int centre = v.Count;
                v.Add(new Vector3(0, y, 0)); n.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(.5f, .5f));
                for (int j = 0; j < segments; j++)
                {
                    float phi = 2 * MathF.PI * j / segments;
                    v.Add(new Vector3(MathF.Cos(phi) * .5f, y, MathF.Sin(phi) * .5f)); n.Add(new Vector3(0, y, 0));
                    uv.Add(new Vector2(.5f + MathF.Cos(phi) * .5f, .5f + MathF.Sin(phi) * .5f));
                    int here = centre + 1 + j, next = centre + 1 + (j + 1) % segments;
                    tri.AddRange(y > 0 ? new[] { centre, next, here } : new[] { centre, here, next });
                }
            }
            return Build("Cylinder", v, n, uv, tri);
        }

        static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tri)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
            return mesh;
        }
    }
}
