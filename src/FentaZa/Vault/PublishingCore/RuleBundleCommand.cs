/*
 * Runs a rule bundle named on the command line and records the outcome as JSON in a result file.
 * ExecuteAsync reads and validates the bundle, then takes one of two routes. The Vault route,
 * chosen when the bundle names a context file, works through ActivePublishingSession and the
 * drawing or model publishers. The desktop route uses the AuthManager session and PublishRunner.
 * On either route the bundle may only validate by resolving its import profiles, or it may
 * publish. WriteFailureAsync writes a failure result for a given message, using the same argument
 * and file-replacement rules.
 */
using System.Net.Http;
using System.Text.Json;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;
using EltaVik.Publishing;

namespace FentaZa.Vault.PublishingCore;

public static class RuleBundleCommand
{
    /// <summary>
    /// True when either flag appears anywhere in the arguments.
    /// </summary>
    public static bool Matches(string[] args) => args.Contains("--publish-bundle")
        || args.Contains("--headless-bundle");

    /// <summary>
    /// Returns the argument after the first occurrence of the flag. For example, ["--result",
    /// "C:\r.json"] gives "C:\r.json", while a flag in the last position gives null.
    /// </summary>
    public static string? Flag(string[] args, string flag)
    {
        var index = Array.IndexOf(args, flag);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// Returns without writing when either path is missing or relative, or when the bundle
    /// deserializes to null. Errors while reading the bundle propagate to the caller. The failure
    /// is always labelled PublishingValidationException and carries the bundle's correlation id.
    /// </summary>
    public static async Task WriteFailureAsync(string[] args, string message)
    {
        // When both bundle flags are present, --headless-bundle wins.
        var bundlePath = Flag(args, "--headless-bundle") ?? Flag(args, "--publish-bundle");
        var resultPath = Flag(args, "--result");
        if (bundlePath is null || resultPath is null ||
            !Path.IsPathFullyQualified(bundlePath) ||
            !Path.IsPathFullyQualified(resultPath)) return;
        var bundle = JsonSerializer.Deserialize<RuleBundle>(await File.ReadAllTextAsync(bundlePath), Json);
        if (bundle is null) return;
        // The temporary name is unique for each write. Moving it over the result path means a
        // reader never finds a half-written result.
        var temporary = resultPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(
            new RuleBundleResponse(bundle.CorrelationId, false, false, null, "PublishingValidationException",
                null, message)));
        File.Move(temporary, resultPath, true);
    }

    /// <summary>
    /// Returns 2 without writing anything when a path is missing or relative. Otherwise it writes a
    /// response and returns 0 on success or 1 on failure. On the Vault route the connection
    /// parameter is replaced by the session's connection, and the response reports that workspace.
    /// </summary>
    public static async Task<int> ExecuteAsync(
        string[] args, ConnectionSettings connection, AuthManager auth, FentaZaApiClient api,
        Action<string> log, CancellationToken ct = default, Func<HttpClient>? httpClientFactory = null)
    {
        var bundlePath = Flag(args, "--headless-bundle") ?? Flag(args, "--publish-bundle");
        var resultPath = Flag(args, "--result");
        if (bundlePath is null || resultPath is null ||
            !Path.IsPathFullyQualified(bundlePath) ||
            !Path.IsPathFullyQualified(resultPath)) return 2;
        // The id is captured before Validate, so a bundle that fails validation still reports it.
        // If deserialization fails, the id stays empty.
        var correlation = "";
        RuleBundleResponse response;
        try
        {
            var json = await File.ReadAllTextAsync(bundlePath, ct);
            var bundle = JsonSerializer.Deserialize<RuleBundle>(json, Json)
                ?? throw new PublishingValidationException("The rule bundle is invalid.");
            correlation = bundle.CorrelationId;
            bundle.Validate();
            PublishingResult? published = null;
            ModelPublishingResult? modelPublished = null;
            if (!string.IsNullOrWhiteSpace(bundle.VaultContextPath))
            {
                var context = JsonSerializer.Deserialize<RulePublishingContext>(
                    await File.ReadAllTextAsync(bundle.VaultContextPath, ct), Json)
                    ?? throw new PublishingValidationException("Vault publishing context is invalid.");
                // The context's own settings are validated first. Only afterwards do the bundle's
                // metadata and BOM profiles replace the profiles in those settings.
                context.Settings.ValidateConfiguration(bundle.IsModel);
                context.Settings.ModelMetadataProfile = context.Settings.MetadataProfile
                    = bundle.MetadataProfile;
                context.Settings.BomProfile = bundle.BomProfile;
                // The bundle must match the context on the executing user, ignoring case, and on
                // the validate-only flag.
                if (!string.Equals(bundle.ExecutingUserEmail, context.Source.ExecutingUserEmail,
                        StringComparison.OrdinalIgnoreCase) ||
                    bundle.ValidateOnly != context.Settings.ValidateRuleOnly)
                    throw new PublishingValidationException(
                        "The rule bundle does not match its Vault route or executing user.");
                var active = new ActivePublishingSession(api, auth);
                connection = active.Connection;
                log($"Publishing Vault job to Connect workspace '{connection.WorkspaceSlug}' as {
                    context.Source.ExecutingUserEmail}.");
                if (bundle.ValidateOnly)
                {
                    // Exercise the real scoped identity and profile resolution path without reading
                    // workbook/PDF files, signing, uploading, promoting or opening a dialog.
                    var validationToken = await active.GetTokenAsync(context.Source.ExecutingUserEmail, ct);
                    // Whether it comes from the factory or is created here, the client is disposed
                    // when this block ends.
                    using var http = httpClientFactory?.Invoke() ?? new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
                    var scoped = api.CreatePublishingClient(http, validationToken.Token);
                    await scoped.ResolveImportProfileAsync(bundle.MetadataProfile, ct);
                    // A model resolves only its metadata profile; a drawing also resolves the BOM
                    // profile.
                    if (!bundle.IsModel)
                        await scoped.ResolveImportProfileAsync(bundle.BomProfile, ct);
                }
                else if (bundle.IsModel)
                    modelPublished = await new ModelPublisher(httpClientFactory).PublishAsync(context.Settings,
                        context.Source, bundle.MetadataPath, ct, bundle.ModelAssets, active);
                else published = await new DrawingPublisher(httpClientFactory).PublishAsync(
                    context.Settings, context.Source,
                    new PublishingFiles(bundle.PdfPath, bundle.BomPath, bundle.MetadataPath,
                        bundle.PartsListPath, FileHash(bundle.PdfPath)), ct, active);
            }
            else
            {
            // Restoring a stored session is tried only when the manager is not already
            // authenticated.
            if (!auth.IsAuthenticated && !await auth.TryRestoreSessionAsync(ct))
                throw new PublishingValidationException("Sign into FentaZa Connect before publishing.");
            // The check applies only in user mode and only when the bundle names a user. An empty
            // executing email skips it.
            if (auth.AuthenticationMode == AuthenticationMode.User &&
                !string.IsNullOrWhiteSpace(bundle.ExecutingUserEmail) &&
                !string.Equals(auth.CurrentUserEmail, bundle.ExecutingUserEmail,
                    StringComparison.OrdinalIgnoreCase))
                throw new PublishingValidationException(
                    "A desktop bundle can only execute as the signed-in FentaZa user.");
            if (bundle.ValidateOnly)
            {
                if (auth.AuthenticationMode == AuthenticationMode.ApiKey)
                {
                    // In API-key mode, profiles are resolved with a token delegated to the
                    // executing user.
                    var validationToken = await auth.GetDelegatedPublishingTokenAsync(bundle.ExecutingUserEmail, ct);
                    using var http = httpClientFactory?.Invoke() ?? new HttpClient();
                    var scoped = api.CreatePublishingClient(http, validationToken.Token);
                    await scoped.ResolveImportProfileAsync(bundle.MetadataProfile, ct);
                    if (!bundle.IsModel)
                        await scoped.ResolveImportProfileAsync(bundle.BomProfile, ct);
                }
                else
                {
                    // In user mode, the session's own API client resolves the profiles after its
                    // token is refreshed.
                    await auth.EnsureValidTokenAsync(ct);
                    await api.ResolveImportProfileAsync(bundle.MetadataProfile, ct);
                    if (!bundle.IsModel) await api.ResolveImportProfileAsync(bundle.BomProfile, ct);
                }
            }
            else
            {
                var meta = await File.ReadAllTextAsync(bundle.MetadataPath, ct);
                var metadata = JsonSerializer.Deserialize<Dictionary<string,string>>(meta, Json)
                    ?? throw new PublishingValidationException("Rule metadata is invalid.");
                // "Model Revision" overwrites any existing "Revision" entry.
                if (metadata.TryGetValue("Model Revision", out var revision))
                    metadata["Revision"] = revision;
                var runner = new PublishRunner(api, auth, log);
                // A drawing needs two runs: this one, then a Children run with the BOM profile. If
                // this run throws, the second does not start.
                await runner.RunAsync(new PublishArgs
                {
                    CommandType = bundle.IsModel ? EnumPublishCommandType.Entity : EnumPublishCommandType.Drawing,
                    ProfileName = bundle.MetadataProfile,
                    Metadata = metadata,
                    FilePath = bundle.PdfPath,
                    ModelAssets = bundle.IsModel ? bundle.ModelAssets : null,
                    ExecutingUserEmail = string.IsNullOrWhiteSpace(bundle.ExecutingUserEmail)
                        ? null : bundle.ExecutingUserEmail
                }, ct);
                if (!bundle.IsModel)
                {
                    await runner.RunAsync(new PublishArgs {
                        CommandType = EnumPublishCommandType.Children,
                        ProfileName = bundle.BomProfile,
                        Metadata = metadata,
                        BomPath = bundle.BomPath,
                        ComponentRowsPath = bundle.PartsListPath,
                        ExecutingUserEmail = string.IsNullOrWhiteSpace(bundle.ExecutingUserEmail)
                            ? null : bundle.ExecutingUserEmail }, ct);
                }
            }
            }
            // Only model publications produce a preview warning.
            if (!string.IsNullOrWhiteSpace(modelPublished?.Assets?.Warning))
                log("Model preview warning: " + modelPublished.Assets.Warning);
            // Published is null for models and validation-only runs, and ModelResult is null
            // unless a model was published.
            response = new RuleBundleResponse(correlation, true, bundle.ValidateOnly, published,
                null, null, null)
            {
                ModelResult = modelPublished,
                WorkspaceId = connection.WorkspaceId,
                WorkspaceSlug = connection.WorkspaceSlug
            };
            log(bundle.ValidateOnly ? "iLogic bundle validated; no publication performed."
                : "iLogic bundle publication completed.");
        }
        catch (Exception ex)
        {
            // Only the listed exception types show their own message; any other gets the generic
            // text. A status code is reported only for ApiException.
            response = new RuleBundleResponse(correlation, false, false, null,
                ex.GetType().Name, (int?)(ex as ApiException)?.StatusCode,
                ex is PublishingValidationException or InvalidOperationException or ApiException
                    ? ex.Message : "Rule bundle publishing failed. Check permissions, profiles and connectivity.");
            log(response.Message!);
        }
        // The result write is outside the try block, so a failure here propagates out of
        // ExecuteAsync.
        var temporary = resultPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(response));
        File.Move(temporary, resultPath, true);
        return response.Success ? 0 : 1;
    }

    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, 64 characters for a SHA-256 digest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
    /// <summary>
    /// Case-insensitive names apply when reading the bundle, the context and the metadata. The
    /// response is serialized with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
