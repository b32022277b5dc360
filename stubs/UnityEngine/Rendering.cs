// Stand-in for Unity's rendering holders (Mesh, MeshFilter, Renderer, Material, Shader, Texture2D, MaterialPropertyBlock): they hold what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

public sealed class Mesh : Object
{
    Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
    int[] _triangles = Array.Empty<int>();
    Vector2[][] _uvs = new Vector2[8][];

    public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
    public int[] triangles { get => (int[])_triangles.Clone(); set => SetTriangles(value, 0); }
    public int vertexCount => _vertices.Length;

    public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
    public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
    public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (_uvs[channel] != null) uvs.AddRange(_uvs[channel]); }
    public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
    public void SetTriangles(int[] triangles, int submesh)
    {
        if (submesh != 0) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
        if (triangles.Length % 3 != 0 || Array.Exists(triangles, i => i < 0 || i >= _vertices.Length))
        {
            Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices or the count is not a multiple of 3.");
            return;
        }
        _triangles = (int[])triangles.Clone();
    }

    public void RecalculateNormals()
    {
        var n = new Vector3[_vertices.Length];
        for (int i = 0; i + 2 < _triangles.Length; i += 3)
        {
            int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
            var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
            n[a] += face; n[b] += face; n[c] += face;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        _normals = n;
    }

    internal override Object CloneAsset() { var m = (Mesh)base.CloneAsset(); m._uvs = (Vector2[][])_uvs.Clone(); return m; }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<string, object> _values = new();
    public void SetColor(string name, Color value) => _values[name] = value;
    public void SetTexture(string name, Texture value) => _values[name] = value;
    public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
    public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
}

public class Renderer : Component
{
    Dictionary<string, object> _block = new();
    Material _material;
    [NonSerialized] bool _ownsMaterial;

    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get => _material; set { _material = value; _ownsMaterial = false; } }
    // Like Unity, the first read of .material gives this renderer its own copy.
    public Material material
    {
        get
        {
            if (!_ownsMaterial && _material != null) { _material = new Material(_material) { name = _material.name + " (Instance)" }; _ownsMaterial = true; }
            return _material;
        }
        set => sharedMaterial = value;
    }
    public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties == null ? new() : new(properties._values);
    public void GetPropertyBlock(MaterialPropertyBlock properties) => properties._values = new(_block);
}

public class MeshRenderer : Renderer { }

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> s_shaders = new();
    public static Shader Find(string name)
    {
        if (name == null) return null;
        if (!s_shaders.TryGetValue(name, out var shader)) s_shaders[name] = shader = new Shader { name = name };
        return shader;
    }
}

public class Material : Object
{
    Dictionary<string, object> _values = new();
    public Material(Shader shader) => this.shader = shader;
    public Material(Material source) { shader = source.shader; _values = new(source._values); name = source.name; }
    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public void SetColor(string name, Color value) => _values[name] = value;
    public void SetTexture(string name, Texture value) => _values[name] = value;
    public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
    public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
    internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public sealed class Texture2D : Texture
{
    Color[] _pixels;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
        _pixels = new Color[width * height];
    }
    public TextureFormat format { get; }

    public static Texture2D whiteTexture { get; } = White();
    static Texture2D White()
    {
        var t = new Texture2D(4, 4) { name = "UnityWhite" };
        Array.Fill(t._pixels, Color.white);
        return t;
    }

    public void SetPixels(Color[] colors)
    {
        if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels: the array size does not match the texture size.");
        Array.Copy(colors, _pixels, colors.Length);
    }
    public Color[] GetPixels() => (Color[])_pixels.Clone();
    // Uploading to the GPU has no counterpart here: the pixels are what SetPixels stored.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}
