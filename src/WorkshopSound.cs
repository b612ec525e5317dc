/*
 * Synthesises seven short mono clips once in Awake and plays them through two AudioSources. One
 * source is shared by the one-shot effects. The other is reserved for the brush sweep, so the
 * sweep can check whether it is already playing. Every play call does nothing while muted or while
 * the active SiteDay is fast-forwarding.
 */
using UnityEngine;
namespace Brickwork {
/// <summary>
/// 程序合成的工坊音效：砌砖、砂浆、完工、木作、瓦片、过梁与刷墙。
/// </summary>
public class WorkshopSound : MonoBehaviour {
	AudioSource source, brushSource; AudioClip brick, mortar, finish, wood, tile, lintel, brush;
	/// <summary>是否静音。</summary>
	public bool Muted { get; private set; }
	void Awake() {
		source = gameObject.AddComponent<AudioSource>(); source.playOnAwake = false;
		brushSource = gameObject.AddComponent<AudioSource>(); brushSource.playOnAwake = false;
		brick = Make("Clay contact", .17f, 150, 22, .55f);
		mortar = Make("Mortar sweep", .30f, 70, 8, .9f);
		finish = Make("Course complete", .5f, 660, 7, .04f);
		tile = Make("Tile contact", .16f, 920, 28, .16f);
		lintel = Make("Concrete lintel seating", .32f, 105, 14, .34f);
		brush = Make("Wall brush sweep", .22f, 55, 5, 1f);
		wood = Make("Wood fixing", .22f, 310, 24, .23f);
	}
	static AudioClip Make(string name, float seconds, float frequency, float decay, float noise) {
		// Sample count is 22050 × seconds, so 0.17 s gives 3748. Seeding from the name length
		// makes each clip the same on every run.
		var d = new float[(int)(22050 * seconds)]; var r = new System.Random(name.Length); float prev = 0;
		for (int i = 0; i < d.Length; i++) {
			// prev is smoothed noise: each sample moves a quarter of the way toward a new random
			// value, which softens the hiss.
			float t = i / 22050f; prev = Mathf.Lerp(prev, (float)r.NextDouble() * 2 - 1, .25f);
			float tone = Mathf.Sin(2 * Mathf.PI * frequency * t) + .3f * Mathf.Sin(2 * Mathf.PI * frequency * 1.5f * t);
			// noise weights noise against tone, the exponential fades the clip, and t*700 ramps
			// the start in over about 1.4 ms.
			d[i] = (prev * noise + tone * (1 - noise) * .4f) * Mathf.Exp(-decay * t) * Mathf.Min(1, t * 700) * .6f;
		}
		var clip = AudioClip.Create(name, d.Length, 1, 22050, false); clip.SetData(d, 0); return clip;
	}
	public void Play(bool isMortar, bool completed) {
		if (Muted || (SiteDay.Active && SiteDay.Active.FastForwarding)) return;
		// A completion plays at fixed pitch. Other contacts vary by up to 6% so repeats sound
		// different.
		source.pitch = completed ? 1 : Random.Range(.94f, 1.06f);
		source.PlayOneShot(completed ? finish : isMortar ? mortar : brick, .65f);
	}
	public void BrushSweep() {
		// A sweep is never restarted or stacked while one is still playing.
		if (Muted || (SiteDay.Active && SiteDay.Active.FastForwarding) || brushSource.isPlaying) return;
		brushSource.pitch = 1; brushSource.clip = brush; brushSource.volume = .6f; brushSource.Play();
	}
	public void WoodTap() { if (!Muted && !(SiteDay.Active && SiteDay.Active.FastForwarding)) { source.pitch = Random.Range(.93f, 1.07f); source.PlayOneShot(wood, .7f); } }
	public void LintelTap() { if (!Muted && !(SiteDay.Active && SiteDay.Active.FastForwarding)) { source.pitch = 1; source.PlayOneShot(lintel, .85f); } }
	public void TileTap() { if (!Muted && !(SiteDay.Active && SiteDay.Active.FastForwarding)) { source.pitch = Random.Range(.96f, 1.04f); source.PlayOneShot(tile, .55f); } }
	/// <summary>立即停止正在播放的音效。</summary>
	public void SilencePending() { source.Stop(); brushSource.Stop(); }
	public void Toggle() {
		// Setting mute on both sources also silences sounds that are already playing.
		Muted = !Muted; source.mute = Muted; brushSource.mute = Muted;
	}
}
}
