using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace EltaVik.Api;

public static partial class GlbOptimization
{
    /// <summary>
    /// Returns the smallest output found. When a Balanced target is set, the report also says
    /// whether that target was met.
    /// </summary>
    public static (byte[] Glb, GlbOptimizationReport Report) Optimize(
        byte[] source,
        GlbOptimizationOptions options,
        CancellationToken ct = default)
    {
        if (!double.IsFinite(options.TargetSizeMb) || !double.IsFinite(options.MinimumSizeMb))
        {
            throw new InvalidOperationException("Choose valid 3D optimization settings in the Import Profile.");
        }
        // Round-trips the options through JSON so that Read's normalization also applies to
        // options built in code.
        options = GlbOptimizationOptions.Read(JsonSerializer.SerializeToNode(options));
        // 1 MB is 1,000,000 bytes. Other quality settings and non-positive sizes run a single pass
        // with no target.
        long? target = options.Quality == "Balanced" && options.TargetSizeMb > 0
            ? (long)(options.TargetSizeMb * 1_000_000)
            : null;
        (byte[] Glb, GlbOptimizationReport Report) best = OptimizePass(source, options, target, 0.5, ct);
        if (target is not null && best.Glb.Length > target.Value && options.Quality == "Balanced" && best.Report.OriginalTriangles > 0)
        {
            double ratio = 0.5;
            // Each pass shrinks the ratio by at least half. Example: ratio 0.5, 10 MB output, 4 MB
            // target gives min(0.25, 0.5*0.4*0.9=0.18) = 0.18. The fourth pass tries ratio 0.
            for (int pass = 0; pass < 4; pass++)
            {
                ct.ThrowIfCancellationRequested();
                ratio = pass == 3
                    ? 0
                    : Math.Min(ratio * 0.5, ratio * target.Value / best.Glb.Length * 0.9);
                (byte[] Glb, GlbOptimizationReport Report) candidate = OptimizePass(source, options, target, ratio, ct);
                // Keeps the smallest result, since a lower ratio is not guaranteed to produce a
                // smaller file.
                if (candidate.Glb.Length < best.Glb.Length) best = candidate;
                if (best.Glb.Length <= target.Value) break;
            }
        }
        if (target is not null)
        {
            bool reached = best.Glb.Length <= target.Value;
            // Uses invariant formatting so the decimal separator is a dot whatever the culture.
            string? warning = reached ? null : FormattableString.Invariant($"Balanced 3D target of {options.TargetSizeMb:0.###} MB could not be reached within the quality limit while preserving all components. Published {best.Glb.Length / 1_000_000.0:0.###} MB. {best.Report.Reason}");
            best = (best.Glb, best.Report with { TargetBytes = target, TargetReached = reached, Warning = warning });
        }
        return best;
    }

    /// <summary>
    /// Counts only triangle-list primitives (mode 4, which is the default when mode is absent), at
    /// one triangle per three indices.
    /// </summary>
    private static int TotalTriangles(JsonObject root) =>
        root["meshes"]!.AsArray().Sum(mesh =>
            mesh!["primitives"]!.AsArray().Where(p => (p?["mode"]?.GetValue<int>() ?? 4) == 4)
                .Sum(p => root["accessors"]![p!["indices"]!.GetValue<int>()]!["count"]!.GetValue<int>() / 3));

    /// <summary>
    /// Marks input features this rewriter does not handle, as opposed to malformed data, which
    /// raises InvalidDataException.
    /// </summary>
    private sealed class UnsupportedGlbException : Exception { }

    [DllImport("meshoptimizer", EntryPoint = "meshopt_simplifyWithAttributes", CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint Simplify(
        [Out] uint[] output,
        uint[] indices,
        nuint indexCount,
        float[] positions,
        nuint vertexCount,
        nuint positionStride,
        float[] attributes,
        nuint attributeStride,
        float[] weights,
        nuint attributeCount,
        IntPtr vertexLock,
        nuint targetCount,
        float maxError,
        uint flags,
        out float error);

    /// <summary>
    /// Groups the referenced vertices into connected pieces. Vertices at bit-identical positions
    /// are joined, so seams split for normals or UVs stay one piece.
    /// </summary>
    private static List<HashSet<uint>> Components(uint[] indices, float[] positions)
    {
        int vertices = positions.Length / 3;
        var dsu = new int[vertices];
        Array.Copy(Enumerable.Range(0, vertices).ToArray(), dsu, vertices);
        // Uses path halving, so repeated lookups stay short.
        int Find(int v) { while (dsu[v] != v) { dsu[v] = dsu[dsu[v]]; v = dsu[v]; } return v; }
        void Join(int a, int b) { a = Find(a); b = Find(b); if (a != b) dsu[b] = a; }
        var firstByPosition = new Dictionary<(float, float, float), int>();
        for (int v = 0; v < vertices; v++)
        {
            var key = (positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]);
            if (firstByPosition.TryGetValue(key, out int first))
            {
                Join(v, first);
            }
            else
            {
                firstByPosition[key] = v;
            }
        }
        for (int i = 0; i < indices.Length; i += 3) { Join((int)indices[i], (int)indices[i + 1]); Join((int)indices[i], (int)indices[i + 2]); }
        // Only vertices named by an index appear, and each appears in exactly one set.
        return indices.Distinct().GroupBy(i => Find((int)i)).Select(g => g.ToHashSet()).ToList();
    }

    private static (JsonObject Json, byte[] Bin) ReadGlb(byte[] bytes)
    {
        // A minimum of 28 bytes covers the 12-byte header plus two 8-byte chunk headers. The
        // declared total length must equal the array length.
        if (bytes.Length < 28 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x46546C67
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4)) != 2
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8)) != bytes.Length)
        {
            throw new InvalidDataException("Expected a complete GLB 2.0 export.");
        }
        int jsonLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12)));
        // Requires at least "{}", and leaves room for the BIN chunk header after the JSON.
        if (jsonLength < 2 || 20L + jsonLength + 8L > bytes.Length || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16)) != 0x4E4F534A)
        {
            throw new InvalidDataException("Invalid GLB JSON chunk.");
        }
        int binOffset = 20 + jsonLength;
        int binLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(binOffset)));
        // The BIN chunk is mandatory and must end exactly at the end of the file.
        if (binOffset + 8L + binLength != bytes.Length || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(binOffset + 4)) != 0x004E4942)
        {
            throw new InvalidDataException("Invalid GLB binary chunk.");
        }
        var json = JsonNode.Parse(bytes.AsSpan(20, jsonLength))!.AsObject();
        return (json, bytes.AsSpan(binOffset + 8, binLength).ToArray());
    }

    private static byte[] WriteGlb(JsonObject root, byte[] bin)
    {
        var j = Encoding.UTF8.GetBytes(root.ToJsonString());
        // Rounds up to a multiple of 4. Example: 13 becomes 16.
        int jp = j.Length + 3 & ~3;
        int bp = bin.Length + 3 & ~3;
        var glb = new byte[checked(28 + jp + bp)];
        using var stream = new MemoryStream(glb);
        using var writer = new BinaryWriter(stream);
        writer.Write(0x46546C67u); writer.Write(2u); writer.Write((uint)glb.Length);
        writer.Write((uint)jp); writer.Write(0x4E4F534Au); writer.Write(j);
        while (stream.Position < 20 + jp) writer.Write((byte)0x20);
        writer.Write((uint)bp); writer.Write(0x004E4942u); writer.Write(bin);
        return glb;
    }

    private struct Args
    {
    public byte[] bin; public MemoryStream output;
    public JsonArray outputViews; public JsonArray outputAccessors;
    }

    private struct Input
    {
    public JsonArray oldAccessors; public JsonArray oldViews;
    }

    /// <summary>
    /// Copies the accessor's elements into a tightly packed array, dropping the view's stride.
    /// </summary>
    private static byte[] Read(int id, out JsonObject definition, out int elementSize, ref Args a, ref Input b)
    {
        definition = b.oldAccessors[id]!.AsObject();
        if (definition["sparse"] is not null || definition["extensions"] is not null) throw new UnsupportedGlbException();
        int componentSize = definition["componentType"]!.GetValue<int>() switch
        { 5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4, _ => throw new UnsupportedGlbException() };
        int components = definition["type"]!.GetValue<string>() switch
        { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => throw new UnsupportedGlbException() };
        elementSize = componentSize * components;
        int count = definition["count"]!.GetValue<int>();
        var view = b.oldViews[definition["bufferView"]!.GetValue<int>()]!;
        if ((view["buffer"]?.GetValue<int>() ?? 0) != 0 || view["extensions"] is not null) throw new UnsupportedGlbException();
        int stride = view["byteStride"]?.GetValue<int>() ?? elementSize, offset = view["byteOffset"]?.GetValue<int>() ?? 0,
            accessorOffset = definition["byteOffset"]?.GetValue<int>() ?? 0, length = view["byteLength"]!.GetValue<int>();
        // Checks that the last element ends inside the view, and that the view lies within the BIN
        // data.
        if (count < 0 || stride < elementSize || offset < 0 || accessorOffset < 0 || (long)offset + length > a.bin.Length || count > 0 && accessorOffset + (long)(count - 1) * stride + elementSize > length)
        {
            throw new InvalidDataException("GLB accessor exceeds its buffer view.");
        }
        var data = new byte[checked(count * elementSize)];
        for (int i = 0; i < count; i++) a.bin.AsSpan(checked(offset + accessorOffset + i * stride), elementSize).CopyTo(data.AsSpan(i * elementSize));
        return data;
    }

    private static int Announcement(byte[] bytes, int? target, ref Args a)
    {
        while (a.output.Length % 4 != 0) a.output.WriteByte(0);
        var view = new JsonObject { ["buffer"] = 0, ["byteOffset"] = checked((int)a.output.Position), ["byteLength"] = bytes.Length };
        if (target.HasValue) view["target"] = target.Value;
        a.outputViews.Add(view); a.output.Write(bytes); return a.outputViews.Count - 1;
    }

    private static int Accessor(JsonObject original, byte[] bytes, int count, int? target, ref Args a, bool position = false)
    {
        var accessor = original.DeepClone().AsObject();
        // The new view is packed with no offset, so the old offset and bounds no longer apply.
        accessor.Remove("byteOffset"); accessor.Remove("min"); accessor.Remove("max");
        accessor["bufferView"] = Announcement(bytes, target, ref a); accessor["count"] = count;
        // Recomputes bounds only for positions, reading 12 bytes (three floats) per vertex. An
        // empty accessor gets no bounds.
        if (position && count > 0)
        {
            var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
            var max = new[] { float.MinValue, float.MinValue, float.MinValue };
            for (int i = 0; i < count; i++) for (int c = 0; c < 3; c++)
            {
                float v = BitConverter.ToSingle(bytes, i * 12 + c * 4); min[c] = Math.Min(min[c], v); max[c] = Math.Max(max[c], v);
            }
            accessor["min"] = new JsonArray(min.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
            accessor["max"] = new JsonArray(max.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
        }
        a.outputAccessors.Add(accessor); return a.outputAccessors.Count - 1;
    }
}
