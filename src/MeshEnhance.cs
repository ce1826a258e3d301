using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShyGuy;

/// <summary>
/// Model smoothing and surface detail for the low-poly B3D model.
///
/// Subdivide splits every triangle into four, placing each edge's new vertex on the
/// curve that the ends' normals describe (as PN triangles do), so outlines round off.
/// NormalMapFrom reads a texture's brightness as height.
/// </summary>
public static class MeshEnhance
{
    public static Mesh Subdivide(Mesh src)
    {
        var verts = new List<Vector3>(src.vertices);
        var normals = new List<Vector3>(src.normals);
        var uvs = new List<Vector2>(src.uv);
        var weights = new List<BoneWeight>(src.boneWeights);
        bool hasN = normals.Count == verts.Count, hasUv = uvs.Count == verts.Count, hasW = weights.Count == verts.Count;
        var mids = new Dictionary<(int, int), int>();

        // One new vertex per edge, shared by both triangles on it.
        int Mid(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (mids.TryGetValue(key, out int m)) return m;
            Vector3 pa = verts[a], pb = verts[b];
            Vector3 mid = (pa + pb) * 0.5f;
            if (hasN)
            {
                // Cubic edge of a PN triangle at t = 0.5: the ends pulled onto their tangent planes.
                Vector3 na = normals[a], nb = normals[b];
                Vector3 c1 = (pa * 2f + pb - na * Vector3.Dot(pb - pa, na)) / 3f;
                Vector3 c2 = (pb * 2f + pa - nb * Vector3.Dot(pa - pb, nb)) / 3f;
                mid = (pa + c1 * 3f + c2 * 3f + pb) / 8f;
                normals.Add((na + nb).normalized);
            }
            if (hasUv) uvs.Add(new Vector2((uvs[a].x + uvs[b].x) * 0.5f, (uvs[a].y + uvs[b].y) * 0.5f));
            if (hasW) weights.Add(Merge(weights[a], weights[b]));
            verts.Add(mid);
            return mids[key] = verts.Count - 1;
        }

        var subs = new List<List<int>>();
        for (int s = 0; s < src.subMeshCount; s++)
        {
            int[] t = src.GetTriangles(s);
            var outT = new List<int>(t.Length * 4);
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                outT.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });   // same winding
            }
            subs.Add(outT);
        }

        var mesh = new Mesh { name = src.name + " Smooth" };
        if (verts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        if (hasN) mesh.SetNormals(normals);
        if (hasUv) mesh.SetUVs(0, uvs);
        mesh.subMeshCount = subs.Count;
        for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s);
        if (hasW) mesh.boneWeights = weights.ToArray();
        mesh.bindposes = src.bindposes;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Both ends' influences summed per bone, the four strongest kept and renormalised.</summary>
    private static BoneWeight Merge(BoneWeight a, BoneWeight b)
    {
        var sum = new Dictionary<int, float>();
        void Add(int bone, float w) { if (w > 0) sum[bone] = (sum.TryGetValue(bone, out float v) ? v : 0) + w; }
        Add(a.boneIndex0, a.weight0); Add(a.boneIndex1, a.weight1); Add(a.boneIndex2, a.weight2); Add(a.boneIndex3, a.weight3);
        Add(b.boneIndex0, b.weight0); Add(b.boneIndex1, b.weight1); Add(b.boneIndex2, b.weight2); Add(b.boneIndex3, b.weight3);
        var top = sum.OrderByDescending(p => p.Value).Take(4).ToList();
        float total = top.Sum(p => p.Value);
        var r = new BoneWeight();
        if (total <= 0) return r;
        if (top.Count > 0) { r.boneIndex0 = top[0].Key; r.weight0 = top[0].Value / total; }
        if (top.Count > 1) { r.boneIndex1 = top[1].Key; r.weight1 = top[1].Value / total; }
        if (top.Count > 2) { r.boneIndex2 = top[2].Key; r.weight2 = top[2].Value / total; }
        if (top.Count > 3) { r.boneIndex3 = top[3].Key; r.weight3 = top[3].Value / total; }
        return r;
    }

    /// <summary>
    /// Tangent-space normal map from brightness as height: slopes by central differences
    /// (wrapping, as the texture repeats), tilted by strength, encoded as 0.5 + 0.5 n.
    /// </summary>
    public static Texture2D NormalMapFrom(Texture2D src, float strength)
    {
        int w = src.width, h = src.height;
        Color[] px = src.GetPixels();
        float H(int x, int y) => px[((y + h) % h) * w + (x + w) % w].grayscale;
        var outPx = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float dx = (H(x + 1, y) - H(x - 1, y)) * 0.5f, dy = (H(x, y + 1) - H(x, y - 1)) * 0.5f;
                Vector3 n = new Vector3(-dx * strength, -dy * strength, 1f).normalized;
                outPx[y * w + x] = new Color(0.5f + 0.5f * n.x, 0.5f + 0.5f * n.y, 0.5f + 0.5f * n.z, 1f);
            }
        var map = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + " Normal", wrapMode = TextureWrapMode.Repeat };
        map.SetPixels(outPx);
        map.Apply();
        return map;
    }
}
