/*
 * Builds GLB files in memory and checks what GlbOptimization.Optimize returns for them, both the
 * bytes and the report. Glb lays every mesh, then an optional image, into one binary chunk, so
 * each accessor and image points at a padded buffer view of one buffer. The tests vary quality,
 * minimum size, size target and triangle target, or edit the JSON to add unsupported features or
 * to break the file. PublishingJobsTests reuses Glb as its model input.
 */
using System.Text;
using System.Text.Json.Nodes;
using EltaVik.Api;
using Xunit;

namespace EltaVik.Tests;

public class GlbOptimizationTests
{
    // 3 grids of 48x48 quads (the first with a small separate square) and a 24x48 UV sphere.
    private const int Triangles = 3 * 4608 + 2 + 2304;
    /// <summary>
    /// These are the pieces that share no vertices: the three grids, the small square in mesh 0,
    /// and the sphere.
    /// </summary>
    private const int Parts = 5;

    /// <summary>
    /// Builds a GLB of four meshes with positions, normals and 32-bit indices, plus an optional
    /// embedded image; <paramref name="edit"/> changes the JSON before it is written.
    /// </summary>
    internal static byte[] Glb(int imageBytes = 0, Action<JsonObject>? edit = null)
    {
        // The binary chunk is shared by View, so each new view starts after all earlier data,
        // including data from previous meshes.
        var bin = new MemoryStream();
        var views = new JsonArray();
        var accessors = new JsonArray();
        var meshes = new JsonArray();
        // Pads the buffer to a multiple of 4 before recording the view, then returns the view's
        // index. For example, a length of 10 gets two zero bytes, and the view starts at 12.
        int View(byte[] bytes)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = bin.Length, ["byteLength"] = bytes.Length });
            bin.Write(bytes);
            return views.Count - 1;
        }
        // Reinterprets the array's memory as bytes for a new view and returns the new accessor's
        // index. The extra argument lets the caller start from an object that already holds fields
        // such as min and max.
        int Add<T>(T[] data, int componentType, string type, int count, JsonObject? extra = null) where T : struct
        {
            var accessor = extra ?? new JsonObject();
            accessor["bufferView"] = View(System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan()).ToArray());
            accessor["componentType"] = componentType; accessor["type"] = type; accessor["count"] = count;
            accessors.Add(accessor);
            return accessors.Count - 1;
        }
        // Meshes 0 to 2 are flat grids and mesh 3 is the sphere. Each mesh gets fresh vertex and
        // index lists, so its indices start at 0.
        for (int m = 0; m < 4; m++)
        {
            var positions = new List<float>();
            var normals = new List<float>();
            var indices = new List<uint>();
            // Adds an (n+1) by (n+1) lattice of vertices at z = 0 with +z normals, and two
            // triangles per cell.
            void Grid(int n, float size, float x0)
            {
                // Offsets the new indices past the vertices already in the list, so a second grid
                // in the same mesh gets its own vertices.
                uint first = (uint)positions.Count / 3;
                for (int y = 0; y <= n; y++)
                    for (int x = 0; x <= n; x++) { positions.AddRange([x0 + x * size / n, y * size / n, 0]); normals.AddRange([0, 0, 1]); }
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // a is the cell's lower-left vertex and c is the one directly above it,
                        // one row of n+1 later. With n = 48 and the first cell, a = first and c =
                        // first + 49.
                        uint a = first + (uint)(y * (n + 1) + x), c = a + (uint)n + 1;
                        indices.AddRange([a, a + 1, c + 1, a, c + 1, c]);
                    }
            }
            if (m < 3)
            {
                // Each grid is 1 unit wide and starts m*2 on x, so grids sit 1 unit apart and
                // never touch.
                Grid(48, 1, m * 2);
                // The 0.01 square at x 1.2 lies past grid 0's x range of 0 to 1. It adds a
                // separate part of two triangles.
                if (m == 0) Grid(1, 0.01f, 1.2f);
            }
            else
            {
                // Builds 25 rings of 49 vertices, and column 48 repeats column 0's position. Each
                // position is the unit normal scaled to 0.5 and lifted by 3 on y.
                for (int i = 0; i <= 24; i++)
                    for (int j = 0; j <= 48; j++)
                    {
                        double theta = Math.PI * i / 24, phi = 2 * Math.PI * j / 48;
                        float[] n = [(float)(Math.Sin(theta) * Math.Cos(phi)), (float)Math.Cos(theta), (float)(Math.Sin(theta) * Math.Sin(phi))];
                        positions.AddRange([n[0] * 0.5f, n[1] * 0.5f + 3, n[2] * 0.5f]); normals.AddRange(n);
                    }
                for (uint i = 0; i < 24; i++)
                    for (uint j = 0; j < 48; j++)
                    {
                        // b is the same column on the next ring, 49 vertices later.
                        uint a = i * 49 + j, b = a + 49;
                        indices.AddRange([a, b, a + 1, a + 1, b, b + 1]);
                    }
            }
            var p = positions.ToArray();
            // Computes the per-axis minimum and maximum of the positions, taking axis k from every
            // third float.
            var bounds = new JsonObject
            {
                ["min"] = new JsonArray(Enumerable.Range(0, 3).Select(k => (JsonNode?)p.Where((_, i) => i % 3 == k).Min()).ToArray()),
                ["max"] = new JsonArray(Enumerable.Range(0, 3).Select(k => (JsonNode?)p.Where((_, i) => i % 3 == k).Max()).ToArray()),
            };
            meshes.Add(new JsonObject
            {
                ["primitives"] = new JsonArray(new JsonObject
                {
                    ["attributes"] = new JsonObject { ["POSITION"] = Add(p, 5126, "VEC3", p.Length / 3, bounds), ["NORMAL"] = Add(normals.ToArray(), 5126, "VEC3", p.Length / 3) },
                    ["indices"] = Add(indices.ToArray(), 5125, "SCALAR", indices.Count),
                }),
            });
        }
        // One scene whose four nodes each reference the mesh with the same index.
        var root = new JsonObject
        {
            ["asset"] = new JsonObject { ["version"] = "2.0" },
            ["scene"] = 0,
            ["scenes"] = new JsonArray(new JsonObject { ["nodes"] = new JsonArray(0, 1, 2, 3) }),
            ["nodes"] = new JsonArray(Enumerable.Range(0, 4).Select(i => (JsonNode?)new JsonObject { ["mesh"] = i }).ToArray()),
            ["meshes"] = meshes,
            ["accessors"] = accessors,
        };
        // The image is appended after all mesh data, so it adds bytes without adding triangles.
        // Its contents come only from the index, so every call produces the same bytes.
        if (imageBytes > 0)
            root["images"] = new JsonArray(new JsonObject { ["bufferView"] = View(Enumerable.Range(0, imageBytes).Select(i => (byte)(i * 7919 >> 3)).ToArray()), ["mimeType"] = "image/png" });
        root["bufferViews"] = views;
        // Set after the image view is added, so the buffer's byteLength includes the image bytes.
        root["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = bin.Length });
        // Runs last, so an edit sees every field and can change any of them, while the binary
        // chunk stays as built.
        edit?.Invoke(root);
        var json = Encoding.UTF8.GetBytes(root.ToJsonString());
        // Rounds each chunk length up to a multiple of 4; + binds tighter than &. A JSON of 1001
        // bytes gets length 1004.
        int jsonLength = json.Length + 3 & ~3, binLength = (int)bin.Length + 3 & ~3;
        var glb = new MemoryStream();
        using var writer = new BinaryWriter(glb);
        // The total length is the 12-byte header plus two 8-byte chunk headers, which makes 28,
        // plus both padded chunks.
        writer.Write(0x46546C67u); writer.Write(2u); writer.Write((uint)(28 + jsonLength + binLength));
        // The JSON chunk is padded with spaces, and the binary chunk below is padded with zeros.
        writer.Write((uint)jsonLength); writer.Write(0x4E4F534Au); writer.Write(json); writer.Write(Enumerable.Repeat((byte)' ', jsonLength - json.Length).ToArray());
        writer.Write((uint)binLength); writer.Write(0x004E4942u); writer.Write(bin.ToArray()); writer.Write(new byte[binLength - bin.Length]);
        writer.Flush();
        return glb.ToArray();
    }

    /// <summary>
    /// The positional arguments are quality, minimum size in MB, target triangles and target size
    /// in MB.
    /// </summary>
    private static GlbOptimizationOptions Options(string quality, double minimumMb = 0, int triangles = 0, double targetMb = 10) =>
        new(quality, minimumMb, triangles, targetMb);

    /// <summary>
    /// The mesh data alone comes to roughly 0.4 MB, well above either target. The second case also
    /// adds 30,000 image bytes to the size that must fit.
    /// </summary>
    [Theory]
    [InlineData(0.12, 0)]
    [InlineData(0.2, 30_000)]
    public void BalancedReachesAReachableTargetKeepingEveryPart(double targetMb, int imageBytes)
    {
        var source = Glb(imageBytes);
        var (glb, report) = GlbOptimization.Optimize(source, Options("Balanced", targetMb: targetMb));

        Assert.True(report.Applied, report.Reason);
        Assert.True(report.TargetReached);
        Assert.Null(report.Warning);
        // Sizes are in decimal megabytes of 1,000,000 bytes, so a target of 0.12 allows 120,000
        // bytes.
        Assert.True(glb.Length <= targetMb * 1_000_000 && glb.Length == report.UploadedBytes && report.OriginalBytes == source.Length);
        // Triangles must have been removed, yet the part count stays at 5 and the relative error
        // stays within 1%.
        Assert.True(report.UploadedTriangles < Triangles, report.ToString());
        Assert.Equal((Triangles, Parts, Parts), (report.OriginalTriangles, report.OriginalComponents, report.UploadedComponents));
        Assert.InRange(report.MaximumRelativeError, 0, 0.01f);
        // The output reads back as a GLB with the reported triangles and parts.
        var again = GlbOptimization.Optimize(glb, Options("Full")).Report;
        Assert.Equal((report.UploadedTriangles, Parts, 4, 4), (again.OriginalTriangles, again.OriginalComponents, again.Meshes, again.Primitives));
    }

    [Fact]
    public void UnreachableTargetWarnsWithTheReason()
    {
        // The image alone, at 80,000 bytes, is larger than the 0.05 MB target of 50,000 bytes.
        var (glb, report) = GlbOptimization.Optimize(Glb(80_000), Options("Balanced", targetMb: 0.05));

        Assert.True(report.Applied);
        Assert.False(report.TargetReached, report.ToString());
        Assert.True(glb.Length > 50_000);
        // 80,000 bytes is 0.08 MB in the decimal units used above.
        Assert.Contains("0.08 MB", report.Reason);
        Assert.Contains(report.Reason, report.Warning);
        Assert.Equal(Parts, report.UploadedComponents);
    }

    /// <summary>
    /// The cases are Full quality, a source under a 5 MB minimum at Balanced and at Lightweight,
    /// and a roughly 0.4 MB source already within a 10 MB target. In none of them does the
    /// 1000-triangle target cause a rewrite.
    /// </summary>
    [Theory]
    [InlineData("Full", 0, 0.1)]
    [InlineData("Balanced", 5, 0.1)]
    [InlineData("Lightweight", 5, 10)]
    [InlineData("Balanced", 0, 10)]
    public void FullSmallOrWithinTargetSourcesAreReturnedUnchanged(string quality, double minimumMb, double targetMb)
    {
        var source = Glb();
        var (glb, report) = GlbOptimization.Optimize(source, Options(quality, minimumMb, 1000, targetMb));

        // Unchanged means the very same bytes, while the report still counts the nodes, meshes,
        // primitives, triangles and parts.
        Assert.Equal(source, glb);
        Assert.False(report.Applied);
        Assert.False(string.IsNullOrWhiteSpace(report.Reason));
        Assert.Equal((4, 4, 4, Triangles, Triangles, Parts, Parts), (report.Nodes, report.Meshes, report.Primitives,
            report.OriginalTriangles, report.UploadedTriangles, report.OriginalComponents, report.UploadedComponents));
    }

    /// <summary>
    /// Each case adds one feature to an otherwise valid file: a sparse accessor, a second buffer
    /// with an external uri, or a draco compression extension on mesh 1.
    /// </summary>
    [Theory]
    [InlineData("sparse")]
    [InlineData("buffer")]
    [InlineData("draco")]
    public void UnsupportedFeaturesAreReturnedUnchanged(string feature)
    {
        var source = Glb(edit: root =>
        {
            if (feature == "sparse") root["accessors"]![0]!["sparse"] = new JsonObject { ["count"] = 1 };
            if (feature == "buffer") root["buffers"]!.AsArray().Add(new JsonObject { ["byteLength"] = 4, ["uri"] = "extra.bin" });
            if (feature == "draco") root["meshes"]![1]!["primitives"]![0]!["extensions"] = new JsonObject { ["KHR_draco_mesh_compression"] = new JsonObject() };
        });
        var (glb, report) = GlbOptimization.Optimize(source, Options("Lightweight"));

        Assert.Equal(source, glb);
        Assert.False(report.Applied);
        Assert.Contains("does not rewrite", report.Reason);
    }

    /// <summary>
    /// The cases are the last 4 bytes dropped, so the data ends before the lengths the header
    /// claims; the first JSON byte overwritten, at offset 20 after the 12-byte header and 8-byte
    /// chunk header; mesh 0's POSITION accessor claiming far more vertices than its view holds; and
    /// mesh 0's indices pointed at its position data.
    /// </summary>
    [Theory]
    [InlineData("truncated")]
    [InlineData("json")]
    [InlineData("accessor")]
    [InlineData("index")]
    public void MalformedInputRaisesInvalidData(string damage)
    {
        var glb = Glb(edit: root =>
        {
            // Accessor 0 is mesh 0's POSITION, and accessors 1 and 2 are its NORMAL and indices,
            // in the order Add created them.
            if (damage == "accessor") root["accessors"]![0]!["count"] = 1_000_000;
            // Reads position floats as indices, far past the vertex count.
            if (damage == "index") { root["accessors"]![2]!["bufferView"] = 0; root["accessors"]![2]!["count"] = 6; }
        });
        if (damage == "truncated") glb = glb[..^4];
        if (damage == "json") glb[20] = (byte)'#';

        Assert.Throws<InvalidDataException>(() => GlbOptimization.Optimize(glb, Options("Lightweight")));
    }

    /// <summary>
    /// Sets only a triangle target. The result must keep between 1 and that many triangles, and all
    /// 5 parts.
    /// </summary>
    [Theory]
    [InlineData("Lightweight", 4000)]
    [InlineData("Balanced", 6000)]
    public void TargetTrianglesAreHonoured(string quality, int triangles)
    {
        var (_, report) = GlbOptimization.Optimize(Glb(), Options(quality, triangles: triangles, targetMb: 0));

        Assert.True(report.Applied, report.ToString());
        Assert.InRange(report.UploadedTriangles, 1, triangles);
        Assert.Equal(Parts, report.UploadedComponents);
    }
}
