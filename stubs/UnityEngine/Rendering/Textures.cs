// Stand-in for Unity's texture settings, RenderTexture, Graphics, CommandBuffer and ScreenCapture: holders and no-ops
// (no GPU); a command buffer keeps only what is read back (shader globals) and applies it when executed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11 }

    public partial class Texture
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A size only: there is no GPU memory to create or release.</summary>
    public partial class RenderTexture
    {
        public RenderTexture(int width, int height, int depth) { base.width = width; base.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }

        public bool useMipMap { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer?.Execute();
    }

    public static class ScreenCapture
    {
        /// <summary>There is no picture: an opaque black texture of the screen's size.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            for (int i = 0; i < t.m_pixels.Length; i++) t.m_pixels[i] = new Color32(0, 0, 0, 255);
            return t;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Names a target; nothing is drawn, so nothing is kept.</summary>
    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(int nameID) { }
        public RenderTargetIdentifier(Texture tex) { }
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>Keeps the shader globals it sets and applies them when executed; the drawing commands draw nothing.</summary>
    public class CommandBuffer
    {
        readonly List<Action> m_commands = new List<Action>();
        public string name { get; set; } = "";

        internal void Execute() { foreach (var c in m_commands) c(); }

        public void Clear() => m_commands.Clear();
        public void Release() => m_commands.Clear();
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void SetGlobalFloat(int nameID, float value) => m_commands.Add(() => Shader.SetGlobalFloat(nameID, value));
    }
}
