// Stand-in for the Unity engine: the rendering enums, post-processing volumes and the URP camera
// data. They hold what is set on them; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Trilight = 1 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0 }

    public class VolumeParameter<T>
    {
        internal bool overrideState;
        internal T value;

        internal VolumeParameter(T value) { this.value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = Clamp(x);
        }

        internal virtual T Clamp(T x) => x;
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        readonly float min, max;

        internal ClampedFloatParameter(float value, float min, float max) : base(value) { this.min = min; this.max = max; }

        internal override float Clamp(float x) => Math.Clamp(x, min, max);
    }

    // The settings a profile holds; each kind at most once.
    public class VolumeComponent : ScriptableObject
    {
        internal VolumeComponent() { }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        internal VolumeProfile() { }

        public T Add<T>(bool overrides) where T : VolumeComponent
        {
            if (components.Exists(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            var component = ScriptableObject.CreateInstance<T>();
            if (overrides)
                foreach (var field in typeof(T).GetFields())
                    field.FieldType.GetField("overrideState", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(field.GetValue(component), true);
            components.Add(component);
            return component;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        /// <summary>
        /// In Unity, reading profile gives the volume its own copy of the shared profile. Here it
        /// gives back exactly the object that was set, so a change made through it reaches every
        /// holder of that profile.
        /// </summary>
        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { Neutral = 1 }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        internal TonemappingModeParameter() : base(default) { }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        internal ColorAdjustments() { }
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0, -100, 100);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0, -100, 100);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        internal Tonemapping() { }
        public TonemappingModeParameter mode = new TonemappingModeParameter();
    }

    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
    }
}
