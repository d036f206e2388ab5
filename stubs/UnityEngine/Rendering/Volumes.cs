// Stand-in for the render pipeline's Volume framework and URP's post effects and camera data: plain holders of the
// values the scripts set (no post-processing happens). beginCameraRendering fires once a frame for each enabled camera.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        // Unity renders after LateUpdate; the next frame's start is the same point in the loop.
        static RenderPipelineManager() { Host.BeginFrame += Render; }
        internal static void Render()
        {
            var h = beginCameraRendering;
            if (h == null) return;
            // Handlers receive an empty default context, whereas Unity passes the live context
            // that the camera's rendering is recorded into.
            foreach (var cam in Camera.allCameras.OrderBy(c => c.depth)) h(default, cam);
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract VolumeParameter Copy();
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter(T value = default, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        internal override VolumeParameter Copy() => (VolumeParameter)MemberwiseClone();
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
    public class ColorParameter : VolumeParameter<Color>
    {
        /// <summary>
        /// The hdr, showAlpha and showEyeDropper arguments are dropped here, while Unity's
        /// ColorParameter keeps them as public fields that set up the inspector's color field.
        /// </summary>
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        /// <summary>The parameter fields of this effect, in declaration order.</summary>
        public ReadOnlyCollection<VolumeParameter> parameters => Fields().Select(f => (VolumeParameter)f.GetValue(this)).ToList().AsReadOnly();
        IEnumerable<FieldInfo> Fields() => GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType));
        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }

        internal override Object CloneObject()
        {
            var c = (VolumeComponent)base.CloneObject();
            foreach (var f in Fields()) f.SetValue(c, ((VolumeParameter)f.GetValue(this))?.Copy());
            return c;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)Activator.CreateInstance(type);
            c.name = type.Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        public bool Has(Type type) => components.Any(c => c.GetType() == type);

        internal override Object CloneObject()
        {
            var p = (VolumeProfile)base.CloneObject();
            p.components = components.Select(c => (VolumeComponent)c.CloneObject()).ToList();
            return p;
        }
    }

    public class Volume : Behaviour
    {
        VolumeProfile m_profile;
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;

        /// <summary>This volume's own profile: a copy of sharedProfile (or a new empty one) made on first access.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (m_profile == null)
                {
                    m_profile = sharedProfile != null ? (VolumeProfile)sharedProfile.CloneObject() : ScriptableObject.CreateInstance<VolumeProfile>();
                    m_profile.name = (sharedProfile != null ? sharedProfile.name : "New Volume Profile") + " (Instance)";
                }
                return m_profile;
            }
            set => m_profile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white, false, false, true);
    }
    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool renderShadows { get; set; } = true;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added on first use as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class UniversalRenderPipelineAsset : ScriptableObject
    {
        public float shadowDistance { get; set; } = 50f;
    }

    public static class UniversalRenderPipeline
    {
        static UniversalRenderPipelineAsset s_asset;
        static UniversalRenderPipeline() { Host.Resetting += () => s_asset = null; }
        /// <summary>The project's pipeline asset (one, with URP's default settings).</summary>
        public static UniversalRenderPipelineAsset asset => s_asset ??= ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
    }
}
