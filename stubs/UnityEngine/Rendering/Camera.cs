// Stand-in for Unity's Camera, Light and RenderSettings: state holders; the camera does real perspective projection
// math (aspect from its rect on the screen) and draws nothing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public partial class Camera
    {
        /// <summary>The first enabled camera tagged "MainCamera" in the world.</summary>
        public static Camera main => Host.Find<Camera>(false).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Host.Find<Camera>(false).Where(c => c.isActiveAndEnabled).ToArray();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;

        public Rect pixelRect
        {
            get
            {
                // The screen size is used even when rendering to a texture, since this stub has no
                // targetTexture; Unity uses the texture's size in that case.
                float w = Screen.width, h = Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        /// <summary>Width over height of the pixel rect.</summary>
        public float aspect { get { var r = pixelRect; return r.height > 0f ? r.width / r.height : 1f; } }

        // Half the height of the view at distance 1.
        float HalfH => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Viewport x, y (0..1 across the camera's rect) and z = depth in world units in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // The projection is always perspective: this stub has no orthographic mode, which
            // Unity's Camera provides through orthographic and orthographicSize.
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = local.z;
            float div = Mathf.Abs(z) < 1e-12f ? 1e-12f : z;
            float hh = HalfH, hw = hh * aspect;
            return new Vector3(local.x / (div * hw) * 0.5f + 0.5f, local.y / (div * hh) * 0.5f + 0.5f, z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            float hh = HalfH, hw = hh * aspect;
            var local = new Vector3((position.x * 2f - 1f) * hw * z, (position.y * 2f - 1f) * hh * z, z);
            var t = transform;
            return t.position + t.rotation * local;
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.width > 0f ? (position.x - r.x) / r.width : 0f, r.height > 0f ? (position.y - r.y) / r.height : 0f, position.z);
        }
        /// <summary>A ray from the near plane through the point (screen pixels), as Unity gives it.</summary>
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
        public Ray ViewportPointToRay(Vector3 pos)
        {
            var near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(near, (near - transform.position).normalized);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    /// <summary>The scene's lighting settings, as static state (cleared when a test resets the world).</summary>
    public static class RenderSettings
    {
        static RenderSettings() { Host.Resetting += Reset; Reset(); }
        static void Reset()
        {
            ambientMode = AmbientMode.Skybox;
            ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            reflectionIntensity = 1f;
            defaultReflectionMode = DefaultReflectionMode.Skybox;
            customReflectionTexture = null; sun = null;
            fog = false;
        }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        /// <summary>The flat ambient colour; in Unity the same setting as ambientSkyColor.</summary>
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float reflectionIntensity { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
    }
}
