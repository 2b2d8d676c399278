/*
 * Shrinks a GLB 2.0 file by simplifying its indexed triangle primitives with the native
 * meshoptimizer library and repacking the binary chunk. Optimize turns the options into an
 * optional byte target and calls OptimizePass, retrying with smaller ratios while a Balanced
 * target is missed. Each pass parses the file with ReadGlb and checks the geometry. It returns the
 * source unchanged when settings, unsupported features or a result that is not smaller call for
 * it. Read, Write, AddBufferView and Accessor share one OutputState, appending packed views and
 * accessors whose new indices replace the old ones in the JSON. WriteGlb then writes that JSON and
 * buffer out. Components keeps simplification from erasing any connected piece of a primitive.
 */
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
    /// Returns the best GLB found and its report. Balanced quality with a positive TargetSizeMb
    /// becomes a byte target in decimal megabytes, so 2.5 gives 2,500,000 bytes; every other
    /// setting runs one pass at ratio 0.5 with no target.
    /// </summary>
    public static (byte[] Glb, GlbOptimizationReport Report) Optimize(
        byte[] source,
        GlbOptimizationOptions options,
        CancellationToken ct = default)
    {
        // NaN or infinite sizes are rejected before the file is read.
        if (!double.IsFinite(options.TargetSizeMb) || !double.IsFinite(options.MinimumSizeMb))
        {
            throw new InvalidOperationException("Choose valid 3D optimization settings in the Import Profile.");
        }
        // The options are round-tripped through their JSON form, so the values used below are the
        // ones GlbOptimizationOptions.Read produces, not the caller's instance.
        options = GlbOptimizationOptions.Read(JsonSerializer.SerializeToNode(options));
        long? target = options.Quality == "Balanced" && options.TargetSizeMb > 0
            ? (long)(options.TargetSizeMb * 1_000_000)
            : null;
        (byte[] Glb, GlbOptimizationReport Report) best = OptimizePass(source, options, target, 0.5, ct);
        // Retried only when Balanced missed its target and the first pass counted triangles; a
        // pass that stopped at unsupported features before counting reports zero triangles and is
        // not retried.
        if (target is not null && best.Glb.Length > target.Value && options.Quality == "Balanced" && best.Report.OriginalTriangles > 0)
        {
            double ratio = 0.5;
            for (int pass = 0; pass < 4; pass++)
            {
                ct.ThrowIfCancellationRequested();
                // Each retry aims lower: the smaller of half the previous ratio and the ratio
                // scaled by target over best size with a 10% margin. The fourth retry uses 0, so
                // the simplifier goes as far as its error limit allows. Example: target 10 MB and
                // best 40 MB at 0.5 give min(0.25, 0.5 × 10/40 × 0.9) = 0.1125.
                ratio = pass == 3
                    ? 0
                    : Math.Min(ratio * 0.5, ratio * target.Value / best.Glb.Length * 0.9);
                (byte[] Glb, GlbOptimizationReport Report) candidate = OptimizePass(source, options, target, ratio, ct);
                // A candidate replaces the best only when strictly smaller, so a retry can never
                // enlarge the result.
                if (candidate.Glb.Length < best.Glb.Length) best = candidate;
                // Stops as soon as the best fits, so at most four retries run after the first
                // pass.
                if (best.Glb.Length <= target.Value) break;
            }
        }
        if (target is not null)
        {
            // With a target, the report always records it and whether it was reached; a miss adds
            // a warning that ends with the best pass's own reason.
            bool reached = best.Glb.Length <= target.Value;
            string? warning = reached ? null : FormattableString.Invariant($"Balanced 3D target of {options.TargetSizeMb:0.###} MB could not be reached within the quality limit while preserving all components. Published {best.Glb.Length / 1_000_000.0:0.###} MB. {best.Report.Reason}");
            best = (best.Glb, best.Report with { TargetBytes = target, TargetReached = reached, Warning = warning });
        }
        return best;
    }

    /// <summary>
    /// Rewrites the GLB once, simplifying each triangle primitive toward <paramref name="ratio"/> of
    /// its indices. Returns the source itself whenever the output would not be used.
    /// </summary>
    private static (byte[] Glb, GlbOptimizationReport Report) OptimizePass(
        byte[] source,
        GlbOptimizationOptions options,
        long? target,
        double ratio,
        CancellationToken ct)
    {
        // These counts are filled in as parsing proceeds, and Unchanged reads them when it is
        // called, so a pass that ends early reports zero for whatever it had not yet counted.
        int nodes = 0, meshCount = 0, primitiveCount = 0, triangles = 0, components = 0;
        (byte[], GlbOptimizationReport) Unchanged(string reason) => (source, new GlbOptimizationReport(
            options.Quality, false, source.Length, source.Length, triangles, triangles, nodes, meshCount, primitiveCount, components, components, 0, reason));
        // The counts are still taken for settings that leave the GLB as it is.
        string? skip = options.Quality == "Full" ? "Full quality publishes the GLB as exported."
            : source.Length < options.MinimumSizeMb * 1_000_000
                ? FormattableString.Invariant($"The GLB is under the {options.MinimumSizeMb:0.###} MB minimum for optimization, so it is published as exported.")
            : source.Length <= target ? "The GLB is already within the Balanced target, so it is published as exported."
            : null;
        // With no target, the comparison against target is false, so only Full quality or the
        // minimum size can skip such a pass.
        try
        {
            // ReadGlb returns the parsed JSON and a copy of the binary chunk; its
            // InvalidDataException for a bad container is not matched by the catch filters below
            // and reaches the caller.
            var (root, bin) = ReadGlb(source);
            var meshes = root["meshes"]?.AsArray() ?? new JsonArray();
            // A mesh without a primitives array throws NullReferenceException here, which the last
            // catch reports as invalid content.
            var primitives = meshes.SelectMany(m => m!["primitives"]!.AsArray()).Select(p => p!.AsObject()).ToList();
            nodes = root["nodes"]?.AsArray().Count ?? 0; meshCount = meshes.Count; primitiveCount = primitives.Count;
            // A missing mode defaults to 4, the glTF value for triangles; only these primitives
            // are simplified.
            static bool IsTriangles(JsonObject p) => (p["mode"]?.GetValue<int>() ?? 4) == 4;
            // One embedded buffer only; compression, morph targets, instancing and non-indexed
            // triangles are left to the source.
            var buffers = root["buffers"]?.AsArray();
            // Any of these cases throws UnsupportedGlbException, which returns the source
            // unchanged, with the skip reason when one applies.
            if (buffers is not { Count: 1 } || buffers[0]!["uri"] is not null
                || root["extensionsUsed"]?.AsArray().Any(e => e?.GetValue<string>() == "EXT_mesh_gpu_instancing") == true
                || primitives.Any(p => p["extensions"] is not null || p["targets"] is not null || IsTriangles(p) && p["indices"] is null))
                throw new UnsupportedGlbException();
            // Triangles are counted from the index accessors' declared counts, before any index
            // data is read.
            if (meshes.Count > 0) triangles = TotalTriangles(root);
            // One OutputState gathers the new buffer, views and accessors for the whole pass;
            // positions in outputViews and outputAccessors become the new glTF indices.
            var state = new OutputState { bin = bin, output = new MemoryStream(), outputViews = new JsonArray(), outputAccessors = new JsonArray() };
            var input = new Input { oldAccessors = root["accessors"]?.AsArray() ?? new JsonArray(), oldViews = root["bufferViews"]?.AsArray() ?? new JsonArray() };
            var parts = new List<(JsonObject Primitive, uint[] Indices, float[] Positions, List<HashSet<uint>> Components)>();
            foreach (var p in primitives.Where(IsTriangles))
            {
                ct.ThrowIfCancellationRequested();
                // Read returns elements tightly packed whatever the view's stride, so the floats
                // form consecutive x, y, z triples.
                var positions = MemoryMarshal.Cast<byte, float>(Read(p["attributes"]!["POSITION"]!.GetValue<int>(), out var definition, out _, ref state, ref input)).ToArray();
                // Positions must be 4-byte floats in VEC3 form, the layout the simplifier takes
                // with a 12-byte stride.
                if (definition["componentType"]!.GetValue<int>() != 5126 || definition["type"]!.GetValue<string>() != "VEC3") throw new UnsupportedGlbException();
                // Any NaN or infinite position makes the whole file invalid rather than being
                // skipped.
                if (positions.Any(v => !float.IsFinite(v))) throw new InvalidDataException("GLB positions must be finite.");
                var data = Read(p["indices"]!.GetValue<int>(), out definition, out _, ref state, ref input);
                // Byte, short and int index types are widened to uint; any other type is invalid
                // for indices.
                uint[] indices = definition["componentType"]!.GetValue<int>() switch
                {
                    5121 => data.Select(i => (uint)i).ToArray(),
                    5123 => MemoryMarshal.Cast<byte, ushort>(data).ToArray().Select(i => (uint)i).ToArray(),
                    5125 => MemoryMarshal.Cast<byte, uint>(data).ToArray(),
                    _ => throw new InvalidDataException("Invalid GLB index accessor."),
                };
                // Indices must be scalars forming whole triangles, and each must name an existing
                // vertex: with 10 positions (30 floats), an index of 10 or more fails.
                if (definition["type"]!.GetValue<string>() != "SCALAR" || indices.Length % 3 != 0 || indices.Any(i => i >= positions.Length / 3))
                    throw new InvalidDataException("Invalid GLB index accessor.");
                parts.Add((p, indices, positions, Components(indices, positions)));
            }
            // The original piece total is kept for the report even when the pass returns at the
            // skip check next.
            components = parts.Sum(part => part.Components.Count);
            if (skip is not null) return Unchanged(skip);

            // Views used only by primitives are rewritten; the rest (images, animation and skin
            // data) are carried over whole, with the accessors that point into them.
            var geometry = primitives.SelectMany(p => p["attributes"]!.AsObject().Select(x => x.Value!.GetValue<int>()).Append(p["indices"]?.GetValue<int>() ?? -1)).ToHashSet();
            var others = Enumerable.Range(0, input.oldAccessors.Count).Where(i => !geometry.Contains(i)).ToList();
            var images = root["images"]?.AsArray() ?? new JsonArray();
            // A view also reached from a non-geometry accessor or an image is kept even when a
            // primitive uses it too.
            var kept = others.Select(i => input.oldAccessors[i]!["bufferView"]).Concat(images.Select(i => i!["bufferView"])).Where(v => v is not null).Select(v => v!.GetValue<int>()).ToHashSet();
            // Geometry accessors with no view contribute -1, which matches no view index.
            var dropped = geometry.Where(i => i >= 0).Select(i => input.oldAccessors[i]!["bufferView"]?.GetValue<int>() ?? -1).Where(v => !kept.Contains(v)).ToHashSet();
            var viewMap = new Dictionary<int, int>();
            long carried = 0;
            // Every view not dropped, including one nothing references, is copied byte for byte
            // into the new buffer; viewMap maps its old index to the new one.
            for (int v = 0; v < input.oldViews.Count; v++)
            {
                if (dropped.Contains(v)) continue;
                var view = input.oldViews[v]!;
                // Carried views must sit in the single embedded buffer and have no extensions.
                if ((view["buffer"]?.GetValue<int>() ?? 0) != 0 || view["extensions"] is not null) throw new UnsupportedGlbException();
                int offset = view["byteOffset"]?.GetValue<int>() ?? 0, length = view["byteLength"]!.GetValue<int>();
                // The end is computed in 64-bit arithmetic, so offset plus length cannot wrap past
                // int range before the check.
                if (offset < 0 || length < 0 || (long)offset + length > bin.Length) throw new InvalidDataException("GLB buffer view exceeds the binary chunk.");
                viewMap[v] = AddBufferView(bin.AsSpan(offset, length).ToArray(), view["target"]?.GetValue<int>(), ref state);
                // The stride is copied as is, since the copied bytes keep their original
                // interleaved layout.
                if (view["byteStride"] is { } stride) state.outputViews[viewMap[v]]!["byteStride"] = stride.DeepClone();
                // carried totals the bytes kept outside mesh geometry; the reason uses it to
                // explain a missed target.
                carried += length;
            }
            var accessorMap = new Dictionary<int, int>();
            // Non-geometry accessors keep their definitions, pointed at the remapped views;
            // accessorMap records each new index.
            foreach (int i in others)
            {
                var accessor = input.oldAccessors[i]!.DeepClone().AsObject();
                if (accessor["sparse"] is not null || accessor["extensions"] is not null) throw new UnsupportedGlbException();
                if (accessor["bufferView"] is { } view) accessor["bufferView"] = viewMap[view.GetValue<int>()];
                state.outputAccessors.Add(accessor); accessorMap[i] = state.outputAccessors.Count - 1;
            }
            // Images, skins and animation samplers are pointed at the new indices; a reference to
            // a geometry accessor or dropped view throws KeyNotFoundException, which the last
            // catch reports as invalid content.
            foreach (var image in images) if (image!["bufferView"] is { } view) image["bufferView"] = viewMap[view.GetValue<int>()];
            foreach (var skin in root["skins"]?.AsArray() ?? new JsonArray())
                if (skin!["inverseBindMatrices"] is { } matrices) skin["inverseBindMatrices"] = accessorMap[matrices.GetValue<int>()];
            foreach (var sampler in (root["animations"]?.AsArray() ?? new JsonArray()).SelectMany(x => x!["samplers"]!.AsArray()))
            {
                sampler!["input"] = accessorMap[sampler["input"]!.GetValue<int>()]; sampler["output"] = accessorMap[sampler["output"]!.GetValue<int>()];
            }

            // Writes the chosen elements of an accessor (all when `vertices` is null). Vertex
            // attributes are padded to 4-byte elements, which glTF requires.
            int Write(int id, int[]? vertices, int target, bool position = false)
            {
                // Read unpacks the whole accessor; with vertices given, only those elements are
                // copied, in that order.
                var data = Read(id, out var definition, out int size, ref state, ref input);
                if (position && (size != 12 || definition["componentType"]!.GetValue<int>() != 5126)) throw new UnsupportedGlbException();
                // For vertex attributes, a stride of size + 3 with the low two bits cleared rounds
                // each element up to a multiple of 4: a 3-byte VEC3 of bytes gets stride 4 and one
                // zero pad byte. Indices stay tightly packed.
                int count = vertices?.Length ?? data.Length / size, stride = target == 34962 ? size + 3 & ~3 : size;
                // An element total beyond int range throws OverflowException, reported by the last
                // catch as invalid content.
                var packed = new byte[checked(count * stride)];
                for (int i = 0; i < count; i++) data.AsSpan((vertices?[i] ?? i) * size, size).CopyTo(packed.AsSpan(i * stride));
                // Accessor appends the new view last, which is why the stride goes on
                // outputViews[^1].
                int result = Accessor(definition, packed, count, target, ref state, position);
                if (stride != size) state.outputViews[^1]!["byteStride"] = stride;
                return result;
            }
            // Points, lines and strips keep all their data; an accessor they share is written once.
            var copies = new Dictionary<int, int>();
            // Results are cached by original accessor id, so primitives sharing an accessor share
            // one new accessor.
            int Copy(JsonNode id, int target, bool position = false) =>
                copies.TryGetValue(id.GetValue<int>(), out int copy) ? copy : copies[id.GetValue<int>()] = Write(id.GetValue<int>(), null, target, position);
            // Non-triangle primitives are rewritten first, so their data precedes the simplified
            // geometry in the output buffer.
            foreach (var p in primitives.Where(p => !IsTriangles(p)))
            {
                p["attributes"] = new JsonObject(p["attributes"]!.AsObject().Select(x => KeyValuePair.Create(x.Key, (JsonNode?)Copy(x.Value!, 34962, x.Key == "POSITION"))));
                if (p["indices"] is { } ix) p["indices"] = Copy(ix, 34963);
            }

            // Lightweight accepts a larger deviation, relative to each primitive's extent.
            float limit = options.Quality == "Lightweight" ? 0.05f : 0.01f;
            // A triangle target caps the ratio: 200,000 triangles with TargetTriangles 50,000 and
            // ratio 0.5 give min(0.5, 0.25) = 0.25.
            double share = options.TargetTriangles > 0 && triangles > 0 ? Math.Min(ratio, (double)options.TargetTriangles / triangles) : ratio;
            // Each result holds the chosen indices, the simplifier's error, whether it stopped
            // above its goal (Short) and whether the original indices were kept (Kept).
            var results = new (uint[] Indices, float Error, bool Short, bool Kept)[parts.Count];
            // Run always starts from part k's original indices, so running it again replaces the
            // earlier result rather than simplifying it further.
            void Run(int k, double goalShare)
            {
                ct.ThrowIfCancellationRequested();
                var (p, indices, positions, pieces) = parts[k];
                int vertexCount = positions.Length / 3;
                // Float normals, texture coordinates and colours guide the simplifier, up to the 16
                // floats meshoptimizer takes.
                var guides = new List<(float[] Values, int Width, float Weight)>();
                foreach (var (name, id) in p["attributes"]!.AsObject())
                {
                    var data = Read(id!.GetValue<int>(), out var definition, out int size, ref state, ref input);
                    // Every attribute must have one element per position; a mismatch makes the
                    // file invalid.
                    if (data.Length / size != vertexCount) throw new InvalidDataException("GLB attributes of one primitive must have the same count.");
                    var values = MemoryMarshal.Cast<byte, float>(data).ToArray();
                    // A float attribute joins the guides only while the total width stays at most
                    // 16 and all its values are finite; normals weigh 0.5 and the others 0.25.
                    if ((name == "NORMAL" || name.StartsWith("TEXCOORD_") || name.StartsWith("COLOR_")) && definition["componentType"]!.GetValue<int>() == 5126
                        && guides.Sum(g => g.Width) + size / 4 <= 16 && values.All(float.IsFinite))
                        guides.Add((values, size / 4, name == "NORMAL" ? 0.5f : 0.25f));
                }
                // The guides are interleaved per vertex: a normal (3 floats) plus TEXCOORD_0 (2)
                // give rows of width 5, [nx, ny, nz, u, v], with weights [0.5, 0.5, 0.5, 0.25,
                // 0.25].
                int width = guides.Sum(g => g.Width), column = 0;
                var guide = new float[vertexCount * width];
                var weights = new float[width];
                foreach (var (values, w, weight) in guides)
                {
                    for (int v = 0; v < vertexCount; v++) values.AsSpan(v * w, w).CopyTo(guide.AsSpan(v * width + column));
                    weights.AsSpan(column, w).Fill(weight); column += w;
                }
                // The goal is a whole number of triangles in indices: 300 indices (100 triangles)
                // at share 0.25 give 25 triangles, a goal of 75.
                int goal = (int)(indices.Length / 3 * goalShare) * 3;
                var output = new uint[indices.Length];
                // Positions use a 12-byte stride and the guide rows width × 4 bytes; no vertices
                // are locked and no flags are set. The return value is the number of indices
                // written into output.
                int written = (int)Simplify(output, indices, (nuint)indices.Length, positions, (nuint)vertexCount, 12,
                    guide, (nuint)(width * 4), weights, (nuint)width, IntPtr.Zero, (nuint)goal, limit, 0, out float error);
                // If any original piece has no vertex left in the result, the original indices are
                // kept with error 0, so simplification never removes a whole part.
                var used = output.Take(written).ToHashSet();
                results[k] = pieces.All(c => c.Overlaps(used)) ? (output[..written], error, written > goal, false) : (indices, 0, written > goal, true);
            }
            for (int k = 0; k < parts.Count; k++) Run(k, share);
            // Primitives held back by the error limit or their parts leave the rest of the
            // triangle budget to those that reached their goal, which run once more with less.
            var open = Enumerable.Range(0, parts.Count).Where(k => !results[k].Short && !results[k].Kept).ToList();
            long openTriangles = open.Sum(k => (long)parts[k].Indices.Length / 3);
            // Redistribution happens only when a triangle target is set, the first run still
            // exceeds it, and some primitives are open.
            if (options.TargetTriangles > 0 && results.Sum(r => (long)r.Indices.Length / 3) > options.TargetTriangles && openTriangles > 0)
            {
                // held counts the triangles of primitives that cannot shrink further at this
                // limit.
                long held = results.Sum(r => (long)r.Indices.Length / 3) - open.Sum(k => (long)results[k].Indices.Length / 3);
                // The open primitives share what is left of the budget: target 50,000 with 30,000
                // held and 80,000 open original triangles gives 0.25, and a budget already spent
                // gives 0.
                share = Math.Max(0, (double)(options.TargetTriangles - held) / openTriangles);
                foreach (int k in open) Run(k, share);
            }
            // shortOfGoal excludes kept primitives, which also count as Short when their original
            // size is above the goal.
            int keptOriginal = results.Count(r => r.Kept), shortOfGoal = results.Count(r => r.Short && !r.Kept), uploadedTriangles = 0, uploadedComponents = 0;
            // With no triangle primitives, DefaultIfEmpty makes the maximum error 0.
            float maxError = results.Select(r => r.Error).DefaultIfEmpty().Max();
            for (int k = 0; k < parts.Count; k++)
            {
                var (p, _, positions, _) = parts[k];
                var final = results[k].Indices;
                int vertexCount = positions.Length / 3;
                // Only the vertices still referenced are written, in first-use order.
                var remap = new int[vertexCount];
                Array.Fill(remap, -1);
                var order = new List<int>();
                var compact = new uint[final.Length];
                // Example: final indices [5, 2, 5, 7] give order [5, 2, 7] and compact [0, 1, 0,
                // 2].
                for (int i = 0; i < final.Length; i++)
                {
                    ref int slot = ref remap[final[i]];
                    if (slot < 0) { slot = order.Count; order.Add((int)final[i]); }
                    compact[i] = (uint)slot;
                }
                var newAttributes = new JsonObject();
                // Each attribute is rewritten to just the vertices in order, so all of them stay
                // aligned with the compact indices.
                foreach (var (name, id) in p["attributes"]!.AsObject()) newAttributes[name] = Write(id!.GetValue<int>(), order.ToArray(), 34962, name == "POSITION");
                p["attributes"] = newAttributes;
                // 65535 is the restart value, so 16-bit indices fit up to 65535 vertices.
                bool small = order.Count < 65535;
                // The original index accessor is cloned so its other fields carry over; Accessor
                // then replaces its view, count, offset and bounds.
                var indexDefinition = input.oldAccessors[p["indices"]!.GetValue<int>()]!.DeepClone().AsObject();
                indexDefinition["componentType"] = small ? 5123 : 5125;
                var indexBytes = small
                    ? MemoryMarshal.AsBytes(compact.Select(i => (ushort)i).ToArray().AsSpan()).ToArray()
                    : MemoryMarshal.AsBytes(compact.AsSpan()).ToArray();
                p["indices"] = Accessor(indexDefinition, indexBytes, compact.Length, 34963, ref state);
                uploadedTriangles += compact.Length / 3;
                // Pieces are counted again on the final indices for the report.
                uploadedComponents += Components(final, positions).Count;
            }
            // Empty arrays are removed rather than written empty.
            if (state.outputViews.Count > 0) root["bufferViews"] = state.outputViews; else root.Remove("bufferViews");
            if (state.outputAccessors.Count > 0) root["accessors"] = state.outputAccessors; else root.Remove("accessors");
            // byteLength is the unpadded data length; WriteGlb pads the binary chunk to 4 bytes.
            buffers[0]!["byteLength"] = state.output.Length;
            var glb = WriteGlb(root, state.output.ToArray());
            // A result at least as large as the source is discarded, and the report still carries
            // the counts taken.
            if (glb.Length >= source.Length) return Unchanged("The rewritten GLB was not smaller, so it is published as exported.");
            // The reason names the first cause that applies: non-mesh data alone above a set
            // target, primitives kept whole, primitives stopped by the error limit, else all goals
            // met.
            string reason = carried >= target
                ? FormattableString.Invariant($"Images and other non-mesh data alone take {carried / 1_000_000.0:0.###} MB.")
                : keptOriginal > 0 ? $"{keptOriginal} of {parts.Count} primitives kept their original triangles because simplifying them would have removed a part."
                : shortOfGoal > 0
                ? FormattableString.Invariant($"The {options.Quality} error limit of {limit * 100:0.#}% of a primitive's size stopped {shortOfGoal} of {parts.Count} primitives short of their triangle goal.")
                : FormattableString.Invariant($"Every primitive reached its goal of {share * 100:0.#}% of its triangles.");
            return (glb, new GlbOptimizationReport(options.Quality, true, source.Length, glb.Length, triangles, uploadedTriangles,
                nodes, meshCount, primitiveCount, components, uploadedComponents, maxError, reason));
        }
        catch (UnsupportedGlbException)
        {
            // A skip reason takes precedence, since a skipped file is reported as skipped even
            // when it also uses unsupported features.
            return Unchanged(skip ?? "The GLB uses features the optimizer does not rewrite (such as compression, sparse accessors, "
                + "morph targets or external buffers), so it is published as exported.");
        }
        catch (Exception e) when (e is JsonException or NullReferenceException or InvalidOperationException or ArgumentException or FormatException or OverflowException or KeyNotFoundException)
        {
            // Missing or mistyped JSON fields and out-of-range references are malformed input.
            throw new InvalidDataException("Invalid GLB content.", e);
        }
    }

    /// <summary>
    /// Sums index counts divided by 3 over triangle primitives, using declared counts without
    /// reading data.
    /// </summary>
    private static int TotalTriangles(JsonObject root) =>
        root["meshes"]!.AsArray().Sum(mesh =>
            mesh!["primitives"]!.AsArray().Where(p => (p?["mode"]?.GetValue<int>() ?? 4) == 4)
                .Sum(p => root["accessors"]![p!["indices"]!.GetValue<int>()]!["count"]!.GetValue<int>() / 3));

    /// <summary>
    /// Marks content this optimizer does not rewrite; OptimizePass catches it and returns the
    /// source unchanged.
    /// </summary>
    private sealed class UnsupportedGlbException : Exception { }

    /// <summary>
    /// Binds meshoptimizer's attribute-aware simplifier; output must have room for indexCount
    /// indices, and error receives the deviation reached.
    /// </summary>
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
    /// Groups the referenced vertices into connected pieces with a union-find: vertices at
    /// identical positions are joined, as are the corners of each triangle. Two triangles split by
    /// a seam into separate vertices at the same spot therefore form one piece.
    /// </summary>
    private static List<HashSet<uint>> Components(uint[] indices, float[] positions)
    {
        int vertices = positions.Length / 3;
        var dsu = new int[vertices];
        Array.Copy(Enumerable.Range(0, vertices).ToArray(), dsu, vertices);
        // Find halves the path as it walks, pointing each visited entry at its grandparent to keep
        // later lookups short.
        int Find(int v) { while (dsu[v] != v) { dsu[v] = dsu[dsu[v]]; v = dsu[v]; } return v; }
        void Join(int a, int b) { a = Find(a); b = Find(b); if (a != b) dsu[b] = a; }
        var firstByPosition = new Dictionary<(float, float, float), int>();
        for (int v = 0; v < vertices; v++)
        {
            var key = (positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]);
            // Each later vertex at an exact position match joins the first vertex seen there.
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
        // Vertices no index references belong to no piece.
        return indices.Distinct().GroupBy(i => Find((int)i)).Select(g => g.ToHashSet()).ToList();
    }

    /// <summary>
    /// Reads a GLB made of a 12-byte header, a JSON chunk and a required binary chunk that ends
    /// exactly at the end of the file.
    /// </summary>
    private static (JsonObject Json, byte[] Bin) ReadGlb(byte[] bytes)
    {
        // 28 bytes covers the header and both chunk headers; the magic, version 2 and a declared
        // length equal to the array length are required.
        if (bytes.Length < 28 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x46546C67
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4)) != 2
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8)) != bytes.Length)
        {
            throw new InvalidDataException("Expected a complete GLB 2.0 export.");
        }
        // A chunk length above int range throws OverflowException, which OptimizePass reports as
        // invalid content.
        int jsonLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12)));
        // The JSON chunk needs at least 2 bytes and must leave room for the binary chunk's 8-byte
        // header.
        if (jsonLength < 2 || 20L + jsonLength + 8L > bytes.Length || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16)) != 0x4E4F534A)
        {
            throw new InvalidDataException("Invalid GLB JSON chunk.");
        }
        int binOffset = 20 + jsonLength;
        int binLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(binOffset)));
        if (binOffset + 8L + binLength != bytes.Length || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(binOffset + 4)) != 0x004E4942)
        {
            throw new InvalidDataException("Invalid GLB binary chunk.");
        }
        var json = JsonNode.Parse(bytes.AsSpan(20, jsonLength))!.AsObject();
        // The binary chunk is copied, so later writes never touch the source array.
        return (json, bytes.AsSpan(binOffset + 8, binLength).ToArray());
    }

    /// <summary>
    /// Writes a GLB header, then the JSON chunk padded with spaces and the binary chunk padded with
    /// zeros, each to a multiple of 4 bytes.
    /// </summary>
    private static byte[] WriteGlb(JsonObject root, byte[] bin)
    {
        var jsonBytes = Encoding.UTF8.GetBytes(root.ToJsonString());
        // Example: 101 JSON bytes round up to a 104-byte chunk, followed by 3 spaces.
        int jsonChunkLength = jsonBytes.Length + 3 & ~3;
        int binChunkLength = bin.Length + 3 & ~3;
        var glb = new byte[checked(28 + jsonChunkLength + binChunkLength)];
        using var stream = new MemoryStream(glb);
        using var writer = new BinaryWriter(stream);
        // The declared total is the full array length: 28 bytes of headers plus both padded
        // chunks.
        writer.Write(0x46546C67u); writer.Write(2u); writer.Write((uint)glb.Length);
        writer.Write((uint)jsonChunkLength); writer.Write(0x4E4F534Au); writer.Write(jsonBytes);
        while (stream.Position < 20 + jsonChunkLength) writer.Write((byte)0x20);
        // Pad bytes after the binary data are already zero because the array is freshly allocated.
        writer.Write((uint)binChunkLength); writer.Write(0x004E4942u); writer.Write(bin);
        return glb;
    }

    /// <summary>
    /// Holds the source binary chunk being read and the buffer, views and accessors being built
    /// during one pass; passed by ref to the helpers below.
    /// </summary>
    private struct OutputState
    {
    public byte[] bin; public MemoryStream output;
    public JsonArray outputViews; public JsonArray outputAccessors;
    }

    /// <summary>
    /// The source file's accessor and view arrays, read by index through Read.
    /// </summary>
    private struct Input
    {
    public JsonArray oldAccessors; public JsonArray oldViews;
    }

    /// <summary>
    /// Copies an accessor's elements out of the binary chunk into a tightly packed array and
    /// returns the element size in bytes. Sparse, extended or non-zero-buffer data throws
    /// UnsupportedGlbException; a missing bufferView throws NullReferenceException.
    /// </summary>
    private static byte[] Read(int id, out JsonObject definition, out int elementSize, ref OutputState state, ref Input input)
    {
        definition = input.oldAccessors[id]!.AsObject();
        if (definition["sparse"] is not null || definition["extensions"] is not null) throw new UnsupportedGlbException();
        int componentSize = definition["componentType"]!.GetValue<int>() switch
        { 5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4, _ => throw new UnsupportedGlbException() };
        int components = definition["type"]!.GetValue<string>() switch
        { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => throw new UnsupportedGlbException() };
        elementSize = componentSize * components;
        int count = definition["count"]!.GetValue<int>();
        var view = input.oldViews[definition["bufferView"]!.GetValue<int>()]!;
        if ((view["buffer"]?.GetValue<int>() ?? 0) != 0 || view["extensions"] is not null) throw new UnsupportedGlbException();
        int stride = view["byteStride"]?.GetValue<int>() ?? elementSize, offset = view["byteOffset"]?.GetValue<int>() ?? 0,
            accessorOffset = definition["byteOffset"]?.GetValue<int>() ?? 0, length = view["byteLength"]!.GetValue<int>();
        // The last element must end within the view: count 10, stride 16 and 12-byte elements need
        // accessorOffset + 9 × 16 + 12 to fit the view length.
        if (count < 0 || stride < elementSize || offset < 0 || accessorOffset < 0 || (long)offset + length > state.bin.Length || count > 0 && accessorOffset + (long)(count - 1) * stride + elementSize > length)
        {
            throw new InvalidDataException("GLB accessor exceeds its buffer view.");
        }
        var data = new byte[checked(count * elementSize)];
        // Each element is read at its stride and stored at elementSize spacing, dropping
        // interleaved neighbours.
        for (int i = 0; i < count; i++) state.bin.AsSpan(checked(offset + accessorOffset + i * stride), elementSize).CopyTo(data.AsSpan(i * elementSize));
        return data;
    }

    /// <summary>
    /// Appends bytes as a new view in buffer 0, first padding the output with zeros to a 4-byte
    /// boundary, and returns the new view index.
    /// </summary>
    private static int AddBufferView(byte[] bytes, int? target, ref OutputState state)
    {
        while (state.output.Length % 4 != 0) state.output.WriteByte(0);
        var view = new JsonObject { ["buffer"] = 0, ["byteOffset"] = checked((int)state.output.Position), ["byteLength"] = bytes.Length };
        if (target.HasValue) view["target"] = target.Value;
        state.outputViews.Add(view); state.output.Write(bytes); return state.outputViews.Count - 1;
    }

    /// <summary>
    /// Adds a new accessor that copies the original's fields but points at a fresh view holding
    /// bytes, with the given count.
    /// </summary>
    private static int Accessor(JsonObject original, byte[] bytes, int count, int? target, ref OutputState state, bool position = false)
    {
        var accessor = original.DeepClone().AsObject();
        // The new view holds the data from offset 0, and the old bounds no longer match the chosen
        // vertices, so both are dropped.
        accessor.Remove("byteOffset"); accessor.Remove("min"); accessor.Remove("max");
        accessor["bufferView"] = AddBufferView(bytes, target, ref state); accessor["count"] = count;
        // For positions, bounds are recomputed by reading bytes as packed 12-byte float triples.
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
        state.outputAccessors.Add(accessor); return state.outputAccessors.Count - 1;
    }
}
