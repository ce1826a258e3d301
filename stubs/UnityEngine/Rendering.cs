// Stand-in for the engine's meshes, skinning, renderers, shaders, materials and textures. Nothing is
// drawn: meshes hold their data, BakeMesh skins it, materials keep what is set on them, and
// Texture2D.LoadImage decodes PNG and JPEG through StbImageSharp.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        List<int[]> subMeshes = new() { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => verts.ToArray(); set => verts = value.ToArray(); }
        public Vector3[] normals { get => norms.ToArray(); set => norms = value.ToArray(); }
        public Vector2[] uv { get => uvs.ToArray(); set => uvs = value.ToArray(); }
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int[] triangles => subMeshes.SelectMany(s => s).ToArray();
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(verts); }
        public void SetNormals(List<Vector3> n) => norms = n.ToArray();
        /// <summary>
        /// The channel is ignored, and every call replaces the single uv set; Unity writes the
        /// channel it is given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uvs = u.ToArray();
        /// <summary>
        /// Bounds are left as they were in this stub; Unity's SetTriangles recalculates them by
        /// default, so code running on the stub must call RecalculateBounds itself.
        /// </summary>
        public void SetTriangles(List<int> t, int subMesh) => subMeshes[subMesh] = t.ToArray();
        public void SetTriangles(int[] t, int subMesh) => subMeshes[subMesh] = t.ToArray();
        public int[] GetTriangles(int subMesh) => subMeshes[subMesh].ToArray();

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var n = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                sum[t[i]] += n; sum[t[i + 1]] += n; sum[t[i + 2]] += n;
            }
            norms = sum.Select(n => n.normalized).ToArray();
        }

        // Each vertex's tangent follows the direction in which its u coordinate grows.
        public void RecalculateTangents()
        {
            var sum = new Vector3[verts.Length];
            var t = triangles;
            for (int i = 0; uvs.Length == verts.Length && i + 2 < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                float du1 = uvs[b].x - uvs[a].x, dv1 = uvs[b].y - uvs[a].y, du2 = uvs[c].x - uvs[a].x, dv2 = uvs[c].y - uvs[a].y;
                float det = du1 * dv2 - du2 * dv1;
                if (Mathf.Abs(det) < 1e-8f) continue;
                var dir = (e1 * dv2 - e2 * dv1) / det;
                sum[a] += dir; sum[b] += dir; sum[c] += dir;
            }
            // The w component is always 1 here; Unity sets it to -1 where the UV mapping is
            // mirrored.
            tangents = sum.Select(d => { var n = d.normalized; return new Vector4(n.x, n.y, n.z, 1f); }).ToArray();
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        [System.NonSerialized] bool instanced;
        public bool enabled = true;
        public Material sharedMaterial { get => shared.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => shared.ToArray(); set { shared = value.ToArray(); instanced = false; } }
        // This renderer's own copies, made on first use, as the engine does.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = shared.Select(m => m ? new Material(m) : m).ToArray();
                    instanced = true;
                }
                return shared.ToArray();
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;

        // Every vertex skinned by its weights, given relative to this renderer's position and rotation
        // (not its scale).
        public void BakeMesh(Mesh into)
        {
            var mesh = sharedMesh;
            var src = mesh.vertices;
            var weights = mesh.boneWeights;
            var poses = mesh.bindposes;
            var skin = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                skin[i] = (bones[i] ? bones[i].localToWorldMatrix : transform.localToWorldMatrix) * (i < poses.Length ? poses[i] : Matrix4x4.identity);
            var toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var outVerts = new List<Vector3>(src.Length);
            for (int v = 0; v < src.Length; v++)
            {
                Vector3 p = src[v];
                if (v < weights.Length && bones.Length > 0)
                {
                    var w = weights[v];
                    p = Part(skin, w.boneIndex0, w.weight0, src[v]) + Part(skin, w.boneIndex1, w.weight1, src[v])
                      + Part(skin, w.boneIndex2, w.weight2, src[v]) + Part(skin, w.boneIndex3, w.weight3, src[v]);
                }
                else p = transform.localToWorldMatrix.MultiplyPoint3x4(p);
                outVerts.Add(toLocal.MultiplyPoint3x4(p));
            }
            // Only positions, sub-meshes and bounds are written to the target in this stub;
            // Unity's BakeMesh also bakes the skinned normals and tangents into it.
            into.SetVertices(outVerts);
            into.subMeshCount = mesh.subMeshCount;
            for (int s = 0; s < mesh.subMeshCount; s++) into.SetTriangles(mesh.GetTriangles(s), s);
            into.RecalculateBounds();
        }

        static Vector3 Part(Matrix4x4[] skin, int bone, float weight, Vector3 p) =>
            weight > 0f && bone < skin.Length ? skin[bone].MultiplyPoint3x4(p) * weight : Vector3.zero;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new();
        static readonly Dictionary<string, int> ids = new();
        internal readonly List<string> properties;

        Shader(string name, string[] props) { this.name = name; properties = props.ToList(); }

        /// <summary>Host: declares a shader and the property names it has.</summary>
        public static Shader Register(string name, params string[] properties) => known[name] = new Shader(name, properties);
        static Shader() => Register("Standard", "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Metallic");

        /// <summary>
        /// Finds only names given to Register, which starts with Standard alone, and gives null for
        /// the rest; Unity looks through the shaders included in the build.
        /// </summary>
        public static Shader Find(string name) => known.TryGetValue(name, out var s) ? s : null;
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
        internal static string NameOf(int id) => ids.First(p => p.Value == id).Key;
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int i) => properties[i];
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; }

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string p) => shader.properties.Contains(p);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public void SetTexture(string p, Texture t) => values[p] = t;
        public void SetColor(string p, Color c) => values[p] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public void SetFloat(string p, float f) => values[p] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public void EnableKeyword(string k) => keywords.Add(k);
        public Color GetColor(string p) => values.TryGetValue(p, out var v) && v is Color c ? c : default;
        public float GetFloat(string p) => values.TryGetValue(p, out var v) && v is float f ? f : 0f;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        /// <summary>Host: the pixels as last uploaded by Apply (what the graphics card would show).</summary>
        public Color[] Uploaded { get; private set; }
        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// format and mipChain are ignored, and pixels are always kept as Color values with no mip
        /// levels; in Unity they set the storage format and the mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        static Texture2D Plain(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public static Texture2D blackTexture { get; } = Plain(new Color(0, 0, 0, 0));
        public static Texture2D whiteTexture { get; } = Plain(Color.white);

        // Rows come bottom-up in the engine, so the decoded image is flipped.
        public bool LoadImage(byte[] data)
        {
            var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            width = img.Width;
            height = img.Height;
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                }
            return true;
        }

        public Color[] GetPixels() => pixels.ToArray();
        public void SetPixels(Color[] colors) => pixels = colors.ToArray();
        public void Apply() => Uploaded = pixels.ToArray();
    }
}
