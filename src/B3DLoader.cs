/*
 * Turns the bytes of a Blitz3D .b3d file into a Unity GameObject hierarchy. Load resets the static
 * parsing state, walks the top-level chunks, and fills texture names, brushes, a node tree and one
 * shared vertex/triangle pool. Build then turns that state into Transforms, a Mesh, bone weights
 * and bind poses, and looping legacy clips. Every step reads and writes the same static fields, so
 * Load must finish before it is called again, and calls must never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShyGuy;

/// <summary>
/// Blitz3D .b3d reader. Builds a Unity skinned mesh, a legacy Animation
/// component carrying the file's sequences, and per-submesh brush colours.
///
/// Each TRIS chunk becomes its own submesh, so submeshes stay grouped by brush.
/// UVs are v-flipped; Blitz UVs are top-left origin.
/// </summary>
public static class B3DLoader
{
    /// <summary>
    /// Exactly one of Renderer and StaticRenderer is set. Animation and Clips are filled only on
    /// the skinned path, because the static path returns before any clip is built.
    /// </summary>
    public class Result
    {
        public GameObject Root;
        public SkinnedMeshRenderer Renderer;
        public MeshRenderer StaticRenderer;   // no BONE chunk
        public Mesh Mesh;
        public Dictionary<string, AnimationClip> Clips = new();
        public List<string> TextureFiles = new();           // in file order
        public List<(int tex, Color color)> SubmeshBrushes = new(); // per submesh
        public Animation Animation;
        public Bounds Bounds;                               // mesh bounds
    }

    // --- Entry -------------------------------------------------------

    private static byte[] d;
    /// <summary>
    /// These fields are shared by every reader and by Build. Load resets them all before parsing,
    /// so nothing carries over from an earlier file.
    /// </summary>
    private static List<string> texFiles = new();
    private static List<Brush> brushes = new();
    private static List<Vector3> verts = new(), normals = new();
    private static List<Vector2> uvs = new();
    private static List<(int brush, List<int> tris)> triSets = new();
    /// <summary>
    /// The mesh-level brush index is used for any TRIS chunk whose own brush is negative.
    /// </summary>
    private static int meshBrush;
    private static Node meshNode;
    private static int animFrames;
    private static float animFps;
    private static List<Sequence> seqs = new();

    /// <summary>
    /// Reads the top-level chunks, then builds the result. It throws InvalidDataException if the
    /// tag is not BB3D, a chunk length runs past the data, or no NODE with a MESH chunk was found.
    /// </summary>
    public static Result Load(byte[] bytes, string name)
    {
        d = bytes; texFiles = new(); brushes = new(); verts = new(); normals = new();
        uvs = new(); triSets = new(); meshNode = null; seqs = new();
        animFrames = 0; animFps = 30; meshBrush = -1;

        if (Tag(0) != "BB3D") throw new InvalidDataException("Not a B3D file.");

        Node root = null;
        // The header length counts from offset 8. The first chunk starts at 12, after the tag, the
        // length and one more four-byte field.
        int top = 8 + I(4);
        for (int p = 12; p < top;)
        {
            string tag = Tag(p);
            // ChunkEnd checks each length against the buffer, so a bad length throws instead of
            // reading out of bounds. Unknown tags are skipped by jumping to next.
            int len = I(p + 4), start = p + 8, next = ChunkEnd(start, len);
            switch (tag)
            {
                case "TEXS": ReadTexs(start, next); break;
                case "BRUS": ReadBrus(start, next); break;
                case "NODE": root = ReadNode(start, next, null); break;
            }
            p = next;
        }
        if (root == null || meshNode == null) throw new InvalidDataException("B3D has no mesh.");
        Result r = Build(root, name);
        d = null;
        return r;
    }

    // --- Raw readers -------------------------------------------------

    private static string Tag(int p) => Encoding.ASCII.GetString(d, p, 4);
    private static int I(int p) => BitConverter.ToInt32(d, p);
    private static float F(int p) => BitConverter.ToSingle(d, p);

    /// <summary>Returns the end offset of a chunk, requiring it to lie within the data.</summary>
    private static int ChunkEnd(int start, int len)
    {
        if (len < 0 || len > d.Length - start) throw new InvalidDataException("B3D chunk length out of range.");
        return start + len;
    }

    /// <summary>Reads an ASCIIZ string at p, advancing p past the terminator.</summary>
    private static string Str(ref int p)
    {
        // Each byte becomes one char, so only byte values map directly; no multi-byte decoding is
        // done.
        int start = p;
        while (d[p] != 0) p++;
        var sb = new StringBuilder(p - start);
        for (int i = start; i < p; i++) sb.Append((char)d[i]);
        p++;
        return sb.ToString();
    }

    // --- Chunks ------------------------------------------------------

    private static void ReadTexs(int p, int end)
    {
        while (p < end)
        {
            string path = Str(ref p);
            p += 28;   // flags, blend, position, scale, rotation
            // keep only the file name, dropping any directory part
            int s = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            texFiles.Add(s >= 0 ? path.Substring(s + 1) : path);
        }
    }

    private static void ReadBrus(int p, int end)
    {
        // The texture count per brush comes first and sets how many four-byte texture ids follow
        // each brush.
        int texMax = I(p); p += 4;
        while (p < end)
        {
            var b = new Brush { Name = Str(ref p) };
            b.Color = new Color(F(p), F(p + 4), F(p + 8), F(p + 12));
            p += 16;
            p += 12;   // shine, blend, fx
            for (int i = 0; i < texMax; i++)
            {
                int t = I(p); p += 4;
                if (i == 0) b.Texture = t;   // only the first texture is kept
            }
            brushes.Add(b);
        }
    }

    private static Node ReadNode(int p, int end, Node parent)
    {
        // The node header is a name, then 40 bytes: position (12), scale (12) and a rotation of
        // four floats.
        var n = new Node { Parent = parent, Name = Str(ref p) };
        n.Pos = new Vector3(F(p), F(p + 4), F(p + 8));
        n.Scale = new Vector3(F(p + 12), F(p + 16), F(p + 20));
        // The rotation floats are stored w first, then x, y, z. x, y and z are negated when the
        // Quaternion is built.
        n.Rot = new Quaternion(-F(p + 28), -F(p + 32), -F(p + 36), F(p + 24)); p += 40;

        while (p < end)
        {
            string tag = Tag(p);
            int len = I(p + 4), start = p + 8, next = ChunkEnd(start, len);
            switch (tag)
            {
                // A MESH chunk marks this node as the mesh node. Its vertices are appended to the
                // shared lists.
                case "MESH": meshNode = n; ReadMesh(start, next); break;
                case "BONE":
                    n.Weights = new List<(int, float)>();
                    // Each bone entry is 8 bytes: a vertex index and a weight. A trailing partial
                    // entry is ignored by the i + 8 <= next bound.
                    for (int i = start; i + 8 <= next; i += 8) n.Weights.Add((I(i), F(i + 4)));
                    break;
                case "KEYS": ReadKeys(n, start, next); break;
                case "ANIM":
                    // Reads the frame count at +4 and the fps at +8, skipping the first four
                    // bytes. A non-positive fps falls back to 30 so clip times stay finite.
                    animFrames = I(start + 4);
                    animFps = F(start + 8);
                    if (animFps <= 0) animFps = 30;
                    break;
                case "SEQS":
                {
                    int q = start;
                    // Only one sequence is read per SEQS chunk. Any bytes after its end frame are
                    // skipped.
                    var s = new Sequence { Name = Str(ref q) };
                    s.Start = I(q); s.End = I(q + 4);
                    seqs.Add(s);
                    break;
                }
                case "NODE": n.Children.Add(ReadNode(start, next, n)); break;
            }
            p = next;
        }
        return n;
    }

    private static void ReadMesh(int p, int end)
    {
        meshBrush = I(p); p += 4;
        while (p < end)
        {
            string tag = Tag(p);
            int len = I(p + 4), start = p + 8, next = ChunkEnd(start, len);
            if (tag == "VRTS")
            {
                // The vertex stride depends on flags and the texture-coordinate layout. For
                // example, with flags 1, tcSets 2 and tcSize 2, each vertex takes 12 + 12 + 8 + 8
                // = 40 bytes.
                int flags = I(start), tcSets = I(start + 4), tcSize = I(start + 8);
                int q = start + 12;
                while (q < next)
                {
                    verts.Add(new Vector3(F(q), F(q + 4), F(q + 8))); q += 12;
                    if ((flags & 1) != 0) { normals.Add(new Vector3(F(q), F(q + 4), F(q + 8))); q += 12; }
                    if ((flags & 2) != 0) q += 16;   // vertex colour
                    for (int t = 0; t < tcSets; t++)
                    {
                        // Only the first coordinate set becomes UVs, and only if it has at least
                        // two components. Other sets are stepped over.
                        if (t == 0 && tcSize >= 2) uvs.Add(new Vector2(F(q), 1 - F(q + 4)));
                        q += 4 * tcSize;
                    }
                }
            }
            else if (tag == "TRIS")
            {
                // The brush id is kept as read. A negative value means the mesh brush applies,
                // which Build resolves.
                int b = I(start);
                var tris = new List<int>();
                for (int q = start + 4; q + 12 <= next; q += 12)
                {
                    tris.Add(I(q)); tris.Add(I(q + 4)); tris.Add(I(q + 8));
                }
                triSets.Add((b, tris));
            }
            p = next;
        }
    }

    private static void ReadKeys(Node n, int p, int end)
    {
        n.Keys ??= new Keys();
        int flags = I(p); p += 4;
        // The record size follows the flag bits. For example, flags 5 (position and rotation)
        // gives 4 + 12 + 16 = 32 bytes per key.
        int stride = 4 + (((flags & 1) != 0) ? 12 : 0) + (((flags & 2) != 0) ? 12 : 0) + (((flags & 4) != 0) ? 16 : 0);
        for (; p + stride <= end; p += stride)
        {
            int frame = I(p);
            int q = p + 4;
            // Keys are stored by frame number, so a repeated frame overwrites the earlier value.
            if ((flags & 1) != 0) { n.Keys.Pos[frame] = new Vector3(F(q), F(q + 4), F(q + 8)); q += 12; }
            if ((flags & 2) != 0) { n.Keys.Scale[frame] = new Vector3(F(q), F(q + 4), F(q + 8)); q += 12; }
            // Rotation keys use the same w-first, negated-xyz layout as the node header.
            if ((flags & 4) != 0) n.Keys.Rot[frame] = new Quaternion(-F(q + 4), -F(q + 8), -F(q + 12), F(q));
        }
    }

    // --- Assembly -----------------------------------------------------

    private static Result Build(Node root, string name)
    {
        var r = new Result();
        r.TextureFiles.AddRange(texFiles);

        var all = new List<Node>();
        // Transforms must exist before bone indices and bind poses are taken, since both use them.
        CreateTransforms(root, null, all);
        r.Root = root.Transform.gameObject;
        r.Root.name = name;

        // Every node carrying a BONE chunk becomes a bone, in tree order.
        var bones = new List<Node>();
        // Bone indices follow the pre-order list from CreateTransforms, so they match the order of
        // the bones array given to the renderer.
        foreach (var n in all) if (n.Weights != null) { n.BoneIndex = bones.Count; bones.Add(n); }

        var mesh = new Mesh { name = name + " Mesh" };
        // The default 16-bit index buffer cannot address more than 65535 vertices.
        if (verts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        // Normals and UVs are set only when every vertex has one. Otherwise they are left out
        // (normals are recalculated below).
        if (normals.Count == verts.Count) mesh.SetNormals(normals);
        if (uvs.Count == verts.Count) mesh.SetUVs(0, uvs);
        mesh.subMeshCount = triSets.Count;
        for (int i = 0; i < triSets.Count; i++)
        {
            mesh.SetTriangles(triSets[i].tris, i);
            // For example, a TRIS brush of -1 with meshBrush 2 uses brushes[2]. An index outside
            // the brush list gives texture -1 and white.
            int b = triSets[i].brush >= 0 ? triSets[i].brush : meshBrush;
            var br = (b >= 0 && b < brushes.Count) ? brushes[b] : null;
            r.SubmeshBrushes.Add((br?.Texture ?? -1, br?.Color ?? Color.white));
        }

        if (bones.Count == 0)
        {
            // No bones: a static mesh on a MeshRenderer under the mesh node.
            mesh.RecalculateBounds();
            if (normals.Count != verts.Count) mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            r.Bounds = mesh.bounds;
            r.Mesh = mesh;
            var go = new GameObject(name + " Mesh");
            go.transform.SetParent(meshNode.Transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            r.StaticRenderer = go.AddComponent<MeshRenderer>();
            return r;
        }

        // Per-vertex weights, normalised over the four strongest bones (Unity limit);
        // a vertex no bone weighs rides the first bone, so it keeps its place.
        var wlist = new List<(int, float)>[verts.Count];
        // Gathers each vertex's weights from every bone that names it. Out-of-range vertex indices
        // and non-positive weights are dropped.
        foreach (var n in bones)
            foreach (var (v, w) in n.Weights)
                if (v >= 0 && v < wlist.Length && w > 0)
                    (wlist[v] ??= new()).Add((n.BoneIndex, w));
        var bw = new BoneWeight[verts.Count];
        for (int i = 0; i < wlist.Length; i++)
        {
            var ws = wlist[i];
            if (ws == null || ws.Count == 0) { bw[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1 }; continue; }
            // Sorted by weight, descending, so the first four entries are the strongest. The sum
            // covers only those four, so they add up to 1. For example, weights 0.5, 0.3, 0.2,
            // 0.1, 0.1 give a sum of 1.1 and become about 0.455, 0.273, 0.182 and 0.091; the fifth
            // is dropped.
            ws.Sort((a, b) => b.Item2.CompareTo(a.Item2));
            float sum = 0;
            for (int k = 0; k < ws.Count && k < 4; k++) sum += ws[k].Item2;
            var bwv = new BoneWeight();
            if (ws.Count > 0) { bwv.boneIndex0 = ws[0].Item1; bwv.weight0 = ws[0].Item2 / sum; }
            if (ws.Count > 1) { bwv.boneIndex1 = ws[1].Item1; bwv.weight1 = ws[1].Item2 / sum; }
            if (ws.Count > 2) { bwv.boneIndex2 = ws[2].Item1; bwv.weight2 = ws[2].Item2 / sum; }
            if (ws.Count > 3) { bwv.boneIndex3 = ws[3].Item1; bwv.weight3 = ws[3].Item2 / sum; }
            bw[i] = bwv;
        }
        mesh.boneWeights = bw;

        // Bind poses relative to the mesh node.
        var meshSpace = meshNode.Transform;
        var bonesT = new Transform[bones.Count];
        var poses = new Matrix4x4[bones.Count];
        for (int i = 0; i < bones.Count; i++)
        {
            bonesT[i] = bones[i].Transform;
            // The bind pose maps mesh-node space into bone space. It is taken from the rest
            // transforms, since no animation has run yet.
            poses[i] = bonesT[i].worldToLocalMatrix * meshSpace.localToWorldMatrix;
        }
        mesh.bindposes = poses;
        mesh.RecalculateBounds();
        if (normals.Count != verts.Count) mesh.RecalculateNormals();

        r.Bounds = mesh.bounds;

        var skin = new GameObject(name + " Skin");
        skin.transform.SetParent(meshSpace, false);
        var skinRenderer = skin.AddComponent<SkinnedMeshRenderer>();
        skinRenderer.sharedMesh = mesh;
        skinRenderer.bones = bonesT;
        skinRenderer.rootBone = bones.Count > 0 ? FindTopBone(bones) : meshSpace;
        // Skinned bounds move with the bones, so the renderer updates even when off screen rather
        // than relying on the rest-pose bounds.
        skinRenderer.updateWhenOffscreen = true;
        r.Renderer = skinRenderer;
        r.Mesh = mesh;

        // Legacy animation: one looping clip per sequence.
        var anim = r.Root.AddComponent<Animation>();
        r.Animation = anim;
        var animated = all.FindAll(n => n.Keys != null);
        // A file with frames but no SEQS gets one clip named all, covering frames 1 to animFrames.
        if (seqs.Count == 0 && animFrames > 0)
            seqs.Add(new Sequence { Name = "all", Start = 1, End = animFrames });

        foreach (var s in seqs)
        {
            // Sequences whose end is not after their start make no clip.
            if (s.End <= s.Start) continue;
            var clip = new AnimationClip { name = s.Name, legacy = true };
            clip.frameRate = animFps;
            clip.wrapMode = WrapMode.Loop;
            foreach (var n in animated)
                AddCurves(clip, n, PathTo(n, root), s.Start, s.End);
            // This runs after all curves are set so that the quaternion curves across each clip
            // stay continuous.
            clip.EnsureQuaternionContinuity();
            anim.AddClip(clip, s.Name);
            r.Clips[s.Name] = clip;
        }

        return r;
    }

    private static Transform FindTopBone(List<Node> bones)
    {
        // Walk up from the first bone until the node holds every bone
        // (or the tree root is reached).
        var cand = bones[0];
        while (cand.Parent != null && !bones.TrueForAll(b => IsUnder(b, cand))) cand = cand.Parent;
        return cand.Transform;
    }

    private static bool IsUnder(Node n, Node ancestor)
    {
        while (n != null) { if (n == ancestor) return true; n = n.Parent; }
        return false;
    }

    /// <summary>
    /// The walk is pre-order, so all lists each parent before its children and the first node is
    /// the root.
    /// </summary>
    private static void CreateTransforms(Node n, Transform parent, List<Node> all)
    {
        var t = new GameObject(n.Name).transform;
        if (parent) t.SetParent(parent, false);
        t.localPosition = n.Pos;
        t.localRotation = n.Rot;
        t.localScale = n.Scale;
        n.Transform = t;
        all.Add(n);
        foreach (var c in n.Children) CreateTransforms(c, t, all);
    }

    private static string PathTo(Node n, Node root)
    {
        var parts = new List<string>();
        // The root is left out because the Animation component sits on the root, and curve paths
        // are relative to it.
        for (Node c = n; c != null && c != root; c = c.Parent) parts.Insert(0, c.Name);
        return string.Join("/", parts);
    }

    private static void AddCurves(AnimationClip clip, Node n, string path, int start, int end)
    {
        var k = n.Keys;
        // Start and end are inclusive. Every frame gets a key, not only the frames the file keyed.
        // For example, Start 1 and End 31 at 30 fps give 31 keys from 0 to 1 second.
        int frames = end - start + 1;

        if (k.Pos.Count > 0)
        {
            var px = new Keyframe[frames]; var py = new Keyframe[frames]; var pz = new Keyframe[frames];
            for (int i = 0; i < frames; i++)
            {
                var v = SampleV(k.Pos, start + i, n.Pos);
                float t = i / animFps;
                px[i] = new Keyframe(t, v.x); py[i] = new Keyframe(t, v.y); pz[i] = new Keyframe(t, v.z);
            }
            Set(clip, path, "localPosition.x", px); Set(clip, path, "localPosition.y", py); Set(clip, path, "localPosition.z", pz);
        }
        if (k.Rot.Count > 0)
        {
            var qx = new Keyframe[frames]; var qy = new Keyframe[frames]; var qz = new Keyframe[frames]; var qw = new Keyframe[frames];
            var prev = Quaternion.identity;
            for (int i = 0; i < frames; i++)
            {
                var q = SampleQ(k.Rot, start + i, n.Rot);
                // q and -q are the same rotation. Flipping to the hemisphere of the previous key
                // keeps the per-component curves from swinging the long way between frames.
                if (i > 0 && Quaternion.Dot(prev, q) < 0) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                prev = q;
                float t = i / animFps;
                qx[i] = new Keyframe(t, q.x); qy[i] = new Keyframe(t, q.y); qz[i] = new Keyframe(t, q.z); qw[i] = new Keyframe(t, q.w);
            }
            Set(clip, path, "localRotation.x", qx); Set(clip, path, "localRotation.y", qy);
            Set(clip, path, "localRotation.z", qz); Set(clip, path, "localRotation.w", qw);
        }
        if (k.Scale.Count > 0)
        {
            var sx = new Keyframe[frames]; var sy = new Keyframe[frames]; var sz = new Keyframe[frames];
            for (int i = 0; i < frames; i++)
            {
                var v = SampleV(k.Scale, start + i, n.Scale);
                float t = i / animFps;
                sx[i] = new Keyframe(t, v.x); sy[i] = new Keyframe(t, v.y); sz[i] = new Keyframe(t, v.z);
            }
            Set(clip, path, "localScale.x", sx); Set(clip, path, "localScale.y", sy); Set(clip, path, "localScale.z", sz);
        }
    }

    /// <summary>Builds a curve from the keys with smoothed tangents and binds it to a Transform property.</summary>
    private static void Set(AnimationClip clip, string path, string prop, Keyframe[] keys)
    {
        var curve = new AnimationCurve(keys);
        for (int i = 0; i < keys.Length; i++)
        {
            // Each key gets smoothed tangents with zero weight, so the curves between the
            // per-frame samples have no sharp corners.
            curve.SmoothTangents(i, 0);
        }
        clip.SetCurve(path, typeof(Transform), prop, curve);
    }

    /// <summary>
    /// Finds the nearest keyed frames at or below (a) and at or above (b) the frame. For example,
    /// with keys 1, 5 and 10, frame 7 gives a = 5 and b = 10, frame 5 gives a = b = 5, and frame 0
    /// leaves a at int.MinValue.
    /// </summary>
    private static void Bracket<T>(SortedDictionary<int, T> keys, int frame, out int a, out int b)
    {
        a = int.MinValue; b = int.MaxValue;
        foreach (int f in keys.Keys)
        {
            if (f <= frame) a = f;
            if (f >= frame) { b = f; return; }
        }
    }

    private static Vector3 SampleV(SortedDictionary<int, Vector3> keys, int frame, Vector3 rest)
    {
        if (keys.Count == 0) return rest;
        Bracket(keys, frame, out int a, out int b);
        // Before the first key the first key's value is held, and after the last key the last
        // value is held. Otherwise the value is interpolated linearly. For example, frame 7
        // between keys 5 and 10 uses t = 0.4.
        if (a == int.MinValue) return keys[b];
        if (b == int.MaxValue || a == b) return keys[a];
        return Vector3.Lerp(keys[a], keys[b], (float)(frame - a) / (b - a));
    }

    private static Quaternion SampleQ(SortedDictionary<int, Quaternion> keys, int frame, Quaternion rest)
    {
        if (keys.Count == 0) return rest;
        Bracket(keys, frame, out int a, out int b);
        if (a == int.MinValue) return keys[b];
        if (b == int.MaxValue || a == b) return keys[a];
        // This is the same bracketing as SampleV, with spherical interpolation between the two
        // bracketing rotations.
        return Quaternion.Slerp(keys[a], keys[b], (float)(frame - a) / (b - a));
    }

    // --- Types ---------------------------------------------------------

    private class Brush { public string Name; public Color Color; public int Texture = -1; }
    /// <summary>
    /// SortedDictionary keeps frames in ascending order, which the early return in Bracket relies
    /// on.
    /// </summary>
    private class Keys
    {
        public SortedDictionary<int, Vector3> Pos = new(), Scale = new();
        public SortedDictionary<int, Quaternion> Rot = new();
    }
    private class Node
    {
        public string Name;
        public Vector3 Pos, Scale;
        public Quaternion Rot;
        public Node Parent;
        public List<Node> Children = new();
        public Keys Keys;
        /// <summary>
        /// Null for nodes without a BONE chunk. Build treats a non-null list, even an empty one, as
        /// marking a bone.
        /// </summary>
        public List<(int v, float w)> Weights;
        /// <summary>
        /// Stays -1 for non-bone nodes. It is set in Build when the bone list is made.
        /// </summary>
        public int BoneIndex = -1;
        public Transform Transform;
    }
    /// <summary>
    /// Start and End are frame numbers and both are included in the clip.
    /// </summary>
    private class Sequence { public string Name; public int Start, End; }
}
