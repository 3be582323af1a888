// Stand-in for the engine's rendering types. Nothing is rendered: textures, materials, shaders and asset
// bundles only keep their state, Graphics.Blit does nothing and Physics.Raycast hits nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32, ARGBHalf, RFloat }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum ScaleMode { StretchToFill }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" }; for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }

        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void Apply() { }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height;
        public RenderTextureFormat colorFormat;
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public RenderTextureFormat format { get; private set; }
        public RenderTextureDescriptor descriptor { get { return new RenderTextureDescriptor { width = width, height = height, colorFormat = format }; } }
        public bool Create() { return true; }
        public void Release() { }

        public static RenderTexture GetTemporary(RenderTextureDescriptor descriptor)
        {
            return new RenderTexture(descriptor.width, descriptor.height, 0, descriptor.colorFormat, RenderTextureReadWrite.Default);
        }

        public static void ReleaseTemporary(RenderTexture texture) { Destroy(texture); }
    }

    public sealed class Shader : Object
    {
        public bool isSupported { get { return true; } }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader) { }

        public void SetFloat(string property, float value) { properties[property] = value; }
        public void SetTexture(string property, Texture value) { properties[property] = value; }
        public void SetVector(string property, Vector4 value) { properties[property] = value; }
        public void SetMatrix(string property, Matrix4x4 value) { properties[property] = value; }
    }

    /// <summary>Any non-empty data loads as a bundle; an asset asked for by name comes back as an object of that name.</summary>
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) { return binary == null || binary.Length == 0 ? null : new AssetBundle(); }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = assetName;
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects) { Destroy(this); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture destination) { }
        public static void Blit(Texture source, RenderTexture destination, Material material, int pass = -1) { }
    }

    public static class GL
    {
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 projection, bool renderIntoTexture) { return projection; }
    }

    public static class SystemInfo
    {
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
    }

    public struct RaycastHit
    {
        public float distance;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }
}
