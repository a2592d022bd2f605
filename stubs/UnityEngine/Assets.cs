// Stand-in for Unity's asset and rendering types; they hold their data, nothing is drawn or heard.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear, Trilinear }
[Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }

public class Mesh : Object
{
    private readonly List<int[]> triangles = new();
    public Vector3[] vertices, normals;
    public Vector2[] uv;

    public int subMeshCount
    {
        get => triangles.Count;
        set { while (triangles.Count < value) triangles.Add(Array.Empty<int>()); triangles.RemoveRange(value, triangles.Count - value); }
    }

    public void SetTriangles(int[] indices, int submesh) => triangles[submesh] = indices;
    public void RecalculateBounds() { }
    public void RecalculateTangents() { }
}

public class Shader : Object
{
    internal static readonly string[] StandardProperties = { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap" };
    /// <summary>
    /// Always gives a new shader and never null; Unity returns null for a name it cannot find.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
}

public class Material : Object
{
    private readonly Dictionary<string, object> values = new();
    private readonly HashSet<string> keywords = new();
    public Shader shader;
    public Texture mainTexture;
    public Color color;
    public MaterialGlobalIlluminationFlags globalIlluminationFlags;

    public Material(Shader shader) { this.shader = shader; }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        mainTexture = source.mainTexture;
        color = source.color;
        values = new Dictionary<string, object>(source.values);
        keywords = new HashSet<string>(source.keywords);
    }

    /// <summary>
    /// Checks a fixed list whatever the shader is; Unity asks the material's own shader.
    /// </summary>
    public bool HasProperty(string property) => Array.IndexOf(Shader.StandardProperties, property) >= 0;
    public void SetFloat(string property, float v) => values[property] = v;
    /// <summary>
    /// These values are kept apart from color and mainTexture here, whereas Unity's color and
    /// mainTexture are the _Color and _MainTex properties themselves.
    /// </summary>
    public void SetColor(string property, Color c) => values[property] = c;
    public void SetTexture(string property, Texture t) => values[property] = t;
    public void EnableKeyword(string k) => keywords.Add(k);
    public void DisableKeyword(string k) => keywords.Remove(k);
}

public class Texture : Object
{
    public int width, height, anisoLevel;
    public TextureWrapMode wrapMode;
    public FilterMode filterMode;
}

public class Texture2D : Texture
{
    public bool isReadable = true;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

    // the size comes from the PNG header
    public bool LoadImage(byte[] data, bool markNonReadable = false)
    {
        // Reads only the PNG width and height and decodes no pixels, so JPEG data fails; Unity
        // decodes both PNG and JPEG.
        if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
        width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
        height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
        isReadable = !markNonReadable;
        return true;
    }

    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
}

public class AudioClip : Object
{
    private float[] data;
    public int samples, channels, frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

    public bool SetData(float[] values, int offsetSamples)
    {
        Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
        return true;
    }

    public bool GetData(float[] values, int offsetSamples)
    {
        Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
        return true;
    }
}

public class Renderer : Behaviour
{
    public Material[] sharedMaterials = Array.Empty<Material>();
    public Material sharedMaterial => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
}

public class MeshRenderer : Renderer { }

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Animator : Behaviour { }

public class Camera : Behaviour
{
    public static Camera main
    {
        get
        {
            foreach (GameObject go in GameObject.all)
                if (go.activeInHierarchy && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
            return null;
        }
    }
}

public class ParticleSystem : Component
{
    public MinMaxGradient startColor;
    public bool isPlaying;
    public MainModule main => new MainModule(this);
    public void Play(bool withChildren = true) => isPlaying = true;

    public struct MainModule
    {
        private readonly ParticleSystem system;
        internal MainModule(ParticleSystem system) { this.system = system; }
        public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
    }

    public struct MinMaxGradient
    {
        public Color colorMin, colorMax;
        public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
    }
}
