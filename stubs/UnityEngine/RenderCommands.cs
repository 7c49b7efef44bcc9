// Stand-in for Unity's UnityEngine.Rendering (the engine is not available here): CommandBuffer records its commands in a list and draws nothing; the render-state enums keep Unity's values.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2, IncrementSaturate = 3, DecrementSaturate = 4, Invert = 5, IncrementWrap = 6, DecrementWrap = 7 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CameraEvent { BeforeForwardAlpha = 6, AfterForwardAlpha = 7, BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20 }
    public enum BuiltinRenderTextureType { None = 0, CameraTarget = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }

    public partial struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; texture = null; }
        public RenderTargetIdentifier(Texture texture) { type = BuiltinRenderTextureType.None; this.texture = texture; }
        public BuiltinRenderTextureType type;
        public Texture texture;
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public bool Equals(RenderTargetIdentifier other) => type == other.type && ReferenceEquals(texture, other.texture);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(type, texture);
        public override string ToString() => texture is object ? "Texture " + texture.name : type.ToString();
    }

    public partial class CommandBuffer : IDisposable
    {
        // One recorded call: its name and arguments, in the order they were given.
        public readonly List<(string command, object[] args)> commands = new List<(string, object[])>();

        public string name { get; set; } = string.Empty;

        void Record(string command, params object[] args) => commands.Add((command, args));

        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Record(nameof(SetViewProjectionMatrices), view, proj);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Record(nameof(SetRenderTarget), rt);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) =>
            DrawMesh(mesh, matrix, material, submeshIndex, shaderPass, null);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            // An out-of-range sub-mesh index throws here. Unity instead clamps it into range and
            // logs a warning before drawing.
            if (submeshIndex < 0 || submeshIndex >= Math.Max(1, mesh.subMeshCount)) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties);
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record(nameof(Blit), source, dest);
        public void Blit(Texture source, RenderTargetIdentifier dest) => Record(nameof(Blit), new RenderTargetIdentifier(source), dest);
    }
}
