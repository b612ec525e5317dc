/*
 * Builds the workshop's procedural look. It makes matte URP Lit materials whose generated
 * greyscale base maps tint the base colour, plywood panels whose colour follows GameplayTuning and
 * can be refreshed later, cube boxes that get a split face and edge mesh when given plywood, and
 * hand-built meshes for soft-edged and gable bricks. Formwork registers each material it makes in
 * a shared list that RefreshPanelColor recolours. Box recognises plywood by the material name that
 * Formwork passes to Lit, so the two names must stay equal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Brickwork {
/// <summary>集中维护工坊的程序材质、纹理与网格。</summary>
public static class WorkshopArt {
	/// <summary>
	/// Every material Formwork has created. Entries destroyed elsewhere are pruned on refresh.
	/// </summary>
	static readonly List<Material> panelMaterials = new List<Material>();
	/// <summary>
	/// Light pine edge material, created on first use by ApplyPanelSurface and then shared by every
	/// panel.
	/// </summary>
	static Material panelEdge;
	/// <summary>
	/// Deterministic hash reduced to the range 0..count-1. The key is offset, then mixed by
	/// xor-shifts and multiplies so that neighbouring keys spread across variants. count must be
	/// nonzero, because modulo by zero throws.
	/// </summary>
	public static int Variant(int key, int count) {
		uint n = unchecked((uint)key + 0x9E3779B9u);
		n = unchecked((n ^ (n >> 16)) * 0x85EBCA6Bu); n = unchecked((n ^ (n >> 13)) * 0xC2B2AE35u);
		return (int)((n ^ (n >> 16)) % (uint)count);
	}
	public static Material Lit(string name, Color colour, float roughness = 0.85f) {
		// 砖瓦/木材用哑光材质：默认粗糙度 0.85。
		var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
		// Smoothness is one minus roughness, so the default 0.85 gives 0.15. Instancing lets many
		// renderers that share the material be batched.
		m.SetColor("_BaseColor", colour); m.SetFloat("_Smoothness", 1 - roughness); m.enableInstancing = true; return m;
	}
	public static Material Brick(int variant) {
		// The colour moves from dark to light clay as variant goes from 0 to 5. Color.Lerp clamps,
		// so variants above 5 look like 5.
		var m = Lit("Handmade clay " + variant, Color.Lerp(new Color(.56f, .30f, .21f), new Color(.68f, .39f, .28f), variant / 5f));
		var t = new Texture2D(64, 64, TextureFormat.RGB24, true);
		// Seeding with the variant makes a given variant repeat the same speckle pattern on every
		// call.
		var noise = new System.Random(310 + variant);
		for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
			float v = .78f + .20f * (float)noise.NextDouble();
			// About 3.5% of pixels drop to 65% brightness as dark specks. The grey map multiplies
			// the base colour.
			if (noise.NextDouble() < .035) v *= .65f;
			t.SetPixel(x, y, new Color(v, v, v));
		}
		t.Apply(); m.SetTexture("_BaseMap", t); return m;
	}
	// 屋瓦纹理：Perlin 起伏叠加细微随机噪声。
	public static Material RoofClay(int variant) {
		// Each variant step lightens all three channels by 0.004.
		var m = Lit("Weathered roof clay " + variant, new Color(.29f + variant * .004f, .34f + variant * .004f, .37f + variant * .004f));
		var t = new Texture2D(128, 128, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Mirror, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
		var noise = new System.Random(700 + variant);
		for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
			// Values stay between 0.94 and about 0.99, so the roof clay is only faintly mottled.
			float v = .94f + .035f * Mathf.PerlinNoise(x * .09f, y * .16f) + (float)noise.NextDouble() * .015f;
			t.SetPixel(x, y, new Color(v, v, v));
		}
		t.Apply(); m.SetTexture("_BaseMap", t); return m;
	}
	// 木纹沿纵向拉长。
	public static Material Wood() {
		var m = Lit("Roof timber", new Color(.54f, .38f, .23f));
		var t = new Texture2D(64, 128, TextureFormat.RGB24, true);
		for (int y = 0; y < 128; y++) for (int x = 0; x < 64; x++) {
			float v = .75f + .20f * Mathf.PerlinNoise(x * .28f, y * .035f); t.SetPixel(x, y, new Color(v, v, v));
		}
		t.Apply(); m.SetTexture("_BaseMap", t); return m;
	}
	// 浅色松木：Perlin 扰动纹理坐标，形成深浅相间的纵向木纹。
	public static Material LightWood() {
		var m = Lit("Light pine joist", Color.white, .88f);
		var t = new Texture2D(128, 256, TextureFormat.RGB24, true) { name = "Light pine grain", wrapMode = TextureWrapMode.Repeat };
		for (int y = 0; y < 256; y++) for (int x = 0; x < 128; x++) {
			// wobble shifts the sampled row by up to 5 pixels, which bends the bands. fibre
			// changes quickly with y and slowly with x, so the bands run along x.
			float wobble = Mathf.PerlinNoise(y * .025f, x * .018f) * 5f;
			float fibre = Mathf.PerlinNoise((y + wobble) * .22f, x * .012f);
			// fibre is remapped to 0.35..1, so even the darkest grain sits a third of the way
			// toward the light colour.
			var c = Color.Lerp(new Color(.65f, .46f, .25f), new Color(.94f, .83f, .62f), .35f + .65f * fibre);
			t.SetPixel(x, y, c);
		}
		t.Apply(); m.SetTexture("_BaseMap", t);
		return m;
	}
		public static Material Formwork() {
			var m = Lit("Stained plywood", GameplayTuning.Current.PanelColor, .86f);
			// Registered so that RefreshPanelColor can recolour it later.
			panelMaterials.Add(m);
			var s = Resources.Load<Texture2D>("Textures/muted-plywood");
			if (!s) throw new InvalidOperationException("Missing plywood texture");
			// UVs from ApplyPanelSurface are in scaled units. A 2.4 by 1.2 panel times 0.4167 by
			// 0.8333 shows exactly one copy of the texture.
			m.SetTexture("_BaseMap", s); m.SetTextureScale("_BaseMap", new Vector2(.41666666f, .8333333f));
			return m;
		}
	public static GameObject Box(string name, Vector3 p, Vector3 size, Material mat, Transform parent = null) {
		var b = GameObject.CreatePrimitive(PrimitiveType.Cube); b.name = name;
		// Parenting with worldPositionStays false before setting position puts the box at p in
		// world space, while the size stays local scale.
		b.transform.SetParent(parent, false); b.transform.position = p; b.transform.localScale = size;
		b.GetComponent<Renderer>().sharedMaterial = mat;
		if (mat && mat.name == "Stained plywood") ApplyPanelSurface(b, mat);
		return b;
	}
	public static void RefreshPanelColor() {
		// Unity's destroyed-object check removes dead materials before SetColor touches them.
		panelMaterials.RemoveAll(m => !m);
		foreach (var m in panelMaterials) m.SetColor("_BaseColor", GameplayTuning.Current.PanelColor);
	}
	// 夹板：大面用面材质，薄边用浅色木纹；UV 按实际尺寸展开。
	public static void ApplyPanelSurface(GameObject go, Material face) {
		var mf = go.GetComponent<MeshFilter>(); if (!mf) return;
		// Works on a copy, so the shared cube primitive mesh is left unchanged.
		var m = UnityEngine.Object.Instantiate(mf.sharedMesh);
		m.name = "Template faces and timber edges";
		var local = Vector3.Scale(m.bounds.size, go.transform.localScale);
		// The thin axis is the smallest scaled dimension. With scale (1.2, 0.02, 0.6) it is 1 (y),
		// so the top and bottom triangles become faces and the four sides become edges.
		int thin = local.x <= local.y && local.x <= local.z ? 0 : local.y <= local.z ? 1 : 2;
		var triangles = m.triangles; var vertices = m.vertices; var normals = m.normals;
		var faces = new List<int>(); var edges = new List<int>();
		for (int i = 0; i < triangles.Length; i += 3) {
			// The normal comes from the triangle's own winding. Anything more than about 45° off
			// the thin axis goes to the edge submesh.
			var n = Vector3.Cross(vertices[triangles[i + 1]] - vertices[triangles[i]], vertices[triangles[i + 2]] - vertices[triangles[i]]).normalized;
			(Mathf.Abs(n[thin]) > .7f ? faces : edges).AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 2] });
		}
		var uvs = new Vector2[vertices.Length];
		for (int v = 0; v < vertices.Length; v++) {
			// The UV projection drops the axis that dominates the vertex normal. For a top vertex
			// that is y, which leaves z and x.
			var planeNormal = normals[v]; int normalAxis = Mathf.Abs(planeNormal.x) > Mathf.Abs(planeNormal.y) && Mathf.Abs(planeNormal.x) > Mathf.Abs(planeNormal.z) ? 0 : Mathf.Abs(planeNormal.y) > Mathf.Abs(planeNormal.z) ? 1 : 2;
			int a = (normalAxis + 1) % 3, b = (normalAxis + 2) % 3;
			// The longer side of the box maps to u. In the example, x (1.2) beats z (0.6), so u=x
			// and v=z.
			if (local[a] < local[b]) { var t = a; a = b; b = t; }
			var scaled = Vector3.Scale(vertices[v], go.transform.localScale);
			uvs[v] = new Vector2(scaled[a], scaled[b]);
		}
		// Submesh 0 gets face, and submesh 1 gets panelEdge, matching the order of the material
		// array below.
		m.subMeshCount = 2; m.SetTriangles(faces, 0); m.SetTriangles(edges, 1); m.uv = uvs; mf.sharedMesh = m;
		// Stores the copied mesh on the object, reusing a component that is already there.
		var owned = go.GetComponent<FormworkOwnedMesh>();
		if (!owned) owned = go.AddComponent<FormworkOwnedMesh>();
		owned.mesh = m;
		if (!panelEdge) panelEdge = LightWood();
		go.GetComponent<Renderer>().sharedMaterials = new[] { face, panelEdge };
	}
	public static Mesh SoftBrick(Vector3 size) {
		// The rim is at most 3 mm, and at most 20% of the smallest side so it cannot swallow thin
		// bricks. For example, a 0.01 side gives 0.002.
		float rim = Mathf.Min(.003f, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * .2f);
		var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
		foreach (var axis in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) {
			var tangent = Mathf.Abs(axis.y) > .5f ? Vector3.right : Vector3.up;
			var bitan = Vector3.Cross(axis, tangent);
			int start = vertices.Count;
			for (int v = 0; v <= 4; v++) for (int u = 0; u <= 4; u++) {
				// The rows at ±0.94 sit just inside the edges, so the rounded rim gets its own
				// thin strip of quads.
				float[] offsets = { -1, -.94f, 0, .94f, 1 };
				var point = Vector3.Scale(axis + tangent * offsets[u] + bitan * offsets[v], size * .5f);
				var extent = size * .5f - Vector3.one * rim;
				// Clamping into a box shrunk by rim and then pushing out along point-core rounds
				// the edges. A face centre stays flat, while corners bulge diagonally.
				var core = new Vector3(Mathf.Clamp(point.x, -extent.x, extent.x), Mathf.Clamp(point.y, -extent.y, extent.y), Mathf.Clamp(point.z, -extent.z, extent.z));
				var normal = (point - core).normalized;
				vertices.Add(core + normal * rim); normals.Add(normal); uvs.Add(new Vector2(u / 4f, v / 4f));
			}
			for (int v = 0; v < 4; v++) for (int u = 0; u < 4; u++) {
				// Each face has a 5×5 vertex grid, so the row above is +5.
				int i = start + v * 5 + u, right = i + 1, up = i + 5, upRight = up + 1;
				// 16 quads per face, 6 faces: 150 vertices and 192 triangles in all.
				triangles.AddRange(new[] { i, right, up, right, upRight, up });
			}
		}
		var mesh = new Mesh { name = "Soft edged clay" }; mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); return mesh;
	}
	public static Mesh GableBrick(Vector3 size, float centreX, float centreY) {
		var vs = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
		// WallPlan.Profiles supplies one or more outlines in x and y. Each outline is extruded
		// through the depth.
		foreach (var profile in WallPlan.Profiles(size.x, size.y, centreX, centreY)) {
			var o = new List<Vector2>(); foreach (var p in profile) o.Add(new Vector2(p.x, p.y));
			for (int s = -1; s <= 1; s += 2) {
				int c = vs.Count;
				foreach (var p in o) { vs.Add(new Vector3(p.x, p.y, s * size.z / 2)); uv.Add(p * 8); }
				// The caps are fan-triangulated from the first outline point. The winding is
				// reversed between the back (-z) and the front (+z) cap so that they face opposite
				// ways.
				for (int i = 1; i < o.Count - 1; i++) { t.Add(c); t.Add(c + (s == 1 ? i : i + 1)); t.Add(c + (s == 1 ? i + 1 : i)); }
			}
			// The modulo closes the outline with a final side quad. Each side gets its own four
			// vertices, so recalculated normals stay flat per side.
			for (int i = 0; i < o.Count; i++) {
				var a = o[i]; var b = o[(i + 1) % o.Count]; int q = vs.Count;
				vs.AddRange(new[] { new Vector3(a.x, a.y, -size.z / 2), new Vector3(b.x, b.y, -size.z / 2), new Vector3(b.x, b.y, size.z / 2), new Vector3(a.x, a.y, size.z / 2) });
				uv.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }); t.AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
			}
		}
		var mesh = new Mesh { name = "Sloped gable brick" }; mesh.SetVertices(vs); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
	}
	public static void Environment() {
		CountryYard.Create();
	}
}
}
