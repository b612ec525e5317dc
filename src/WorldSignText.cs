/*
 * Gives a TextMesh its own material built on the WorldSignText shader. It keeps that material's
 * texture set to the font atlas, both on Font.textureRebuilt and every LateUpdate, and destroys
 * the material along with the component.
 */
using UnityEngine;
namespace Brickwork {
/// <summary>世界空间标牌文字：为 TextMesh 使用专用着色器材质，并随字体图集重建同步贴图。</summary>
public sealed class WorldSignText : MonoBehaviour {
	TextMesh label; Material material;
	public static void Attach(TextMesh text) {
		// AddComponent runs OnEnable before label is set, and SyncAtlas's null checks allow for
		// that.
		var owner = text.gameObject.AddComponent<WorldSignText>(); owner.label = text;
		owner.material = new Material(Resources.Load<Shader>("WorldSignText")) { name = "标牌文字 · 深度检测" };
		text.GetComponent<Renderer>().sharedMaterial = owner.material; owner.SyncAtlas(text.font);
	}
	void OnEnable() { Font.textureRebuilt += SyncAtlas; }
	void OnDisable() { Font.textureRebuilt -= SyncAtlas; }
	/// <summary>
	/// Rebuilds of other fonts are ignored.
	/// </summary>
	void SyncAtlas(Font font) { if (label && material && font == label.font) material.mainTexture = font.material.mainTexture; }
	void LateUpdate() { if (label) SyncAtlas(label.font); }
	void OnDestroy() { if (material) Destroy(material); }
}
}
