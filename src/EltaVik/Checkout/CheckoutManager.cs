/*
 * Opens server-stored files as local copies in a per-user folder, either read-only or checked out,
 * and for checkouts drives the round trip back to the server. OpenFileAsync takes the server
 * checkout, downloads the bytes, records a CheckedOutFile with a SHA-256 baseline hash, opens the
 * copy in its default app and starts a background watcher. The watcher polls until no process
 * holds the file, then on the UI dispatcher checks it in if the hash changed or undoes the
 * checkout if not. The _checkedOutFiles list is the shared state behind CheckedOutFiles, and
 * CheckoutStateChanged fires after each add or remove.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EltaVik.Api;
using EltaVik.Auth;
using EltaVik.Config;
using EltaVik.Diagnostics;
using EltaVik.Inventor;

namespace EltaVik.Checkout;

public sealed class CheckoutManager
{
    /// <summary>
    /// Download target for every open; the constructor creates it so later writes can assume it
    /// exists.
    /// </summary>
    private static readonly string CheckoutFolder = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "FentaZa", "EltaVik", "Checkout");

    private readonly FentaZaApiClient _api;
    private readonly AuthManager _auth;
    /// <summary>
    /// Only writable checkouts are added here; read-only opens are never tracked, so nothing later
    /// reverts, watches or deletes them.
    /// </summary>
    private readonly List<CheckedOutFile> _checkedOutFiles = new();

    public IReadOnlyList<CheckedOutFile> CheckedOutFiles => _checkedOutFiles;
    public event System.Action? CheckoutStateChanged;

    public CheckoutManager(FentaZaApiClient api, AuthManager auth)
    {
        _api = api;
        _auth = auth;
        Directory.CreateDirectory(CheckoutFolder);
    }

    /// <summary>
    /// Refreshes the token, takes the server checkout if requested, downloads and opens the copy. A
    /// Conflict on checkout lets the user fall back to read-only or cancel.
    /// </summary>
    public async Task OpenFileAsync(int storedFileId, string fileName, bool checkout, CancellationToken ct = default)
    {
        await _auth.EnsureValidTokenAsync(ct);

        // The sanitized name is used only for the local path; the unsanitized fileName is kept as
        // OriginalFileName for messages and recovery names.
        var safeFileName = MakeWindowsFileName(fileName, storedFileId);
        ConnectLogger.Log("Open", $"Opening stored file {storedFileId} as {safeFileName} ({(checkout ? "checkout" : "read-only")}).");

        // Matched by StoredFileId alone, so a second open of a file already checked out here just
        // reveals the existing copy, whatever the checkout flag says.
        var existing = _checkedOutFiles.FirstOrDefault(f => f.StoredFileId == storedFileId);

        if (existing is not null)
        {
            ShowInExplorer(existing.LocalPath);
            return;
        }

        var isReadOnly = !checkout;

        if (!isReadOnly)
        {
            try
            {
                // The checkout is tagged with this machine's name.
                await _api.CheckOutAsync(storedFileId, Environment.MachineName, ct);
            }
            catch (ApiException apiEx) when (apiEx.StatusCode == HttpStatusCode.Conflict)
            {
                // Answering No returns before any download, so nothing is written locally or
                // tracked.
                if (MessageBox.Show(
                        $"{apiEx.Message}\n\nDo you want to open it read-only?",
                        "FentaZa Desktop",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                isReadOnly = true;
            }
        }

        // For stored file 42 named "a.ipt" this asks for "42_a.ipt"; if that exists the copy
        // becomes "42_a (2).ipt", then "(3)" and so on.
        var localPath = GetAvailableLocalPath(
            Path.Combine(CheckoutFolder, $"{storedFileId}_{safeFileName}"));
        byte[] bytes;
        // Only a writable open releases its server checkout when download or write fails; for
        // read-only opens the exception simply propagates.
        try
        {
            bytes = await _api.DownloadFileAsync(storedFileId, ct);
            await File.WriteAllBytesAsync(localPath, bytes, ct);
        }
        catch when (!isReadOnly)
        {
            // Nothing is tracked yet, so the checkout taken above is released on the server.
            try { await _api.UndoCheckOutAsync(storedFileId, CancellationToken.None); } catch { }
            throw;
        }
        // The baseline hash is taken from the downloaded bytes, not from a re-read of the file,
        // and HasFileChangedAsync compares against it.
        var originalHash = Convert.ToHexString(SHA256.HashData(bytes));

        if (isReadOnly)
        {
            // The attribute is cleared again by RemoveLocalFile or PreserveLocalCopy before any
            // delete or move.
            File.SetAttributes(localPath, FileAttributes.ReadOnly);
        }

        var checkedOutFile = new CheckedOutFile
        {
            StoredFileId = storedFileId,
            LocalPath = localPath,
            OriginalFileName = fileName,
            CheckedOutUtc = DateTime.UtcNow,
            IsReadOnly = isReadOnly,
            OriginalHash = originalHash
        };

        if (!isReadOnly)
        {
            _checkedOutFiles.Add(checkedOutFile);
            CheckoutStateChanged?.Invoke();
        }

        // Tracking and the state event come before launching the app, so listeners already see the
        // file when it opens.
        OpenWithDefaultApp(localPath);

        // The watcher is not awaited; it shares ct, so cancelling the open also stops the polling.
        if (!isReadOnly)
            _ = WatchForCloseAsync(checkedOutFile, ct);
    }

    /// <summary>
    /// Uploads the local copy as the next version and stops tracking it. Forbidden or Conflict
    /// means the checkout is gone, so the copy is moved to a recovery folder; any other failure
    /// leaves the file tracked and on disk for a retry.
    /// </summary>
    public async Task CheckInAsync(CheckedOutFile file, CancellationToken ct = default, bool showSuccess = true)
    {
        try
        {
            await _auth.EnsureValidTokenAsync(ct);
            // Upload the edited file into the existing stored file (receives the next version).
            var checkedIn = await _api.CheckInAsync(file.StoredFileId, file.LocalPath, ct);
            // Removal happens only after the upload returns, so a failed upload never drops the
            // file from the list.
            _checkedOutFiles.Remove(file);
            CheckoutStateChanged?.Invoke();

            // For Inventor part/assembly files, produce the 3D preview GLB and (optionally) a
            // real Inventor/Windows file thumbnail. The local copy is kept until these finish
            // and removed afterwards.
            if (InventorGlbExporter.CanExport(file.LocalPath) && checkedIn.EntityVerId > 0)
            {
                // Not awaited; GenerateInventorAssetsAsync deletes the local copy itself once its
                // work finishes.
                _ = GenerateInventorAssetsAsync(file, checkedIn);
            }
            else
            {
                RemoveLocalFile(file);
            }

            // The watcher passes false, so automatic check-ins after the app closes stay silent.
            if (showSuccess)
                MessageBox.Show(
                    $"{file.OriginalFileName} has been checked in successfully.",
                    "FentaZa Desktop",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
        }
        catch (ApiException apiEx) when (apiEx.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Conflict)
        {
            // The checkout was removed server-side (checked back in elsewhere, undone, or
            // someone else checked it out) while the file was open. Preserve the local changes
            // rather than deleting the only remaining copy of the work.
            var preservedTo = PreserveLocalCopy(file);

            // The file stops being tracked even when preservation returned null; the message then
            // points to the checkout folder instead.
            _checkedOutFiles.Remove(file);
            CheckoutStateChanged?.Invoke();

            MessageBox.Show(
                $"{file.OriginalFileName} is no longer checked out to you — the checkout was removed while the file was open, so your changes could not be saved back to FentaZa.\n\n"
                + (preservedTo is not null
                    ? $"A copy of your version has been kept so you don't lose your work:\n{preservedTo}"
                    : "Your local copy has been kept in the checkout folder."),
                "FentaZa Desktop",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Check in failed: " + ex.Message,
                "FentaZa Desktop",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs after the file has left the tracking list and the caller has returned, so every failure
    /// is only logged. It optionally uploads a thumbnail, then exports a GLB and uploads it as the
    /// version's "Viewer3D" asset.
    /// </summary>
    private async Task GenerateInventorAssetsAsync(CheckedOutFile file, FentaZaApiClient.CheckInResult checkedIn)
    {
        // The GLB sits beside the local copy, so "42_a.ipt" exports to "42_a.glb".
        var glbPath = Path.ChangeExtension(file.LocalPath, ".glb");

        try
        {
            // Settings are read on each call; null settings or a missing or non-positive
            // definition id skip the thumbnail step.
            var settings = ConnectionSettingsLoader.Load();

            // Optional: store a real Inventor/Windows file thumbnail on the mapped metadata
            // property. Best-effort; failures and skipped updates are logged.
            if (settings?.InventorThumbnailPropertyDefId is > 0)
            {
                try
                {
                    var thumbnail = await InventorThumbnailExtractor.ExtractAsync(file.LocalPath);
                    if (thumbnail.Png is null)
                    {
                        ConnectLogger.LogError("Thumbnail", $"No Inventor thumbnail for {file.OriginalFileName}: {thumbnail.Error}");
                    }
                    else
                    {
                        // No token is passed because this work outlives the check-in call that
                        // started it.
                        await _auth.EnsureValidTokenAsync();
                        var result = await _api.UploadInventorThumbnailAsync(
                            checkedIn.EntityId,
                            checkedIn.EntityVerId,
                            settings.InventorThumbnailPropertyDefId.Value,
                            settings.InventorThumbnailTarget,
                            thumbnail.Png);

                        // Written wins over Skipped; a result with neither flag set is logged as
                        // unchanged.
                        var outcome = result.Written ? $"stored file {result.StoredFileId}"
                            : result.Skipped ? "blocked by property/lifecycle rules"
                            : "unchanged";
                        ConnectLogger.Log("Thumbnail", $"Inventor thumbnail target entity {result.TargetEntityId}: {outcome}.");
                    }
                }
                catch (Exception thumbEx)
                {
                    ConnectLogger.LogError("Thumbnail", $"Thumbnail not updated for {file.OriginalFileName}: {thumbEx.Message}");
                }
            }

            ConnectLogger.Log("Preview3D", $"Exporting {file.OriginalFileName} for entity {checkedIn.EntityId} version {checkedIn.EntityVerId}.");
            var exportError = await InventorGlbExporter.ExportAsync(file.LocalPath, glbPath);
            // A non-null string is the export error; returning here still runs the finally
            // cleanup.
            if (exportError is not null)
            {
                ConnectLogger.LogError("Preview3D", $"No 3D preview for {file.OriginalFileName}: {exportError}");
                return;
            }

            await _auth.EnsureValidTokenAsync();
            var storedFileId = await _api.UploadVersionAssetAsync(
                checkedIn.EntityId, checkedIn.EntityVerId, "Viewer3D", glbPath);
            ConnectLogger.Log("Preview3D", $"Uploaded preview for entity {checkedIn.EntityId} version {checkedIn.EntityVerId} as stored file {storedFileId}.");
        }
        catch (Exception ex)
        {
            ConnectLogger.LogError("Preview3D", $"Preview upload failed for {file.OriginalFileName}: {ex.Message}");
        }
        finally
        {
            // Both the GLB and the checked-in local copy are deleted whatever happened above.
            try { if (File.Exists(glbPath)) File.Delete(glbPath); } catch { }
            RemoveLocalFile(file);
        }
    }

    /// <summary>
    /// On any failure the file stays tracked and its local copy stays on disk, so the undo can be
    /// tried again.
    /// </summary>
    public async Task UndoCheckOutAsync(CheckedOutFile file, CancellationToken ct = default)
    {
        try
        {
            await _auth.EnsureValidTokenAsync(ct);
            await _api.UndoCheckOutAsync(file.StoredFileId, ct);
            // The server undo comes first; the local copy is deleted only after it succeeds.
            RemoveLocalFile(file);
            _checkedOutFiles.Remove(file);
            CheckoutStateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Undo checkout failed: " + ex.Message,
                "FentaZa Desktop",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Waits 3 seconds, then polls every 5 seconds until the file can be opened exclusively.
    /// Cancelling ct during a delay throws out of Task.Delay, so the task ends without checking in
    /// or undoing.
    /// </summary>
    private async Task WatchForCloseAsync(CheckedOutFile file, CancellationToken ct)
    {
        await Task.Run(async () =>
        {
            // Wait before checking — the app hasn't grabbed the file yet
            await Task.Delay(TimeSpan.FromSeconds(3), ct);

            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                if (!IsFileInUse(file.LocalPath)) break;
            }

            if (ct.IsCancellationRequested) return;

            // CheckInAsync and UndoCheckOutAsync show message boxes and change the tracked list,
            // so they are run on the UI dispatcher.
            var dispatcher = Application.Current.Dispatcher;
            await dispatcher.InvokeAsync(async () =>
            {
                if (await HasFileChangedAsync(file, ct))
                    await CheckInAsync(file, ct, showSuccess: false);
                else
                    await UndoCheckOutAsync(file, ct);
            });
        }, ct);
    }

    /// <summary>
    /// Reads the whole file and hashes it. A read failure counts as changed, which favours an
    /// upload attempt over an undo.
    /// </summary>
    private static async Task<bool> HasFileChangedAsync(CheckedOutFile file, CancellationToken ct)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(file.LocalPath, ct);
            var currentHash = Convert.ToHexString(SHA256.HashData(bytes));

            return !string.Equals(currentHash, file.OriginalHash, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // If we can't read the file, assume it changed and let check-in attempt the upload.
            return true;
        }
    }

    /// <summary>
    /// Returns true only when the exclusive open throws an IOException and the file still exists. A
    /// missing file throws FileNotFoundException, an IOException, and so returns false.
    /// </summary>
    private static bool IsFileInUse(string path)
    {
        try
        {
            // FileShare.None fails with IOException while any other process holds a handle on the
            // file. A file that is gone counts as released, so the watch ends.
            using var stream = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return File.Exists(path);
        }
    }

    /// <summary>
    /// Moves a checked-out file's local copy somewhere it won't be deleted by normal cleanup,
    /// so edits aren't lost when the server-side checkout is gone. Returns the destination path,
    /// or null if the file could not be preserved.
    /// </summary>
    private static string? PreserveLocalCopy(CheckedOutFile file)
    {
        try
        {
            if (!File.Exists(file.LocalPath))
                return null;

            // Clear any read-only attribute left over from a read-only open before moving it.
            File.SetAttributes(file.LocalPath, FileAttributes.Normal);

            // This folder is under Documents, outside the checkout folder that RemoveLocalFile
            // cleans.
            var recoveredFolder = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "FentaZa Connect", "Recovered");
            Directory.CreateDirectory(recoveredFolder);

            var baseName = Path.GetFileNameWithoutExtension(file.OriginalFileName);
            var extension = Path.GetExtension(file.OriginalFileName);
            // Local time to the second, so "part.ipt" becomes
            // "part_recovered_<yyyyMMdd_HHmmss>.ipt". A second recovery of the same name within
            // one second makes File.Move throw, and the method returns null.
            var stamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var destination = Path.Combine(recoveredFolder, $"{baseName}_recovered_{stamp}{extension}");

            File.Move(file.LocalPath, destination);
            return destination;
        }
        catch
        {
            return null;
        }
    }

    private static void OpenWithDefaultApp(string path)
    {
        // Shell execute is needed to open a document through its file association instead of
        // running it as a program.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Trims the name, replaces each invalid file-name character with '_' and drops trailing dots.
    /// "  Plan: v1.  " becomes "Plan_ v1"; a name that ends up empty, such as "...", falls back to
    /// "file_42" for stored file 42.
    /// </summary>
    private static string MakeWindowsFileName(string fileName, int storedFileId)
    {
        var safeFileName = string.IsNullOrWhiteSpace(fileName)
            ? $"file_{storedFileId}"
            : fileName.Trim();

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safeFileName = safeFileName.Replace(invalid, '_');
        }

        // The second trim removes spaces exposed by the replacements, and TrimEnd removes trailing
        // dots, which Windows does not keep on file names.
        safeFileName = safeFileName.Trim().TrimEnd('.');

        return string.IsNullOrWhiteSpace(safeFileName) ? $"file_{storedFileId}" : safeFileName;
    }

    private static string GetAvailableLocalPath(string requestedPath)
    {
        if (!File.Exists(requestedPath)) return requestedPath;

        var directory = Path.GetDirectoryName(requestedPath)!;
        var name = Path.GetFileNameWithoutExtension(requestedPath);
        var extension = Path.GetExtension(requestedPath);

        // No upper bound; the loop stops at the first free index.
        for (var index = 2; ; index++)
        {
            var candidate = Path.Combine(directory, $"{name} ({index}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private static void ShowInExplorer(string path)
    {
        // The /select switch opens the containing folder with this file highlighted.
        Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    /// <summary>
    /// Errors are swallowed, so the copy can stay on disk, for example while another process still
    /// holds it.
    /// </summary>
    private static void RemoveLocalFile(CheckedOutFile file)
    {
        try
        {
            if (File.Exists(file.LocalPath))
            {
                File.SetAttributes(file.LocalPath, FileAttributes.Normal); // clear read-only for read-only opens
                File.Delete(file.LocalPath);
            }
        }
        catch { }
    }
}
