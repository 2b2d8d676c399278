// Stand-in of the FentaZa API for local runs and tests; it is not the real service.
// Workspace calls {base}/api/wid/{workspaceId}/...: documents, entities, categories and imports.
namespace FentaZa.ApiStub;

public static class WorkspaceApi
{
    private static Caller Me(HttpContext c) => (Caller)c.Items["caller"]!;
    private static IResult Missing(string what, int id) => Api.Fail(404, $"{what} {id} not found.");

    public static void Map(WebApplication app, Store s)
    {
        var w = app.MapGroup("/api/wid/{wid:int}").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            if (s.Caller(http.Request) is not { } caller) return Api.Fail(401, "A valid bearer token is required.");
            var wid = int.Parse(http.Request.RouteValues["wid"]!.ToString()!);
            if (wid != s.Ws.WorkspaceId) return Api.Fail(404, $"Workspace {wid} not found.");
            if (!caller.User.IsMember || caller.DelegateWorkspace is int d && d != wid)
                return Api.Fail(403, $"{caller.User.Email} has no access to workspace {wid}.");
            http.Items["caller"] = caller;
            return await next(context);
        });

        // ── documents: checkout, check-in, content ─────────────────────────
        w.MapPost("documents/stored-files/{id:int}/checkout", async (int id, HttpContext c) =>
        {
            var machine = (await Api.Body<MachineBody>(c.Request))?.Machine;
            var me = Me(c).User;
            lock (s.Gate)
            {
                if (!s.Files.TryGetValue(id, out var f)) return Missing("Stored file", id);
                f = s.Latest(f);
                if (f.CheckedOutBy is int holder && holder != me.UserId)
                    return Api.Fail(409, $"{f.FileName} is checked out by {s.UserName(holder)}{(f.Machine is null ? "" : " on " + f.Machine)}.");
                f.CheckedOutBy = me.UserId;
                f.Machine = machine;
                return Api.Ok(new { storedFileId = f.Id, checkedOutBy = me.Email, machine });
            }
        });

        w.MapPost("documents/stored-files/{id:int}/checkin", async (int id, HttpContext c) =>
        {
            var form = await Api.Form(c.Request);
            var bytes = await Api.Bytes(form?.Files.GetFile("File"));
            if (form is null || bytes is null) return Api.Fail(400, "Send the file as multipart part 'File'.");
            var me = Me(c).User;
            lock (s.Gate)
            {
                if (!s.Files.TryGetValue(id, out var f)) return Missing("Stored file", id);
                f = s.Latest(f);
                if (f.CheckedOutBy != me.UserId)
                    return Api.Fail(409, f.CheckedOutBy is int holder
                        ? $"{f.FileName} is checked out by {s.UserName(holder)}, not by you."
                        : $"{f.FileName} is not checked out to you.");
                var doc = f.EntityId is int eid && s.Entities.TryGetValue(eid, out var e) && e.StoredFileId == f.Id ? e : null;
                StoredFile next;
                if (doc is not null) next = s.NewDocumentVersion(doc, f.FileName, bytes);
                else { next = s.AddFile(f.FileName, bytes, f.EntityId, f.Purpose); f.NextId = next.Id; }
                f.CheckedOutBy = null;
                f.Machine = null;
                next.LastModifiedUtc = DateTime.TryParse(form["FileLastModifiedUtc"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var m) ? m : null;
                next.CreatedUtc = DateTime.TryParse(form["FileCreatedUtc"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var cr) ? cr : null;
                var owner = f.EntityId is int o && s.Entities.TryGetValue(o, out var oe) ? oe : null;
                return Api.Ok(new { entityId = owner?.EntityId ?? 0, entityVerId = owner?.EntityVerId ?? 0, storedFileId = next.Id });
            }
        });

        w.MapPost("documents/stored-files/{id:int}/undo-checkout", (int id, HttpContext c) =>
        {
            var me = Me(c).User;
            lock (s.Gate)
            {
                if (!s.Files.TryGetValue(id, out var f)) return Missing("Stored file", id);
                f = s.Latest(f);
                if (f.CheckedOutBy is int holder && holder != me.UserId)
                    return Api.Fail(409, $"{f.FileName} is checked out by {s.UserName(holder)}.");
                f.CheckedOutBy = null;
                f.Machine = null;
                return Api.Ok(new { storedFileId = f.Id });
            }
        });

        w.MapGet("documents/stored-files/{id:int}/content", (int id) =>
        {
            lock (s.Gate)
            {
                if (!s.Files.TryGetValue(id, out var f)) return Missing("Stored file", id);
                f = s.Latest(f);
                return Results.File(f.Bytes, "application/octet-stream", f.FileName);
            }
        });

        // ── documents: uploads onto entities ───────────────────────────────
        w.MapPost("documents/entities/{id:int}/inventor-thumbnail", async (int id, HttpContext c) =>
        {
            var form = await Api.Form(c.Request);
            var file = form?.Files.GetFile("File");
            var png = await Api.Bytes(file);
            if (form is null || png is null || !int.TryParse(form["PropertyDefId"], out var pid))
                return Api.Fail(400, "Send PropertyDefId, EntityVerId, Target and File as multipart parts.");
            int.TryParse(form["EntityVerId"], out var ver);
            lock (s.Gate)
            {
                if (!s.Entities.TryGetValue(id, out var e)) return Missing("Entity", id);
                if (ver > 0 && !e.Versions.Contains(ver)) return Api.Fail(404, $"Version {ver} of entity {id} not found.");
                if (s.Property(pid) is not { DataTypeId: 130 }) return Api.Fail(400, $"Property {pid} is not a thumbnail property.");
                Entity? target;
                switch (form["Target"].ToString())
                {
                    case "Self" or "Revision" or "Version" or "": target = e; break;
                    case "LinkedDefinition": target = s.ParentOf(e); break;
                    default: return Api.Fail(400, $"Unknown thumbnail target '{form["Target"]}'.");
                }
                if (target is null || !s.Assigned(target.CategoryId, pid))
                    return Api.Ok(new { targetEntityId = target?.EntityId ?? 0, storedFileId = (int?)null, written = false, skipped = true });
                var f = s.AddFile(file!.FileName, png, target.EntityId, "Thumbnail");
                target.CustomProperties[pid] = f.Id.ToString();
                return Api.Ok(new { targetEntityId = target.EntityId, storedFileId = (int?)f.Id, written = true, skipped = false });
            }
        });

        w.MapPost("documents/entities/{id:int}/assets/{purpose}", async (int id, string purpose, int? entityVerId, HttpContext c) =>
        {
            var file = (await Api.Form(c.Request))?.Files.GetFile("File");
            var bytes = await Api.Bytes(file);
            if (bytes is null) return Api.Fail(400, "Send the asset as multipart part 'File'.");
            lock (s.Gate)
            {
                if (!s.Entities.TryGetValue(id, out var e)) return Missing("Entity", id);
                if (entityVerId is > 0 && !e.Versions.Contains(entityVerId.Value))
                    return Api.Fail(404, $"Version {entityVerId} of entity {id} not found.");
                var f = s.AddFile(file!.FileName, bytes, e.EntityId, purpose);
                e.Assets[purpose] = f.Id;
                return Api.Ok(f.Id);
            }
        });

        w.MapPost("documents/upload-file-to-document", async (HttpContext c) =>
        {
            var form = await Api.Form(c.Request);
            var file = form?.Files.GetFile("File");
            var bytes = await Api.Bytes(file);
            if (form is null || bytes is null || !int.TryParse(form["DocumentEntityId"], out var id))
                return Api.Fail(400, "Send DocumentEntityId and File as multipart parts.");
            lock (s.Gate)
            {
                if (!s.Entities.TryGetValue(id, out var e)) return Missing("Entity", id);
                var f = s.NewDocumentVersion(e, Path.GetFileName(file!.FileName), bytes);
                return Api.Ok(new { e.EntityId, e.EntityVerId, storedFileId = f.Id });
            }
        });

        w.MapPost("documents/publish-drawing", async (HttpContext c) =>
        {
            var form = await Api.Form(c.Request);
            var file = form?.Files.GetFile("file");
            var bytes = await Api.Bytes(file);
            if (form is null || bytes is null || !int.TryParse(form["parentEntityId"], out var parentId))
                return Api.Fail(400, "Send parentEntityId and file as multipart parts.");
            var name = Path.GetFileName(file!.FileName);
            lock (s.Gate)
            {
                if (!s.Entities.TryGetValue(parentId, out var parent))
                    return Api.Ok(new { success = false, documentEntityId = (int?)null, error = $"Parent entity {parentId} not found." });
                var doc = parent.Uses.Select(l => s.Entities.GetValueOrDefault(l.ChildEntityId))
                    .FirstOrDefault(d => d?.StoredFileId is not null && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                if (doc is null)
                {
                    doc = s.NewEntity(name, null);
                    parent.Uses.Add(new Link { ChildEntityId = doc.EntityId, Qty = 1 });
                }
                s.NewDocumentVersion(doc, name, bytes);
                return Api.Ok(new { success = true, documentEntityId = (int?)doc.EntityId, error = (string?)null });
            }
        });

        // ── entities and categories ────────────────────────────────────────
        w.MapGet("entities/definitions/{id:int}", (int id) =>
        {
            lock (s.Gate) return s.Entities.TryGetValue(id, out var e) ? Api.Ok(s.Definition(e)) : Missing("Entity", id);
        });

        w.MapPost("entities/definitions/search", async (HttpContext c) =>
        {
            var q = await Api.Body<SearchBody>(c.Request) ?? new SearchBody(null, null, null, null);
            lock (s.Gate)
            {
                IEnumerable<Entity> rows = s.Entities.Values;
                if (!string.IsNullOrWhiteSpace(q.Query))
                    rows = rows.Where(e => e.Name.Contains(q.Query.Trim(), StringComparison.OrdinalIgnoreCase));
                foreach (var f in q.Filters ?? [])
                {
                    if (!string.Equals(f.Field, "Name", StringComparison.OrdinalIgnoreCase))
                        return Api.Fail(400, $"Unsupported filter field '{f.Field}'.");
                    var v = f.Value1 ?? "";
                    var cmp = f.IgnoreCase == false ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    Func<Entity, bool>? test = f.Op?.ToLowerInvariant() switch
                    {
                        "equals" or "eq" => e => string.Equals(e.Name, v, cmp),
                        "contains" => e => e.Name.Contains(v, cmp),
                        "startswith" => e => e.Name.StartsWith(v, cmp),
                        _ => null,
                    };
                    if (test is null) return Api.Fail(400, $"Unsupported filter operator '{f.Op}'.");
                    rows = rows.Where(test);
                }
                var all = rows.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.EntityId).ToList();
                int size = Math.Clamp(q.PageSize ?? 50, 1, 1000), page = Math.Max(1, q.PageNumber ?? 1);
                return Api.Ok(new
                {
                    total = all.Count,
                    rows = all.Skip((page - 1) * size).Take(size).Select(e => new
                    {
                        e.EntityId, e.EntityVerId,
                        properties = new Dictionary<string, object?> { ["Name"] = e.Name, ["Revision"] = e.Revision },
                    }).ToList(),
                });
            }
        });

        w.MapPut("entities/{id:int}/revision", async (int id, HttpContext c) =>
        {
            var q = await Api.Body<RevisionBody>(c.Request);
            if (q?.Revision is null) return Api.Fail(400, "Revision is required.");
            lock (s.Gate)
            {
                if (!s.Entities.TryGetValue(id, out var e)) return Missing("Entity", id);
                if (q.ExpectedEntityVerId is int v && v != e.EntityVerId)
                    return Api.Fail(409, $"Entity {id} changed: expected version {v}, the current one is {e.EntityVerId}.");
                if (q.ExpectedRevision is not null && q.ExpectedRevision != e.Revision)
                    return Api.Fail(409, $"Entity {id} changed: expected revision '{q.ExpectedRevision}', the current one is '{e.Revision}'.");
                e.Revision = q.Revision;
                s.Bump(e);
                return Api.Ok(s.Definition(e));
            }
        });

        w.MapGet("entities/{id:int}/uses", (int id) =>
        {
            lock (s.Gate)
            {
                if (!s.Entities.TryGetValue(id, out var e)) return Missing("Entity", id);
                return Api.Ok(new
                {
                    rows = e.Uses.Select(l => (Link: l, Child: s.Entities.GetValueOrDefault(l.ChildEntityId))).Where(x => x.Child is not null)
                        .Select(x => new
                        {
                            linkChildEntityId = x.Link.ChildEntityId, entityVerId = x.Child!.EntityVerId,
                            definitionName = x.Child.Name, name = x.Child.Name, qty = x.Link.Qty,
                            properties = new Dictionary<string, object?> { ["UoqSymbol"] = x.Link.Unit },
                        }).ToList(),
                });
            }
        });

        w.MapGet("categories/{id:int}/assigned-properties", (int id) =>
            s.CategoryOf(id) is { } cat
                ? Api.Ok(cat.Properties.Select(p => new { p.PropertyDefId, p.Name, p.DataTypeId }))
                : Missing("Category", id));

        Imports.Map(w, s);
    }

    private sealed record MachineBody(string? Machine);
    private sealed record RevisionBody(string? Revision, int? ExpectedEntityVerId, string? ExpectedRevision);
    private sealed record SearchBody(string? Query, int? PageNumber, int? PageSize, List<FilterBody>? Filters);
    private sealed record FilterBody(string? Field, string? Op, string? Value1, bool? IgnoreCase);
}
