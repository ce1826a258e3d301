/*
 * Checks the B3D loader, the mesh smoothing and the normal-map maker. The loader is fed the
 * embedded scp096 model and small files built byte by byte with File, Head, Chunk, Ints and
 * Floats. Skinned results are baked, so their positions can be compared with the source mesh.
 * Subdivide and NormalMapFrom are tried on one triangle and an 8 by 8 texture whose results can be
 * worked out by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ShyGuy;
using UnityEngine;
using Xunit;

namespace ShyGuy.Tests;

public class ModelTests
{
    [Fact]
    public void B3DLoadsASkinnedMeshWithASubMeshPerBrushBonesAndAClipPerSequence()
    {
        Host.Level();
        var r = B3DLoader.Load(ShyAssets.Embedded("scp096.b3d"), "Model");
        Assert.Null(r.StaticRenderer);
        Assert.Equal(new[] { "SCP096.jpg", "SCP096EYES.jpg" }, r.TextureFiles);
        Assert.Equal(new[] { 0, 1 }, r.SubmeshBrushes.Select(b => b.tex));
        Assert.Equal(2, r.Mesh.subMeshCount);
        Assert.Subset(r.Renderer.bones.Select(b => b.name).ToHashSet(),
            new[] { "pelvis", "head", "lowerjaw", "Bone_011", "Bone_012", "Bone_013", "Bone_014", "Bone_023", "Bone_024" }.ToHashSet());
        Assert.Equal(17, r.Clips.Count);
        // walk2 must last one second, to three decimal places.
        Assert.Equal(1f, r.Animation["walk2"].length, 3);
        // At rest, skinning by the bind poses puts every vertex back where the file has it.
        var baked = new Mesh();
        r.Renderer.BakeMesh(baked);
        // Zip pairs each baked vertex with the source vertex of the same index.
        Assert.All(baked.vertices.Zip(r.Mesh.vertices), p => Assert.True(Vector3.Distance(p.First, p.Second) < 1e-3f));
        // A clip moves the bones: the walk swings the feet fore and aft.
        var foot = r.Root.GetComponentsInChildren<Transform>().Single(t => t.name == "foot_L");
        r.Clips["walk2"].SampleAnimation(r.Root, 0f);
        float z0 = foot.position.z;
        r.Clips["walk2"].SampleAnimation(r.Root, 0.5f);
        // foot_L must move more than one unit along z between the start and the middle of walk2.
        Assert.True(Math.Abs(foot.position.z - z0) > 1f);
    }

    /// <summary>
    /// Writes the BB3D tag, then a length that counts the four-byte version plus every chunk, then
    /// version 1; a single empty TEXS head of 8 bytes gives a length of 12.
    /// </summary>
    static byte[] File(params byte[][] chunks) => Encoding.ASCII.GetBytes("BB3D")
        .Concat(BitConverter.GetBytes(4 + chunks.Sum(c => c.Length))).Concat(BitConverter.GetBytes(1)).Concat(chunks.SelectMany(c => c)).ToArray();
    /// <summary>
    /// A tag and a length with no body after it, so a test can claim more bytes than follow.
    /// </summary>
    static byte[] Head(string tag, int length) => Encoding.ASCII.GetBytes(tag).Concat(BitConverter.GetBytes(length)).ToArray();
    /// <summary>
    /// The length is the sum of all body parts, with nested chunks counted along with their own
    /// 8-byte heads.
    /// </summary>
    static byte[] Chunk(string tag, params byte[][] body) => Head(tag, body.Sum(b => b.Length)).Concat(body.SelectMany(b => b)).ToArray();
    static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
    static byte[] Floats(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void B3DRefusesAForeignFileOneWithNoMeshAndAChunkPastTheEnd()
    {
        // Three failures in turn: a foreign tag, a well-formed file holding only an empty TEXS
        // chunk, and a NODE that claims 999 bytes the file does not have.
        Assert.Equal("Not a B3D file.", Assert.Throws<InvalidDataException>(() => B3DLoader.Load(Encoding.ASCII.GetBytes("OggS0000"), "x")).Message);
        Assert.Equal("B3D has no mesh.", Assert.Throws<InvalidDataException>(() => B3DLoader.Load(File(Head("TEXS", 0)), "x")).Message);
        Assert.Equal("B3D chunk length out of range.", Assert.Throws<InvalidDataException>(() => B3DLoader.Load(File(Head("NODE", 999)), "x")).Message);
    }

    [Fact]
    public void AVertexThatNoBoneWeighsKeepsItsPlace()
    {
        Host.Level();
        // A null-terminated name, then position 0,0,0, scale 1,1,1 and the identity rotation
        // written as w,x,y,z.
        byte[] Node(string name, params byte[][] body) =>
            Chunk("NODE", new[] { Encoding.ASCII.GetBytes(name + "\0"), Floats(0, 0, 0, 1, 1, 1, 1, 0, 0, 0) }.Concat(body).ToArray());
        // One mesh with no brush. VRTS has flags 0 and no texture coordinates, so it holds three
        // bare positions, and TRIS lists the triangle 0,1,2. A child BONE weighs only vertex 0, at
        // 1, so vertices 1 and 2 have no bone.
        var r = B3DLoader.Load(File(Node("root",
            Chunk("MESH", Ints(-1), Chunk("VRTS", Ints(0, 0, 0), Floats(1, 2, 3, 4, 5, 6, 7, 8, 9)), Chunk("TRIS", Ints(-1, 0, 1, 2))),
            Node("bone", Chunk("BONE", Ints(0), Floats(1))))), "x");
        var baked = new Mesh();
        r.Renderer.BakeMesh(baked);
        Assert.All(baked.vertices.Zip(r.Mesh.vertices), p => Assert.True(Vector3.Distance(p.First, p.Second) < 1e-4f));
    }

    [Fact]
    public void HisBuiltModelIsSmoothedToFourTimesTheTrianglesWithWeightsKept()
    {
        Host.Level();
        var raw = B3DLoader.Load(ShyAssets.Embedded("scp096.b3d"), "Raw").Mesh;
        var mesh = ShyBuilder.Setup.spawnObjects[0].Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
        Assert.Equal(raw.subMeshCount, mesh.subMeshCount);
        // Each triangle splits into four, so every sub-mesh has four times as many indices.
        for (int s = 0; s < raw.subMeshCount; s++) Assert.Equal(raw.GetTriangles(s).Length * 4, mesh.GetTriangles(s).Length);
        // Every vertex's four weights sum to 1, new vertices included.
        Assert.All(mesh.boneWeights, w => Assert.Equal(1f, w.weight0 + w.weight1 + w.weight2 + w.weight3, 4));
        Assert.Equal(raw.bindposes, mesh.bindposes);
    }

    [Fact]
    public void AnEdgeBulgesAlongItsNormalsAndMergesTheWeightsOfBothEnds()
    {
        var mesh = new Mesh();
        // Corners at (0,0,0), (2,0,0) and (0,0,2). The normals at the two ends of the edge from
        // vertex 0 to vertex 1 lean outward from it. Vertex 0 is weighed by bone 0, and vertices 1
        // and 2 by bone 1.
        mesh.SetVertices(new() { new(0, 0, 0), new(2, 0, 0), new(0, 0, 2) });
        var tilt = new Vector3(0, 1, 0);
        mesh.SetNormals(new() { (tilt + new Vector3(-1, 0, 0)).normalized, (tilt + new Vector3(1, 0, 0)).normalized, tilt });
        mesh.SetTriangles(new[] { 0, 2, 1 }, 0);
        mesh.boneWeights = new[] { new BoneWeight { boneIndex0 = 0, weight0 = 1 }, new BoneWeight { boneIndex0 = 1, weight0 = 1 }, new BoneWeight { boneIndex0 = 1, weight0 = 1 } };
        var smooth = MeshEnhance.Subdivide(mesh);
        // The new vertex on that edge is the one at x = 1, z = 0; a y above 0.1 is the bulge.
        int mid = Enumerable.Range(0, smooth.vertices.Length).Single(i => Math.Abs(smooth.vertices[i].x - 1f) < 1e-4f && Math.Abs(smooth.vertices[i].z) < 1e-4f);
        Assert.True(smooth.vertices[mid].y > 0.1f);
        var w = smooth.boneWeights[mid];
        // Half from each end: indices 0 and 1 sum to 1 in either order, with weights of 0.5 each.
        Assert.Equal((1, 0.5f, 0.5f), (w.boneIndex0 + w.boneIndex1, w.weight0, w.weight1));
        // One triangle becomes four, which is 12 indices.
        Assert.Equal(12, smooth.triangles.Length);
    }

    [Fact]
    public void TheNormalMapTiltsAcrossABrightnessStepAndIsFlatElsewhere()
    {
        var texture = new Texture2D(8, 8);
        // i % 8 is the column, so columns 0 to 3 are black and columns 4 to 7 white in every row.
        texture.SetPixels(Enumerable.Range(0, 64).Select(i => i % 8 < 4 ? Color.black : Color.white).ToArray());
        var map = MeshEnhance.NormalMapFrom(texture, 2f);
        var px = map.GetPixels();
        Assert.Equal((8, 8), (map.width, map.height));
        Assert.True(px[3].r < 0.4f && px[4].r < 0.4f);   // brighter to the right: tilted toward -x
        Assert.True(px[7].r > 0.6f);                        // wrapping round to the dark side
        // px[1] lies inside the black run with equal neighbours, so its normal points straight out
        // as (0.5, 0.5, 1).
        Assert.Equal((0.5f, 0.5f, 1f), (px[1].r, px[1].g, px[1].b));
    }
}
