// Stand-in for Unity's texture settings, RenderTexture, Graphics, CommandBuffer and ScreenCapture: holders and no-ops
// (no GPU); a command buffer records its commands and, when executed, applies only what is read back (shader globals).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11 }

    public partial class Texture
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public partial class RenderTexture
    {
        static readonly List<RenderTexture> s_temporary = new List<RenderTexture>();
        bool m_created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            base.width = width; base.height = height; this.depth = depth; this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() { m_created = true; return true; }
        public void Release() => m_created = false;
        public bool IsCreated() => m_created;

        /// <summary>A texture from a small free list of released ones of the same size and format.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            int i = s_temporary.FindIndex(t => t && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (i < 0) return new RenderTexture(width, height, depthBuffer, format);
            var rt = s_temporary[i];
            s_temporary.RemoveAt(i);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !s_temporary.Contains(temp)) s_temporary.Add(temp); }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer?.Execute();
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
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
    public struct RenderTargetIdentifier
    {
        readonly int m_nameID;
        readonly Texture m_texture;
        public RenderTargetIdentifier(int nameID) { m_nameID = nameID; m_texture = null; }
        public RenderTargetIdentifier(Texture tex) { m_nameID = -1; m_texture = tex; }
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public override string ToString() => m_texture != null ? m_texture.name : Shader.IdToName(m_nameID);
    }

    /// <summary>Records commands by name; Execute applies the shader globals it set, the rest draws nothing.</summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<(string what, Action run)> m_commands = new List<(string, Action)>();
        public string name { get; set; } = "";

        void Add(string what, Action run = null) => m_commands.Add((what, run));
        internal void Execute() { foreach (var c in m_commands) c.run?.Invoke(); }

        public void Clear() => m_commands.Clear();
        public void Release() => m_commands.Clear();
        public void Dispose() => Release();
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add("SetRenderTarget " + rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Add("ClearRenderTarget");
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount)
            => Add("DrawProcedural " + vertexCount);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
            => Add("GetTemporaryRT " + Shader.IdToName(nameID));
        public void ReleaseTemporaryRT(int nameID) => Add("ReleaseTemporaryRT " + Shader.IdToName(nameID));
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => Add("Blit " + source + " " + dest);
        public void SetGlobalFloat(int nameID, float value) => Add("SetGlobalFloat", () => Shader.SetGlobalFloat(nameID, value));
    }
}
