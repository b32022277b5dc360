// Stand-in for Unity's rendering holders (Mesh, MeshFilter, MeshRenderer, Material, Shader, Texture2D, MaterialPropertyBlock): they hold what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point = 0, Bilinear = 1 }
public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

public sealed class Mesh : Object
{
    Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
    int[] _triangles = Array.Empty<int>();
    Vector2[][] _uvs = new Vector2[8][];

    public Vector3[] vertices => (Vector3[])_vertices.Clone();
    public Vector3[] normals => (Vector3[])_normals.Clone();
    public int[] triangles => (int[])_triangles.Clone();

    public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
    public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
    public void SetTriangles(List<int> triangles, int submesh)
    {
        if (submesh != 0) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
        if (triangles.Count % 3 != 0 || triangles.Exists(i => i < 0 || i >= _vertices.Length))
        {
            Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices or the count is not a multiple of 3.");
            return;
        }
        _triangles = triangles.ToArray();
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
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// Reading mesh here returns sharedMesh itself. Unity instead returns a copy made the first
    /// time mesh is read, so editing it there leaves other users of the shared mesh untouched.
    /// </summary>
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<string, object> _values = new();
    public void SetColor(string name, Color value) => _values[name] = value;
    public void SetTexture(string name, Texture value) => _values[name] = value;
}

public class MeshRenderer : Component
{
    Dictionary<string, object> _block = new();

    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }
    public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = new(properties._values);
    public void GetPropertyBlock(MaterialPropertyBlock properties) => properties._values = new(_block);
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> s_shaders = new();
    public static Shader Find(string name)
    {
        if (name == null) return null;
        // Any non-null name yields a Shader here, created on first request and reused after that.
        // Unity returns null for a shader name it cannot find.
        if (!s_shaders.TryGetValue(name, out var shader)) s_shaders[name] = shader = new Shader { name = name };
        return shader;
    }
}

public class Material : Object
{
    public Material(Shader shader) => this.shader = shader;
    public Shader shader { get; }
    public Color color { get; set; }
    public Texture mainTexture { get; set; }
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
    // Pixels are held as colors whatever the format; there are no mipmaps.
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[width * height];
    }

    public static Texture2D whiteTexture { get; } = White();
    static Texture2D White()
    {
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, true) { name = "UnityWhite" };
        Array.Fill(t._pixels, Color.white);
        return t;
    }

    public void SetPixels(Color[] colors)
    {
        if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels: the array size does not match the texture size.");
        Array.Copy(colors, _pixels, colors.Length);
    }
    // Uploading to the GPU has no counterpart here: the pixels are what SetPixels stored.
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}
