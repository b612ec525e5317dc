// Stand-in for the Unity engine: lights, sound, line renderers, text meshes and render settings.
// They hold what is set on them; nothing is lit, drawn or heard.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Directional = 1 }
    public enum LightShadows { Soft = 2 }
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
        public float shadowBias { get; set; } = .05f;
        public float shadowNormalBias { get; set; } = .4f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
    }

    public sealed class AudioClip : Object
    {
        float[] samples;
        int channels;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, channels = channels, samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, samples, start, Math.Min(data.Length, samples.Length - start));
            return true;
        }
    }

    // There is no sound device: Play only marks the source as playing, until Stop.
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Does nothing here, while Unity plays the clip once at the source's volume scaled by
        /// volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool generateLightingData { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;

        public int positionCount
        {
            get => points.Length;
            set
            {
                var p = new Vector3[value];
                Array.Copy(points, p, Math.Min(value, points.Length));
                points = p;
            }
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));

        internal override Bounds WorldBounds()
        {
            if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
            // The box covers only the points, with no line width added, while Unity's bounds
            // enclose the drawn line.
            var b = new Bounds(World(points[0]), Vector3.zero);
            foreach (var p in points) b.Encapsulate(World(p));
            return b;
        }

        Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);

        internal override void OnCloned()
        {
            base.OnCloned();
            points = (Vector3[])points.Clone();
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        // As in the engine, a text mesh is drawn by a mesh renderer on its object.
        internal override void OnAdded() { if (GetComponent<Renderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    }
}
