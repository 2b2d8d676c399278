// Stand-in of the FentaZa API for local runs and tests; it is not the real service.
// Import profiles: main-item (configuration 2) and parts-list (configuration 3) publishing, item
// resolution, classification, and reading the first sheet of a BOM workbook (.xlsx).
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Row = System.Collections.Generic.Dictionary<string, string?>;

namespace FentaZa.ApiStub;

/// <summary>
/// Maps the import-profile routes: listing and reading profiles, resolving the main item by its
/// name column, classifying by the profile's target category alone, and publishing. For
/// configuration 2, publishing inserts the main item or bumps its version. For configuration 3, it
/// links each row to the named parent as a component with a quantity and unit, taking the rows from
/// ComponentRows or else from the first sheet of the uploaded workbook.
/// </summary>
public static class Imports
{
    private sealed record PublishBody(int ImportDefId, Row? Metadata, List<Row>? ComponentRows);
    private sealed record PreviewBody(Row? Metadata, int? ExistingCategoryId, List<Row>? Rows);
    private sealed record RowResult(int RowNumber, string? ExternalKey, string Action, int? EntityId, string? Error);

    private static bool IsName(string field) => field is "sys_Name" or "Name";
    private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The map whose metadata value names the main item (the parent, for a parts list).</summary>
    private static ImportMap? MainKey(ImportDef d) => d.Maps.Where(m => m.IsMainItem || d.Configuration == 2)
        .OrderByDescending(m => m.IsKey).FirstOrDefault(m => IsName(m.TargetField));
    private static ImportMap? ChildKey(ImportDef d) => d.Maps.Where(m => !m.IsMainItem && IsName(m.TargetField))
        .OrderByDescending(m => m.IsKey).FirstOrDefault();
    /// <summary>Plain classification: the profile's target category, else the item's own.</summary>
    private static int? Classify(ImportDef d, int? existing) => d.TargetCategoryId > 0 ? d.TargetCategoryId : existing;

    public static void Map(RouteGroupBuilder w, Store s)
    {
        ImportDef? Def(int id) => s.Seed.ImportDefs.FirstOrDefault(d => d.ImportDefId == id);

        w.MapGet("imports/defs", () => Api.Ok(s.Seed.ImportDefs.Select(d => new { d.ImportDefId, d.Name })));

        w.MapGet("imports/defs/{id:int}", (int id) => Def(id) is { } d
            ? Api.Ok(new { d.ImportDefId, d.Name, d.IsEnabled, d.Configuration, d.TargetCategoryId, settingsJson = d.SettingsText(), d.Maps, d.Automations })
            : Api.Fail(404, $"Import profile {id} not found."));

        w.MapPost("imports/defs/{id:int}/resolve-item", async (int id, HttpRequest r) =>
        {
            if (Def(id) is not { } d) return Api.Fail(404, $"Import profile {id} not found.");
            var metadata = await Api.Body<Row>(r);
            var name = MainKey(d) is { } key ? Api.Val(metadata, key.SourceColumn)?.Trim() ?? "" : "";
            lock (s.Gate) return Api.Ok(new { name, entityId = name.Length > 0 ? s.ByName(name)?.EntityId ?? 0 : 0 });
        });

        w.MapPost("imports/defs/{id:int}/classification-preview", async (int id, HttpRequest r) =>
        {
            if (Def(id) is not { } d) return Api.Fail(404, $"Import profile {id} not found.");
            var q = await Api.Body<PreviewBody>(r);
            // No classification rules live in the stand-in, so classification sets no properties.
            return Api.Ok(new { categoryId = Classify(d, q?.ExistingCategoryId), properties = Array.Empty<object>() });
        });

        w.MapPost("imports/defs/{id:int}/classify-components", async (int id, HttpRequest r) =>
        {
            if (Def(id) is not { } d) return Api.Fail(404, $"Import profile {id} not found.");
            if (ChildKey(d) is not { } key) return Api.Fail(400, $"Import profile '{d.Name}' has no component key.");
            var rows = (await Api.Body<PreviewBody>(r))?.Rows ?? [];
            lock (s.Gate)
                return Api.Ok(rows.Select((row, i) =>
                {
                    var name = Api.Val(row, key.SourceColumn)?.Trim();
                    if (string.IsNullOrEmpty(name) || s.ByName(name) is not { } e)
                        return new RowResult(i + 1, name, "Error", null, string.IsNullOrEmpty(name) ? $"'{key.SourceColumn}' is empty." : $"No item named '{name}'.");
                    var category = Classify(d, e.CategoryId);
                    if (category == e.CategoryId) return new RowResult(i + 1, name, "Unchanged", e.EntityId, null);
                    e.CategoryId = category;
                    s.Bump(e);
                    return new RowResult(i + 1, name, "Update", e.EntityId, null);
                }).ToList());
        });

        w.MapPost("imports/publish", async (HttpContext c, bool? updateLatestVersion) =>
        {
            var form = await Api.Form(c.Request);
            var q = Api.Parse<PublishBody>(form?["Request"]);
            if (q is null) return Api.Fail(400, "Send the import request as multipart part 'Request'.");
            if (Def(q.ImportDefId) is not { } d) return Api.Fail(404, $"Import profile {q.ImportDefId} not found.");
            if (!d.IsEnabled) return Api.Fail(400, $"Import profile '{d.Name}' is disabled.");
            var rows = q.ComponentRows is { Count: > 0 } given ? given : null;
            if (d.Configuration == 3 && rows is null && form!.Files.GetFile("File") is { } book)
            {
                await using var stream = book.OpenReadStream();
                rows = ReadFirstSheet(stream);
            }
            lock (s.Gate)
                return d.Configuration switch
                {
                    2 => Api.Ok(MainItem(s, d, q.Metadata, updateLatestVersion == true)),
                    3 => Api.Ok(PartsList(s, d, q.Metadata, rows, updateLatestVersion == true)),
                    _ => Api.Fail(400, $"Import profile '{d.Name}' has unsupported configuration {d.Configuration}."),
                };
        });
    }

    private static object Result(bool success, string message, int? mainId, string action, List<string> warnings, List<RowResult> rows) =>
        new { success, message, mainEntityId = mainId, mainItemAction = action, warnings, rowResults = rows };

    private static object MainItem(Store s, ImportDef d, Row? metadata, bool updateLatest)
    {
        var warnings = new List<string>();
        var key = MainKey(d);
        var name = key is null ? null : Api.Val(metadata, key.SourceColumn)?.Trim();
        if (string.IsNullOrEmpty(name))
            return Result(false, key is null ? $"Import profile '{d.Name}' maps nothing to sys_Name."
                : $"The main item key '{key.SourceColumn}' is missing from the metadata.", null, "Error", warnings, []);
        var (e, action) = Upsert(s, d, name, metadata!, d.Maps.Where(m => m.IsMainItem || d.Configuration == 2), updateLatest, warnings);
        return Result(true, $"{action} {e.Name}.", e.EntityId, action, warnings, []);
    }

    private static object PartsList(Store s, ImportDef d, Row? metadata, List<Row>? rows, bool updateLatest)
    {
        var warnings = new List<string>();
        var results = new List<RowResult>();
        var parentName = MainKey(d) is { } pk ? Api.Val(metadata, pk.SourceColumn)?.Trim() : null;
        if (string.IsNullOrEmpty(parentName))
            return Result(false, "The metadata does not name the parent item.", null, "Error", warnings, results);
        if (s.ByName(parentName) is not { } parent)
            return Result(false, $"No parent item named '{parentName}'.", null, "Error", warnings, results);
        if (ChildKey(d) is not { } key)
            return Result(false, $"Import profile '{d.Name}' has no component key.", parent.EntityId, "Error", warnings, results);
        if (rows is null || rows.Count == 0)
            return Result(false, "No parts-list rows: send ComponentRows or the BOM workbook.", parent.EntityId, "Error", warnings, results);
        var childMaps = d.Maps.Where(m => !m.IsMainItem).ToList();
        var qtyMap = childMaps.FirstOrDefault(m => Is(m.TargetType, "LinkField") && Is(m.TargetField, "Qty"));
        var unitMap = childMaps.FirstOrDefault(m => Is(m.TargetType, "LinkField") && m.TargetField is "UoqSymbol" or "Unit" or "Uoq");
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var name = Api.Val(row, key.SourceColumn)?.Trim();
            RowResult Error(string text) => new(i + 1, name, "Error", null, text);
            if (string.IsNullOrEmpty(name)) { results.Add(Error($"Row {i + 1}: '{key.SourceColumn}' is empty.")); continue; }
            if (Is(name, parent.Name)) { results.Add(Error($"Row {i + 1}: '{name}' cannot be a component of itself.")); continue; }
            var qtyText = qtyMap is null ? null : Api.Val(row, qtyMap.SourceColumn);
            decimal qty = 1;
            var unit = "";
            if (!string.IsNullOrWhiteSpace(qtyText))
            {
                var m = Regex.Match(qtyText, @"^\s*(\d+(?:[.,]\d+)?)\s*(.*?)\s*$");
                if (!m.Success) { results.Add(Error($"Row {i + 1}: quantity '{qtyText}' is not a number.")); continue; }
                qty = decimal.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
                unit = m.Groups[2].Value;
            }
            if (unitMap is not null && Api.Val(row, unitMap.SourceColumn) is { } u && !string.IsNullOrWhiteSpace(u)) unit = u.Trim();
            var (child, action) = Upsert(s, d, name, row, childMaps, updateLatest, warnings);
            var link = parent.Uses.FirstOrDefault(l => l.ChildEntityId == child.EntityId);
            if (link is null) parent.Uses.Add(link = new Link { ChildEntityId = child.EntityId });
            link.Qty = qty;
            link.Unit = unit;
            results.Add(new RowResult(i + 1, name, action, child.EntityId, null));
        }
        var errors = results.Count(r => r.Action == "Error");
        return Result(errors == 0,
            $"{results.Count(r => r.Action == "Insert")} inserted, {results.Count(r => r.Action == "Update")} updated, {errors} errors.",
            parent.EntityId, "Matched", warnings, results);
    }

    /// <summary>Inserts the item of that name, or updates it as its next version (in place with updateLatest).</summary>
    private static (Entity, string) Upsert(Store s, ImportDef d, string name, Row values, IEnumerable<ImportMap> maps, bool updateLatest, List<string> warnings)
    {
        var e = s.ByName(name);
        var action = e is null ? "Insert" : "Update";
        if (e is null) e = s.NewEntity(name, Classify(d, null));
        else
        {
            e.CategoryId = Classify(d, e.CategoryId);
            if (!updateLatest) s.Bump(e);
        }
        foreach (var m in maps)
        {
            if (Api.Val(values, m.SourceColumn) is not { } v) continue;
            if (Is(m.TargetType, "Field") && m.TargetField == "sys_Revision") e.Revision = v;
            else if (Is(m.TargetType, "Property") && m.PropertyDefId is int p)
            {
                if (s.Assigned(e.CategoryId, p)) e.CustomProperties[p] = v;
                else warnings.Add($"{e.Name}: property {p} ('{m.SourceColumn}') is not assigned to category {e.CategoryId}; not stored.");
            }
        }
        return (e, action);
    }

    /// <summary>The first sheet of a workbook as rows keyed by the first row's headers; blank rows are left out.</summary>
    public static List<Row> ReadFirstSheet(Stream xlsx)
    {
        XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var zip = new ZipArchive(xlsx, ZipArchiveMode.Read);
        XDocument Load(string path)
        {
            using var part = (zip.GetEntry(path) ?? throw new InvalidDataException($"The workbook has no {path}.")).Open();
            return XDocument.Load(part);
        }
        var sheet = Load("xl/workbook.xml").Descendants(x + "sheet").FirstOrDefault() ?? throw new InvalidDataException("The workbook has no sheet.");
        var relId = (string?)sheet.Attribute(r + "id");
        var target = Load("xl/_rels/workbook.xml.rels").Root!.Elements().First(e => (string?)e.Attribute("Id") == relId).Attribute("Target")!.Value;
        var shared = zip.GetEntry("xl/sharedStrings.xml") is null ? [] : Load("xl/sharedStrings.xml").Root!.Elements(x + "si")
            .Select(si => string.Concat(si.Descendants(x + "t").Where(t => t.Parent?.Name != x + "rPh").Select(t => t.Value))).ToList();
        List<string> headers = [];
        var rows = new List<Row>();
        foreach (var rowElement in Load(target.StartsWith('/') ? target[1..] : "xl/" + target).Descendants(x + "row"))
        {
            var cells = new SortedDictionary<int, string>();
            var next = 0;
            foreach (var c in rowElement.Elements(x + "c"))
            {
                var col = (string?)c.Attribute("r") is { } reference
                    ? reference.TakeWhile(char.IsLetter).Aggregate(0, (n, ch) => n * 26 + char.ToUpperInvariant(ch) - 'A' + 1) - 1 : next;
                next = col + 1;
                var v = (string?)c.Element(x + "v");
                cells[col] = (string?)c.Attribute("t") switch
                {
                    "s" => shared[int.Parse(v!, CultureInfo.InvariantCulture)],
                    "inlineStr" => string.Concat(c.Descendants(x + "t").Select(t => t.Value)),
                    _ => v ?? "",
                };
            }
            if (cells.Values.All(string.IsNullOrWhiteSpace)) continue;
            if (headers.Count == 0) { headers = Enumerable.Range(0, cells.Keys.Max() + 1).Select(i => cells.GetValueOrDefault(i, "").Trim()).ToList(); continue; }
            var row = new Row(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Count; i++)
                if (headers[i].Length > 0) row[headers[i]] = cells.GetValueOrDefault(i, "");
            rows.Add(row);
        }
        return rows;
    }
}
