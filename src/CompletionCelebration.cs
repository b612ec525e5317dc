/*
 * Runs a one-off level-complete ceremony. Show attaches this component and its own AudioSource to
 * an owner, synthesises a seven-second mono fanfare in memory and starts it. Each frame, Update
 * copies the mute flag from any WorkshopSound on the same object. OnGUI draws a fading banner
 * until 14 seconds after the start time.
 */
using UnityEngine;

namespace Brickwork
{
    /// <summary>
    /// Shared level-complete ceremony. A floating banner announces the result for 14 seconds while a
    /// procedurally composed celebratory fanfare plays; the level remains operable.
    /// </summary>
    public sealed class CompletionCelebration : MonoBehaviour
    {
        string level, subtitle, detail; float started;
        AudioSource music; AudioClip clip;

        /// <summary>
        /// A second call on the same owner returns early, so the banner and music are never
        /// doubled. The mute state is copied before Play so that a muted workshop starts silent.
        /// </summary>
        public static void Show(GameObject owner, string level, string subtitle, string detail)
        {
            CompletionCelebration existing = owner.GetComponent<CompletionCelebration>();
            if (existing != null) return;
            CompletionCelebration ceremony = owner.AddComponent<CompletionCelebration>();
            ceremony.level = level; ceremony.subtitle = subtitle; ceremony.detail = detail;
            // Unscaled time keeps the 14-second banner running even while Time.timeScale is zero.
            ceremony.started = Time.unscaledTime;
            ceremony.music = owner.AddComponent<AudioSource>();
            ceremony.music.playOnAwake = false; ceremony.music.spatialBlend = 0; ceremony.music.volume = 0.55f;
            ceremony.clip = CreateMusic(); ceremony.music.clip = ceremony.clip;
            WorkshopSound sound = owner.GetComponent<WorkshopSound>();
            ceremony.music.mute = sound != null && sound.Muted;
            ceremony.music.Play();
        }

        static AudioClip CreateMusic()
        {
            const int rate = 22050;
            // At 22050 Hz, 7 s gives 154350 samples. The last chord note starts at 4.15 s and
            // lasts 2.7 s, so it ends at 6.85 s, inside the buffer.
            float[] samples = new float[(int)(rate * 7.0f)];
            int[] notes = { 60, 64, 67, 72, 71, 67, 69, 72, 76, 79, 76, 72 };
            // Arpeggio notes start 0.34 s apart, so the twelfth starts at 3.74 s and rings into
            // the chord.
            for (int i = 0; i < notes.Length; i++) AddNote(samples, rate, i * 0.34f, notes[i], 0.65f, 0.16f);
            int[] chord = { 48, 55, 60, 64, 67, 72 };
            foreach (int note in chord) AddNote(samples, rate, 4.15f, note, 2.7f, 0.08f);
            AudioClip result = AudioClip.Create("Construction complete fanfare", samples.Length, 1, rate, false);
            result.SetData(samples, 0); return result;
        }

        static void AddNote(float[] samples, int rate, float start, int midi, float duration, float gain)
        {
            // Equal-temperament conversion maps MIDI 69 to 440 Hz and 60 to about 261.6 Hz. Notes
            // are added into the shared buffer and cut off at its end.
            float hz = 440 * Mathf.Pow(2f, (midi - 69) / 12f); int begin = (int)(start * rate), length = (int)(duration * rate);
            for (int i = 0; i < length && begin + i < samples.Length; i++) {
                float time = (float)i / rate, w = 2 * Mathf.PI * hz * time;
                // An 18 ms linear attack times a quadratic fade that reaches zero at the note's
                // end, so neither edge jumps.
                float envelope = Mathf.Min(1f, time / 0.018f) * Mathf.Pow(1f - time / duration, 2f);
                samples[begin + i] += gain * envelope * (Mathf.Sin(w) + 0.22f * Mathf.Sin(2 * w) + 0.08f * Mathf.Sin(3 * w));
            }
        }

        void Update() {
            WorkshopSound sound = GetComponent<WorkshopSound>();
            if (music != null) music.mute = sound != null && sound.Muted;
        }

        void OnGUI()
        {
            // Alpha ramps in over the first 0.5 s and out over the last 1.5 s; at age 13 it is 1 ×
            // (1/1.5) ≈ 0.67. After 14 s the component remains but draws nothing.
            float age = Time.unscaledTime - started; if (age >= 14f) return;
            float alpha = Mathf.Clamp01(age / 0.5f) * Mathf.Clamp01((14f - age) / 1.5f);
            // Depth -100 puts the banner above other OnGUI drawing. Depth and colour are restored
            // at the end so that later GUI calls are unaffected.
            int oldDepth = GUI.depth; Color oldColour = GUI.color; GUI.depth = -100;
            float width = Mathf.Min(680, Screen.width - 32), height = 196;
            // On a 1920×1080 screen the width is 680, x is 620 and y is max(80, 140.4) = 140.4.
            Rect frame = new Rect((Screen.width - width) / 2f, Mathf.Max(80, Screen.height * 0.13f), width, height);
            GUI.color = new Color(0.06f, 0.09f, 0.08f, 0.94f * alpha); GUI.DrawTexture(frame, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.77f, 0.32f, alpha); GUI.DrawTexture(new Rect(frame.x, frame.y, width, 3), Texture2D.whiteTexture);
            GUIStyle style = new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,wordWrap=true};
            style.normal.textColor = new Color(1f, 0.84f, 0.47f); style.fontSize = 32; style.fontStyle = FontStyle.Bold;
            GUI.color = new Color(1, 1, 1, alpha);
            GUI.Label(new Rect(frame.x + 16, frame.y + 17, width - 32, 50), "圆满竣工 · " + level, style);
            style.fontStyle = FontStyle.Normal; style.fontSize = 19; style.normal.textColor = Color.white;
            GUI.Label(new Rect(frame.x + 20, frame.y + 75, width - 40, 36), subtitle, style);
            style.fontSize = 16; style.normal.textColor = new Color(0.85f, 0.87f, 0.8f);
            GUI.Label(new Rect(frame.x + 20, frame.y + 118, width - 40, 56), detail, style);
            GUI.color = oldColour; GUI.depth = oldDepth;
        }

        void OnDestroy() { if (music != null) Destroy(music); if (clip != null) Destroy(clip); }

    }

    /// <summary>Marks one finished lintel by its identifier.</summary>
    public class FinishedLintelMarker : MonoBehaviour
    {
        public int id;
    }
}
