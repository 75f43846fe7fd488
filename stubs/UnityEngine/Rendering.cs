// Stand-in for Unity's engine: meshes, renderers, materials, shaders, textures and lights. Nothing is
// drawn, so these keep what they are given and answer from it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere }
    public enum MeshTopology { Triangles, Lines }
    public enum TextureFormat { RGBA32 }
    public enum LightType { Point }
    public enum LightRenderMode { ForcePixel }
    public enum LightShadows { None }

    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        int[][] indices = new int[0][];
        MeshTopology[] topologies = new MeshTopology[0];

        public int vertexCount => positions.Length;
        public Bounds bounds { get; private set; }
        public bool isReadable { get; private set; } = true;

        // An unreadable mesh keeps its counts and bounds, but hands out no vertex data.
        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])positions.Clone() : new Vector3[0];
            set
            {
                positions = value;
                var b = new Bounds(value.Length > 0 ? value[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 v in value) b.Encapsulate(v);
                bounds = b;
            }
        }
        public Vector2[] uv { get => isReadable ? (Vector2[])uvs.Clone() : new Vector2[0]; set => uvs = value; }

        public int subMeshCount
        {
            get => indices.Length;
            set { Array.Resize(ref indices, value); Array.Resize(ref topologies, value); }
        }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { this.indices[submesh] = indices; topologies[submesh] = topology; }
        public MeshTopology GetTopology(int submesh) => topologies[submesh];
        public uint GetIndexCount(int submesh) => (uint)(indices[submesh]?.Length ?? 0);
        // Unity frees the CPU copy once the mesh is on the GPU: what a mesh imported without Read/Write is.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        internal MaterialPropertyBlock properties;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => this.properties = properties;

        // The mesh's box in world space; with no rotation it only moves and scales.
        public Bounds bounds
        {
            get
            {
                Bounds b = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds();
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(s, b.center), Vector3.Scale(s, b.size));
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public sealed class Shader : Object
    {
        internal readonly string[] properties;
        internal Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }
        public static Shader Find(string name) => Engine.Shaders.Find(s => s.name == name);
        // Nothing is drawn here, so every shader that the game ships runs.
        public bool isSupported => true;
    }

    public sealed class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<string, Color> colors;
        public Texture2D mainTexture;

        public Material(Shader shader) { this.shader = shader; colors = new Dictionary<string, Color>(); }
        public Material(Material source) { shader = source.shader; colors = new Dictionary<string, Color>(source.colors); mainTexture = source.mainTexture; }
        public bool HasProperty(string name) => Array.IndexOf(shader.properties, name) >= 0;
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public sealed class Texture2D : Object
    {
        readonly int width;
        readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        // Unity uploads the pixels to the GPU here; nothing is drawn in the stand-in.
        public void Apply() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range, intensity;
        public LightRenderMode renderMode;
        public LightShadows shadows;
        public int cullingMask;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}
