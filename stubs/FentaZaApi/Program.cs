// Stand-in of the FentaZa API for local runs and tests; it is not the real service.
// Entry point, the envelope helpers and the Core calls (auth, workspaces, user settings).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FentaZa.ApiStub;

public static class FentaZaApiStub
{
    /// <summary>dotnet run -- --urls http://127.0.0.1:PORT [--seed PATH] [--TokenLifetime SECONDS]</summary>
    public static async Task Main(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        var app = await StartAsync(
            config["urls"] ?? "http://127.0.0.1:5080",
            config["seed"],
            double.TryParse(config["TokenLifetime"], out var seconds) ? TimeSpan.FromSeconds(seconds) : null);
        Console.WriteLine("FentaZa API stand-in listening on " + string.Join(", ", app.Urls));
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Starts the stand-in on <paramref name="url"/> (port 0 picks a free one; read app.Urls) and returns the
    /// started app. <paramref name="tokenLifetime"/> is how long issued access tokens live (default one hour).
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url, string? seedPath = null, TimeSpan? tokenLifetime = null)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new Store(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"),
            tokenLifetime ?? TimeSpan.FromHours(1), () => app.Urls.First());

        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                await Api.Fail(ex is BadHttpRequestException or InvalidDataException ? 400 : 500, ex.Message).ExecuteAsync(context);
            }
        });
        MapCore(app, store);
        WorkspaceApi.Map(app, store);
        app.MapFallback(() => Api.Fail(404, "No such endpoint."));
        await app.StartAsync();
        return app;
    }

    private static void MapCore(WebApplication app, Store s)
    {
        app.MapPost("/api/auth/login", async (HttpRequest r) =>
        {
            var q = await Api.Body<Credentials>(r);
            var u = s.UserByEmail(q?.Email);
            return u?.Password is not null && u.Password == q?.Password
                ? Api.Ok(new { tokenInfo = s.Issue(u, null) })
                : Api.Fail(401, "Invalid email or password.");
        });

        app.MapPost("/api/auth/refresh-token", async (HttpRequest r) =>
        {
            var q = await Api.Body<Credentials>(r);
            return s.Refresh(q?.Token, q?.RefreshToken) is { } t ? Api.Ok(t) : Api.Fail(401, "The refresh token is invalid or already used.");
        });

        app.MapPost("/api/auth/api-key/connection", async (HttpRequest r) =>
        {
            var q = await Api.Body<Credentials>(r);
            return s.Key(q?.ClientId, q?.ClientSecret) is { } k && k.WorkspaceId == s.Ws.WorkspaceId
                ? Api.Ok(s.WorkspaceDto()) : Api.Fail(401, "Unknown API key.");
        });

        app.MapPost("/api/auth/api-token", async (HttpRequest r) =>
        {
            var q = await Api.Body<Credentials>(r);
            if (s.Key(q?.ClientId, q?.ClientSecret) is not { } k || k.WorkspaceId != s.Ws.WorkspaceId)
                return Api.Fail(401, "Unknown API key.");
            var u = s.UserByEmail(q?.ExecutingUserEmail);
            return u is { IsMember: true }
                ? Api.Ok(s.Issue(u, k.WorkspaceId))
                : Api.Fail(403, $"'{q?.ExecutingUserEmail}' is not a member of workspace '{s.Ws.Slug}'.");
        });

        app.MapGet("/api/auth/external/{provider}", (string provider, string? redirect) =>
        {
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var target) || target.Scheme is not ("http" or "https"))
                return Api.Fail(400, "An absolute redirect URL is required.");
            var sep = target.Query.Length > 0 ? "&" : "?";
            var u = s.Seed.Users.FirstOrDefault(x => x.ExternalProviders.Contains(provider, StringComparer.OrdinalIgnoreCase));
            return Results.Redirect(redirect + sep + (u is null
                ? "error=" + Uri.EscapeDataString($"No {provider} account is linked to FentaZa.")
                : "code=" + Uri.EscapeDataString(s.NewCode(u))));
        });

        app.MapPost("/api/auth/external/exchange", async (HttpRequest r) =>
        {
            var q = await Api.Body<Credentials>(r);
            return s.SpendCode(q?.Code) is { } u ? Api.Ok(new { tokenInfo = s.Issue(u, null) }) : Api.Fail(401, "Unknown or already used sign-in code.");
        });

        app.MapGet("/api/workspaces/resolve/{slug}", (string slug) =>
            string.Equals(slug, s.Ws.Slug, StringComparison.OrdinalIgnoreCase)
                ? Api.Ok(s.WorkspaceDto()) : Api.Fail(404, $"Workspace '{slug}' not found."));

        app.MapGet("/api/user/workspaces", (HttpRequest r) => s.Caller(r) is not { } c
            ? Api.Fail(401, "Sign in first.")
            : Api.Ok(c.User.IsMember ? new[] { new { s.Ws.WorkspaceId, s.Ws.Slug, s.Ws.Name } } : []));

        app.MapGet("/api/user/setting", (HttpRequest r, string? key) =>
        {
            if (s.Caller(r) is not { } c) return Api.Fail(401, "Sign in first.");
            return key is not null && c.User.Settings.TryGetValue(key, out var value)
                ? Api.Ok(new { key, value }) : Api.Fail(404, $"No setting '{key}'.");
        });
    }

    private sealed record Credentials(string? Email, string? Password, string? Token, string? RefreshToken,
        string? ClientId, string? ClientSecret, string? WorkspaceSlug, string? ExecutingUserEmail, string? Code);
}

/// <summary>The envelope { ok, data, error: { message, code, status } } and request helpers.</summary>
public static class Api
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static IResult Ok(object? data) => Results.Json(new { ok = true, data, error = (object?)null }, Json);

    public static IResult Fail(int status, string message) => Results.Json(new
    {
        ok = false,
        data = (object?)null,
        error = new
        {
            message,
            code = status switch { 400 => "bad_request", 401 => "unauthorized", 403 => "forbidden", 404 => "not_found", 409 => "conflict", _ => "error" },
            status,
        },
    }, Json, statusCode: status);

    /// <summary>The JSON body whatever its content type; null when it is missing or not valid JSON for T.</summary>
    public static async Task<T?> Body<T>(HttpRequest r)
    {
        try { return await JsonSerializer.DeserializeAsync<T>(r.Body, Json); }
        catch (JsonException) { return default; }
    }

    public static T? Parse<T>(string? text)
    {
        try { return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json); }
        catch (JsonException) { return default; }
    }

    public static async Task<IFormCollection?> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : null;

    public static async Task<byte[]?> Bytes(IFormFile? file)
    {
        if (file is null) return null;
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>A value of a metadata or row dictionary, its column matched ignoring case.</summary>
    public static string? Val(IDictionary<string, string?>? d, string column) =>
        d?.FirstOrDefault(kv => string.Equals(kv.Key, column, StringComparison.OrdinalIgnoreCase)).Value;
}
