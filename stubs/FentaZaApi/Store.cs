// Stand-in of the FentaZa API for local runs and tests; it is not the real service.
// The in-memory state: the seed data file, entities, stored files and the tokens this stand-in issues.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FentaZa.ApiStub;

public sealed class Seed
{
    public Workspace Workspace = new();
    public List<User> Users = new();
    public List<ApiKey> ApiKeys = new();
    public List<Category> Categories = new();
    public List<ImportDef> ImportDefs = new();
    public List<Entity> Entities = new();
    public List<SeedFile> StoredFiles = new();
}

public sealed class Workspace { public int WorkspaceId; public string Slug = ""; public string Name = ""; }

public sealed class User
{
    public int UserId; public string Email = ""; public string? Password; public bool IsMember;
    public List<string> ExternalProviders = new();
    public Dictionary<string, string> Settings = new();
}

public sealed class ApiKey { public string ClientId = ""; public string ClientSecret = ""; public int WorkspaceId; }
public sealed class Category { public int CategoryId; public string Name = ""; public List<PropertyDef> Properties = new(); }
public sealed class PropertyDef { public int PropertyDefId; public string Name = ""; public int DataTypeId; }

public sealed class ImportDef
{
    public int ImportDefId; public string Name = ""; public bool IsEnabled = true;
    public int Configuration; public int TargetCategoryId;
    /// <summary>A JSON text, or in the seed also a plain object; always answered as text.</summary>
    public JsonNode? SettingsJson;
    public List<ImportMap> Maps = new();
    public List<Automation> Automations = new();
    public string? SettingsText() => SettingsJson is JsonValue v && v.TryGetValue<string>(out var s) ? s : SettingsJson?.ToJsonString();
}

public sealed class ImportMap
{
    public string SourceColumn = ""; public string SourceType = "Metadata"; public string TargetType = "Field";
    public string TargetField = ""; public int? PropertyDefId; public bool IsMainItem; public bool IsKey;
}

public sealed class Automation { public string Trigger = ""; public bool IsEnabled; }

public sealed class Entity
{
    public int EntityId; public int EntityVerId; public string Name = ""; public string Revision = "";
    public int? CategoryId; public int? StoredFileId;
    public Dictionary<int, string?> CustomProperties = new();
    public List<Link> Uses = new();
    public List<int> Versions = new();
    public Dictionary<string, int> Assets = new();
}

public sealed class Link { public int ChildEntityId; public decimal? Qty; public string? Unit; }

public sealed class SeedFile
{
    public int StoredFileId; public string FileName = ""; public string? Text; public string? Base64;
    public string? CheckedOutBy; public string? Machine;
}

public sealed class StoredFile
{
    public int Id; public string FileName = ""; public byte[] Bytes = [];
    public int? EntityId; public string Purpose = "Document";
    /// <summary>The next version of this file, set by a check-in or a new upload.</summary>
    public int? NextId;
    public int? CheckedOutBy; public string? Machine;
    public DateTime? LastModifiedUtc, CreatedUtc;
}

public sealed record Caller(User User, int? DelegateWorkspace);

public sealed class Store
{
    public readonly object Gate = new();
    public readonly Seed Seed;
    public readonly TimeSpan TokenLifetime;
    public readonly Dictionary<int, Entity> Entities = new();
    public readonly Dictionary<int, StoredFile> Files = new();
    private readonly Func<string> _baseUrl;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, (int User, int? Workspace)> _refresh = new();
    private readonly Dictionary<string, int> _codes = new();
    private int _nextEntity, _nextVersion, _nextFile;

    public Store(string seedPath, TimeSpan tokenLifetime, Func<string> baseUrl)
    {
        Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), Api.Json)
            ?? throw new InvalidDataException("The seed file is empty.");
        TokenLifetime = tokenLifetime;
        _baseUrl = baseUrl;
        _nextVersion = Seed.Entities.Select(e => e.EntityVerId).Append(5000).Max();
        foreach (var e in Seed.Entities)
        {
            if (e.EntityVerId <= 0) e.EntityVerId = ++_nextVersion;
            e.Versions.Add(e.EntityVerId);
            Entities[e.EntityId] = e;
        }
        _nextEntity = Entities.Keys.Append(1000).Max();
        foreach (var f in Seed.StoredFiles)
            Files[f.StoredFileId] = new StoredFile
            {
                Id = f.StoredFileId, FileName = f.FileName, Machine = f.Machine,
                Bytes = f.Base64 is not null ? Convert.FromBase64String(f.Base64) : Encoding.UTF8.GetBytes(f.Text ?? ""),
                EntityId = Entities.Values.FirstOrDefault(e => e.StoredFileId == f.StoredFileId)?.EntityId,
                CheckedOutBy = f.CheckedOutBy is null ? null : UserByEmail(f.CheckedOutBy)?.UserId,
            };
        _nextFile = Files.Keys.Append(100).Max();
    }

    public Workspace Ws => Seed.Workspace;
    public object WorkspaceDto() => new { Ws.WorkspaceId, Ws.Slug, Ws.Name, tenantApiBaseUrl = _baseUrl().TrimEnd('/') };
    public User? UserByEmail(string? email) =>
        Seed.Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
    public string UserName(int id) => Seed.Users.FirstOrDefault(u => u.UserId == id)?.Email ?? $"user {id}";
    public ApiKey? Key(string? id, string? secret) =>
        Seed.ApiKeys.FirstOrDefault(k => k.ClientId == id?.Trim() && k.ClientSecret == secret);

    // ── entities and files ──────────────────────────────────────────────────

    public Entity? ByName(string name) => Entities.Values.OrderBy(e => e.EntityId)
        .FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
    public Entity? ParentOf(Entity child) => Entities.Values.OrderBy(e => e.EntityId)
        .FirstOrDefault(e => e.Uses.Any(l => l.ChildEntityId == child.EntityId));
    public Category? CategoryOf(int? id) => Seed.Categories.FirstOrDefault(c => c.CategoryId == id);
    public PropertyDef? Property(int id) =>
        Seed.Categories.SelectMany(c => c.Properties).FirstOrDefault(p => p.PropertyDefId == id);
    public bool Assigned(int? categoryId, int propertyDefId) =>
        CategoryOf(categoryId)?.Properties.Any(p => p.PropertyDefId == propertyDefId) == true;

    public Entity NewEntity(string name, int? categoryId)
    {
        var e = new Entity { EntityId = ++_nextEntity, Name = name, CategoryId = categoryId };
        Bump(e);
        Entities[e.EntityId] = e;
        return e;
    }

    /// <summary>Gives the entity its next version id.</summary>
    public void Bump(Entity e) { e.EntityVerId = ++_nextVersion; e.Versions.Add(e.EntityVerId); }

    public StoredFile AddFile(string name, byte[] bytes, int? entityId, string purpose)
    {
        var f = new StoredFile { Id = ++_nextFile, FileName = name, Bytes = bytes, EntityId = entityId, Purpose = purpose };
        Files[f.Id] = f;
        return f;
    }

    /// <summary>Any id of a file's version chain leads to its latest version.</summary>
    public StoredFile Latest(StoredFile f) { while (f.NextId is int n) f = Files[n]; return f; }

    /// <summary>Stores bytes as the next version of a document's file and gives the document a new version.</summary>
    public StoredFile NewDocumentVersion(Entity doc, string name, byte[] bytes)
    {
        var f = AddFile(name, bytes, doc.EntityId, "Document");
        if (doc.StoredFileId is int old && Files.TryGetValue(old, out var prev)) Latest(prev).NextId = f.Id;
        doc.StoredFileId = f.Id;
        Bump(doc);
        return f;
    }

    public object Definition(Entity e) => new
    {
        e.EntityId, e.EntityVerId, e.Name, e.Revision, e.CategoryId, e.StoredFileId,
        customProperties = e.CustomProperties.OrderBy(p => p.Key).Select(p => new { propertyDefId = p.Key, value = p.Value }),
    };

    // ── tokens ──────────────────────────────────────────────────────────────

    public object Issue(User u, int? delegateWorkspace)
    {
        var exp = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["sub"] = u.UserId.ToString(), ["email"] = u.Email, ["jti"] = Guid.NewGuid().ToString("N"),
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["exp"] = exp,
        };
        if (delegateWorkspace is int w) payload["fentaza_delegate_workspace"] = w.ToString();
        var unsigned = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var token = unsigned + "." + B64(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(unsigned)));
        var refresh = B64(RandomNumberGenerator.GetBytes(32));
        lock (Gate) _refresh[refresh] = (u.UserId, delegateWorkspace);
        return new { token, refreshToken = refresh, expiration = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime };
    }

    /// <summary>The refresh token is spent whether or not the exchange succeeds.</summary>
    public object? Refresh(string? accessToken, string? refreshToken)
    {
        (int User, int? Workspace) entry;
        lock (Gate) if (refreshToken is null || !_refresh.Remove(refreshToken, out entry)) return null;
        if (!string.IsNullOrEmpty(accessToken) && Read(accessToken, checkExpiry: false) is { } old && old.User.UserId != entry.User)
            return null;
        var user = Seed.Users.FirstOrDefault(u => u.UserId == entry.User);
        return user is null ? null : Issue(user, entry.Workspace);
    }

    public string NewCode(User u) { var c = B64(RandomNumberGenerator.GetBytes(24)); lock (Gate) _codes[c] = u.UserId; return c; }
    public User? SpendCode(string? code)
    {
        lock (Gate) return code is not null && _codes.Remove(code, out var id) ? Seed.Users.FirstOrDefault(u => u.UserId == id) : null;
    }

    /// <summary>The caller of a request with a valid, unexpired bearer token this stand-in signed.</summary>
    public Caller? Caller(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Read(header[7..].Trim(), checkExpiry: true) : null;
    }

    public Caller? Read(string jwt, bool checkExpiry)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3) return null;
            var expected = HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, Unb64(parts[2]))) return null;
            var payload = JsonNode.Parse(Unb64(parts[1]))!;
            if (checkExpiry && payload["exp"]!.GetValue<long>() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            var user = Seed.Users.FirstOrDefault(u => u.UserId.ToString() == payload["sub"]?.GetValue<string>());
            var ws = payload["fentaza_delegate_workspace"]?.GetValue<string>();
            return user is null ? null : new Caller(user, ws is null ? null : int.Parse(ws));
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] Unb64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
