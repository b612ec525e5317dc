// Stand-in for the Unity engine: meshes, mesh filters and renderers. Nothing is drawn; the data
// and the bounds the game reads back are real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        // Every write stores a fresh array, so a copy made by Instantiate never shares later edits.
        // Other parts of the stand-in may read vertexData and subMeshes without copying.
        internal Vector3[] vertexData = new Vector3[0];
        Vector3[] normalData = new Vector3[0];
        Vector4[] tangentData = new Vector4[0];
        Vector2[] uvData = new Vector2[0];
        Color[] colorData = new Color[0];
        internal int[][] subMeshes = new int[0][];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertexData.Length;

        public Vector3[] vertices
        {
            get => Copy(vertexData);
            set
            {
                vertexData = Copy(value);
                // Like the engine, the other vertex channels follow a change of the vertex count.
                normalData = Fit(normalData); tangentData = Fit(tangentData); uvData = Fit(uvData); colorData = Fit(colorData);
            }
        }
        public Vector3[] normals { get => Copy(normalData); set => normalData = Copy(value); }
        public Vector4[] tangents { get => Copy(tangentData); set => tangentData = Copy(value); }
        public Vector2[] uv { get => Copy(uvData); set => uvData = Copy(value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            // No index is checked against the vertex count here, while Unity logs an error and
            // rejects a triangle array that refers past the vertices or whose length is not a
            // multiple of three.
            set { subMeshes = new[] { Copy(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => subMeshes.Length;
            set
            {
                var s = new int[value][];
                for (int i = 0; i < value; i++) s[i] = i < subMeshes.Length ? subMeshes[i] : new int[0];
                subMeshes = s;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normalData = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colorData = inColors.ToArray();
        /// <summary>
        /// Any channel but 0 is ignored in this stub, while Unity keeps UVs for its other channels
        /// too.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uvData = uvs.ToArray(); }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            // A submesh index past the end grows the submesh count here, while Unity's
            // SetTriangles logs an error for an index at or past subMeshCount.
            if (submesh >= subMeshes.Length) subMeshCount = submesh + 1;
            var s = (int[][])subMeshes.Clone();
            s[submesh] = triangles.ToArray();
            subMeshes = s;
            RecalculateBounds();
        }

        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;

        public void Clear()
        {
            vertexData = new Vector3[0]; normalData = new Vector3[0]; tangentData = new Vector4[0];
            uvData = new Vector2[0]; colorData = new Color[0]; subMeshes = new int[0][];
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { bounds = default; return; }
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (var v in vertexData) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }

        // Area-weighted: each face adds its unnormalised cross product to its three corners.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexData.Length];
            foreach (var s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = vertexData[s[i]];
                    var face = Vector3.Cross(vertexData[s[i + 1]] - a, vertexData[s[i + 2]] - a);
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalData = n;
        }

        // Merges into one sub-mesh: submesh 0 of each instance, its vertices moved by the instance's
        // matrix (normals by the inverse transpose).
        public void CombineMeshes(CombineInstance[] combine)
        {
            bool hasNormals = false, hasTangents = false, hasUv = false, hasColors = false;
            foreach (var c in combine)
                if (c.mesh)
                {
                    hasNormals |= c.mesh.normalData.Length > 0; hasTangents |= c.mesh.tangentData.Length > 0;
                    hasUv |= c.mesh.uvData.Length > 0; hasColors |= c.mesh.colorData.Length > 0;
                }
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>();
            var uv = new List<Vector2>(); var col = new List<Color>(); var tri = new List<int>();
            foreach (var c in combine)
            {
                var m = c.mesh;
                if (!m) continue;
                int start = v.Count;
                Matrix4x4 inverse = c.transform.inverse;
                for (int i = 0; i < m.vertexData.Length; i++)
                {
                    v.Add(c.transform.MultiplyPoint3x4(m.vertexData[i]));
                    if (hasNormals) n.Add(i < m.normalData.Length ? Transposed(inverse, m.normalData[i]).normalized : Vector3.zero);
                    if (hasTangents)
                    {
                        Vector4 g = i < m.tangentData.Length ? m.tangentData[i] : default;
                        Vector3 d = c.transform.MultiplyVector(new Vector3(g.x, g.y, g.z)).normalized;
                        t.Add(new Vector4(d.x, d.y, d.z, g.w));
                    }
                    if (hasUv) uv.Add(i < m.uvData.Length ? m.uvData[i] : Vector2.zero);
                    if (hasColors) col.Add(i < m.colorData.Length ? m.colorData[i] : Color.white);
                }
                if (m.subMeshes.Length > 0) foreach (int index in m.subMeshes[0]) tri.Add(start + index);
            }
            vertexData = v.ToArray(); normalData = n.ToArray(); tangentData = t.ToArray();
            uvData = uv.ToArray(); colorData = col.ToArray(); subMeshes = new[] { tri.ToArray() };
            RecalculateBounds();
        }

        static Vector3 Transposed(Matrix4x4 m, Vector3 v) => new Vector3(
            m[0, 0] * v.x + m[1, 0] * v.y + m[2, 0] * v.z,
            m[0, 1] * v.x + m[1, 1] * v.y + m[2, 1] * v.z,
            m[0, 2] * v.x + m[1, 2] * v.y + m[2, 2] * v.z);

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        T[] Fit<T>(T[] a)
        {
            if (a.Length == 0 || a.Length == vertexData.Length) return a;
            var b = new T[vertexData.Length];
            Array.Copy(a, b, Math.Min(a.Length, b.Length));
            return b;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared, own;

        public Mesh sharedMesh { get => shared; set => shared = value; }

        // The first read gives this filter its own copy of the shared mesh, as in the engine.
        public Mesh mesh
        {
            get
            {
                if (shared && !ReferenceEquals(shared, own))
                {
                    own = Object.Instantiate(shared);
                    own.name = shared.name + " Instance";
                    shared = own;
                }
                return shared;
            }
            set => shared = value;
        }

        internal override void OnCloned() => own = null;
    }

    public class Renderer : Component
    {
        // The array is replaced on every write, so clones never share it.
        Material[] materials = new Material[0];
        Material own;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                var m = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                m[0] = value;
                materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m && !ReferenceEquals(m, own))
                {
                    own = new Material(m) { name = m.name + " (Instance)" };
                    sharedMaterial = own;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter ? filter.sharedMesh : null;
            if (!mesh) return new Bounds(transform.position, Vector3.zero);
            return Transformed(mesh.bounds, transform.localToWorldMatrix);
        }

        // The world box around the eight corners of a local box.
        internal static Bounds Transformed(Bounds local, Matrix4x4 m)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }

        internal override void OnCloned() => own = null;
    }

    public class MeshRenderer : Renderer
    {
    }
}
