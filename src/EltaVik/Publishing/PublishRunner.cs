/*
 * Runs one publish job against the import API. It derives a log label from the command type and
 * authenticates. It then dispatches to a 3D-model, entity, drawing or children routine. In API-key
 * mode it fetches a delegated token for the executing user and does the work through a nested
 * runner built on a separate publishing client. In interactive mode it refreshes the signed-in
 * token and refuses to act for anyone else. Every failure is logged under the label and rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;
using EltaVik.Diagnostics;

namespace EltaVik.Publishing;

// Direct publish — authenticates every publish request locally and calls the
// FentaZa entity-import endpoints.
public sealed class PublishRunner
{
    /// <summary>
    /// Every API call goes through this client; in API-key mode the nested runner holds the
    /// delegated client here instead.
    /// </summary>
    private readonly FentaZaApiClient _api;
    private readonly AuthManager        _auth;
    private readonly Action<string>     _log;

    public PublishRunner(FentaZaApiClient api, AuthManager auth, Action<string> log)
    {
        _api = api; _auth = auth; _log = log;
    }

    // Runs one publish. Throws on failure so the caller can show feedback.
    public async Task RunAsync(PublishArgs args, CancellationToken ct = default)
    {
        // The label prefixes every log line and names the ConnectLogger category; an unlisted
        // command type gets "publish", resolves a profile and then matches no case in
        // RunAuthorizedAsync, so nothing is published.
        var label = args.CommandType switch
        {
            EnumPublishCommandType.Entity => "publish-entity",
            EnumPublishCommandType.Drawing => "publish-drawing",
            EnumPublishCommandType.Children => "publish-children",
            EnumPublishCommandType.Model3D => "publish-model",
            _ => "publish"
        };

        try
        {
            if (_auth.AuthenticationMode == AuthenticationMode.ApiKey)
            {
                // The token is scoped to the email in the publish arguments, not to the account
                // that holds the API key.
                var delegatedToken = await _auth.GetDelegatedPublishingTokenAsync(args.ExecutingUserEmail, ct);
                // The HttpClient is disposed when this block ends, so the delegated run must be
                // awaited inside it.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
                var delegatedApi = _api.CreatePublishingClient(http, delegatedToken.Token);
                _log($"[{label}] Executing as {args.ExecutingUserEmail}");
                // A fresh runner makes RunAuthorizedAsync use the delegated client; calling it
                // directly skips a second round of authentication and the catch below.
                var delegatedRunner = new PublishRunner(delegatedApi, _auth, _log);
                await delegatedRunner.RunAuthorizedAsync(args, label, ct);
            }
            else
            {
                await _auth.EnsureValidTokenAsync(ct);
                // A null email passes the check; otherwise the email is trimmed and compared
                // without case, so " User " matches "user".
                if (args.ExecutingUserEmail != null && !string.Equals(args.ExecutingUserEmail.Trim(), _auth.CurrentUserEmail, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("An interactive publish can only execute as the signed-in FentaZa user.");
                await RunAuthorizedAsync(args, label, ct);
            }
        }
        catch (Exception ex)
        {
            ConnectLogger.Log(label, $"Failed: {ex.Message}", error: true);
            _log($"[{label}] ❌ {ex.Message}");
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    private async Task RunAuthorizedAsync(PublishArgs args, string label, CancellationToken ct)
    {
        // Model uploads skip profile resolution, because they need only the entity key and the
        // file.
        if (args.CommandType == EnumPublishCommandType.Model3D)
        {
            await RunModelAsync(args, label, ct);
            return;
        }

        _log($"[{label}] Profile: {args.ProfileName}");
        int importDefId = await _api.ResolveImportProfileAsync(args.ProfileName, ct);
        _log($"[{label}] Profile resolved (id: {importDefId})");

        switch (args.CommandType)
        {
            case EnumPublishCommandType.Entity:
                await RunEntityAsync(args, importDefId, label, ct);
                break;
            case EnumPublishCommandType.Drawing:
                await RunDrawingAsync(args, importDefId, label, ct);
                break;
            case EnumPublishCommandType.Children:
                await RunChildrenAsync(args, importDefId, label, ct);
                break;
        }
    }

    private async Task RunModelAsync(PublishArgs args, string label, CancellationToken ct)
    {
        _log($"[{label}] {args.EntityKey}: {Path.GetFileName(args.FilePath)}");
        // A missing file or unknown entity only logs and returns, so RunAsync reports success for
        // these cases.
        if (string.IsNullOrWhiteSpace(args.FilePath) || !File.Exists(args.FilePath))
        { _log($"[{label}] ❌ Model file not found: {args.FilePath}"); return; }

        var entityId = await _api.FindEntityByKeyAsync(args.EntityKey, ct);
        if (entityId <= 0) { _log($"[{label}] ❌ No entity named \"{args.EntityKey}\" in this workspace."); return; }
        var fileId = await _api.UploadVersionAssetAsync(entityId, null, "Viewer3D", args.FilePath, ct);
        _log($"[{label}] ✔ 3D model attached to entity {entityId} (file {fileId})");
        // The local model file is removed after a successful upload; any deletion error is
        // ignored.
        try { File.Delete(args.FilePath); } catch { }
    }

    private async Task RunEntityAsync(PublishArgs args, int importDefId, string label, CancellationToken ct)
    {
        var result = await _api.PublishAsync(importDefId, args.Metadata, ct);
        // A rejected publish throws here, before any model assets or files are sent.
        EnsurePublishSucceeded(result);
        _log($"[{label}] {result.MainItemAction}: {result.Message}");

        // The pattern needs a non-null, positive entity id, and model previews are sent only when
        // assets were supplied.
        if (result.MainEntityId is > 0 && args.ModelAssets is not null)
        {
            var modelResult = await _api.PublishLatestModelAssetsAsync(result.MainEntityId.Value, importDefId, args.ModelAssets, ct);
            if (modelResult is not null) _log($"[{label}] Latest model previews: thumbnail {modelResult.ThumbnailStoredFileId}, GLB {modelResult.GlbStoredFileId}. {modelResult.Warning}");
        }

        // An absent or missing file is skipped silently, and the publish still counts as done.
        if (result.MainEntityId.HasValue && !string.IsNullOrWhiteSpace(args.FilePath)
            && File.Exists(args.FilePath))
        {
            _log($"[{label}] Attaching: {Path.GetFileName(args.FilePath)}");
            await _api.UploadFileToEntityAsync(result.MainEntityId.Value, args.FilePath, ct);
            _log($"[{label}] ✔ File attached");
        }
    }

    private async Task RunDrawingAsync(PublishArgs args, int importDefId, string label, CancellationToken ct)
    {
        var result = await _api.PublishAsync(importDefId, args.Metadata, ct);
        EnsurePublishSucceeded(result);
        _log($"[{label}] {result.MainItemAction}: {result.Message}");

        foreach (var w in result.Warnings ?? [])
            _log($"[{label}] ⚠ {w}");

        if (result.MainEntityId.HasValue && !string.IsNullOrWhiteSpace(args.FilePath)
            && File.Exists(args.FilePath))
        {
            _log($"[{label}] Publishing drawing document: {Path.GetFileName(args.FilePath)}");
            int documentId = await _api.PublishDrawingDocumentAsync(
                result.MainEntityId.Value, args.FilePath, ct);
            // The revision comes from the "Drawing Revision" metadata entry and is set on the new
            // document only when it is non-blank.
            if (args.Metadata.TryGetValue("Drawing Revision", out var revision) && !string.IsNullOrWhiteSpace(revision))
                await _api.SetDrawingRevisionAsync(documentId, revision, ct);
            _log($"[{label}] ✔ Drawing document {documentId} linked to parent {result.MainEntityId.Value}");
        }
        else if (!string.IsNullOrWhiteSpace(args.FilePath))
        {
            _log($"[{label}] ⚠ PDF not found: {args.FilePath}");
        }
    }

    private async Task RunChildrenAsync(PublishArgs args, int importDefId, string label, CancellationToken ct)
    {
        // RunAsync logs the failure and rethrows it, so the queue marks the job failed.
        if (string.IsNullOrWhiteSpace(args.BomPath) || !File.Exists(args.BomPath))
            throw new InvalidOperationException($"BOM file not found: {args.BomPath}");

        _log($"[{label}] BOM: {Path.GetFileName(args.BomPath)}");

        // Optional prepared component rows are read as a JSON array of string maps; a blank path
        // passes null to PublishAsync.
        var preparedRows = string.IsNullOrWhiteSpace(args.ComponentRowsPath)
            ? null
            : JsonSerializer.Deserialize<List<Dictionary<string, string>>>(await File.ReadAllTextAsync(args.ComponentRowsPath, ct));
        var result = await _api.PublishAsync(
            importDefId, args.BomPath, args.Metadata,
            args.UpdateLatestVersion, ct, preparedRows);

        foreach (var w in result.Warnings ?? [])
            _log($"[{label}] ⚠ {w}");

        _log($"[{label}] {result.Message}");

        // Row tallies are logged before EnsurePublishSucceeded so they appear even when the job
        // then fails. For example, three Insert, one Update and one Error rows log "3 inserted, 1
        // updated, 1 errors", list the failing row, and then throw with its error text.
        if (result.RowResults.Count > 0)
        {
            int inserted = result.RowResults.Count(r => r.Action == "Insert");
            int updated = result.RowResults.Count(r => r.Action == "Update");
            int errors = result.RowResults.Count(r => r.Action == "Error");
            _log($"[{label}] ✔ {inserted} inserted, {updated} updated, {errors} errors");

            foreach (var err in result.RowResults.Where(r => r.Action == "Error"))
                _log($"[{label}] ❌ Row {err.RowNumber} ({err.ExternalKey}): {err.Error}");
        }

        EnsurePublishSucceeded(result);
    }

    /// <summary>
    /// This throws when the result is not successful, or when any row has action "Error" even
    /// though the result reports success. The first error row's text wins over the result message,
    /// and a generic message is the last fallback.
    /// </summary>
    private static void EnsurePublishSucceeded(FentaZaApiClient.PublishResult result)
    {
        var rowError = result.RowResults.FirstOrDefault(r => r.Action == "Error");
        if (!result.Success || rowError != null)
            throw new InvalidOperationException(rowError?.Error ?? result.Message ?? "Publishing was rejected.");
    }
}
