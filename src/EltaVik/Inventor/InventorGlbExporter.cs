using System.IO;
using System.Runtime.InteropServices;
using EltaVik.Diagnostics;

namespace EltaVik.Inventor;

/// <summary>
/// Renders an Inventor native file (.ipt / .iam) to GLB for the browser 3D preview.
///
/// Uses Inventor's own translator through Inventor's automation API
/// (<c>SaveAs</c> to a .glb path, falling back to the glTF translator add-in),
/// so it needs a licensed/installed Inventor. Machines without Inventor — or with
/// an Inventor without a glTF translator — get a diagnostic back and keep the
/// download fallback.
///
/// Inventor's COM API is apartment-threaded (single-threaded apartment), so the
/// whole export runs on one dedicated STA thread: attach/launch, export, release
/// — never cross-thread RCWs.
/// </summary>
public static class InventorGlbExporter
{
    const string ProgId = "Inventor.Application";

    /// <summary>Whether this file is an Inventor part or assembly (the only input the exporter accepts).</summary>
    public static bool CanExport(string path)
    {
        string ext = Path.GetExtension(path);
        return ext.Equals(".ipt", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".iam", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exports <paramref name="sourcePath"/> to GLB at <paramref name="outputGlbPath"/>.
    /// Returns null on success, or a short human-readable diagnostic when the
    /// export could not run (no Inventor, no glTF translator, export error) so
    /// the caller can log it and fall back to the download link.
    /// </summary>
    public static Task<string?> ExportAsync(string sourcePath, string outputGlbPath, CancellationToken ct = default)
    {
        // Continuations run off the STA thread, so caller code never runs on the thread that owns
        // the COM objects.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // Every exception becomes a diagnostic string, so the returned task never faults and
            // the caller only checks for null.
            try { tcs.SetResult(Export(sourcePath, outputGlbPath, ct)); }
            catch (Exception ex) { tcs.SetResult($"{ex.GetType().Name}: {ex.Message}"); }
        })
        { IsBackground = true, Name = "InventorGlbExport" };
        // The apartment state must be set before Start; Inventor's COM objects need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    static string? Export(string sourcePath, string outputGlbPath, CancellationToken ct)
    {
        if (!File.Exists(sourcePath)) return $"Source file not found: {sourcePath}";

        dynamic? app = null;
        bool launchedHere = false;
        bool? previousSilent = null;
        try
        {
            app = GetRunningInventor();
            if (app == null)
            {
                var type = Type.GetTypeFromProgID(ProgId);
                if (type == null) return "Inventor is not installed on this machine (no Inventor.Application COM server).";
                ConnectLogger.Log("Inventor", "No running Inventor — starting a hidden instance for the export.");
                app = Activator.CreateInstance(type)!;
                if (app == null) return "Inventor could not be started.";
                app.Visible = false;
                launchedHere = true;
            }
            // Cancellation is checked only between steps; a SaveAs already running cannot be
            // interrupted.
            ct.ThrowIfCancellationRequested();

            // The caller's SilentOperation value is kept so a user's own running Inventor gets its
            // dialog setting back.
            previousSilent = (bool)app.SilentOperation;
            app.SilentOperation = true;

            dynamic opened = app.Documents.Open(sourcePath, false);   // hidden
            try
            {
                ct.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(outputGlbPath)!);
                // A stale file is removed first, so the existence and length check below reflects
                // only this export.
                if (File.Exists(outputGlbPath)) File.Delete(outputGlbPath);

                object? diagnostic = SaveCopyAsGlb(app, opened, outputGlbPath);
                if (diagnostic is string reason) return reason;

                if (!File.Exists(outputGlbPath) || new FileInfo(outputGlbPath).Length == 0)
                    return "Inventor reported success but wrote no GLB file.";

                ConnectLogger.Log("Inventor", $"Exported {Path.GetFileName(sourcePath)} → {Path.GetFileName(outputGlbPath)} ({new FileInfo(outputGlbPath).Length:N0} bytes).");
                return null;
            }
            finally
            {
                // Closes the document on success, early return or exception; close errors are
                // swallowed so they cannot replace the export result.
                try { opened.Close(true); } catch { }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes back as a diagnostic like any other failure, not as an exception.
            return "Export cancelled.";
        }
        finally
        {
            if (app != null)
            {
                try { if (previousSilent.HasValue) app.SilentOperation = previousSilent.Value; } catch { }
                // Only an instance started here is quit, so a user's open Inventor session stays
                // running.
                if (launchedHere) { try { app.Quit(); } catch { } }
                // The runtime callable wrapper is released on this same thread, which also created
                // it.
                try { Marshal.FinalReleaseComObject(app); } catch { }
            }
        }
    }

    /// <summary>
    /// Tries Inventor's native GLB save-as, then the glTF translator
    /// add-in directly. Returns null on success or a diagnostic string.
    /// </summary>
    static string? SaveCopyAsGlb(dynamic app, dynamic doc, string outputGlbPath)
    {
        // 1) Save a copy with a .glb filename.
        try
        {
            doc.SaveAs(outputGlbPath, true);
            return null;
        }
        catch (Exception first)
        {
            ConnectLogger.Log("Inventor", $"SaveAs(.glb) failed ({first.Message}); trying the translator add-in directly.");
        }

        // 2) Find the glTF translator add-in and drive its transient machinery.
        dynamic? addIn = null;
        var installed = new List<string>();
        dynamic addIns = app.ApplicationAddIns;
        // The add-in collection is 1-based, so the loop runs from 1 up to and including Count.
        for (int i = 1, n = (int)addIns.Count; i <= n; i++)
        {
            dynamic a;
            string name;
            // Add-ins that throw when read are skipped rather than aborting the search.
            try
            {
                a = addIns.Item(i);
                name = (string)a.DisplayName;
            }
            catch { continue; }
            installed.Add(name);
            // The first add-in whose display name contains "gltf" or "glb" is used.
            if (name.Contains("gltf", StringComparison.OrdinalIgnoreCase)
                || name.Contains("glb", StringComparison.OrdinalIgnoreCase))
            {
                addIn = a; break;
            }
        }
        if (addIn == null)
            return "No glTF translator is installed in this Inventor (needs Inventor 2023+ or the Autodesk glTF Exporter add-in). Add-ins present: " + string.Join(", ", installed);

        try
        {
            // The add-in must be activated before its translator can be called.
            if (!(bool)addIn.Activated) addIn.Activate();

            dynamic context = app.TransientObjects.CreateTranslationContext();
            context.Type = 13059;                                  // kFileBrowseIOMechanism
            dynamic options = app.TransientObjects.CreateNameValueMap();
            dynamic medium = app.TransientObjects.CreateDataMedium();
            medium.FileName = outputGlbPath;

            // Translate the opened document to the GLB medium at the target path.
            addIn.SaveCopyAs(doc, context, options, medium);
            return null;
        }
        catch (Exception ex)
        {
            return $"glTF translator failed: {ex.Message}";
        }
    }

    // Attaches to an already-running Inventor instance through the running
    // object table, using only COM activation (no compile-time reference to PIAs).
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll", ExactSpelling = true)]
    static extern int GetActiveObject(ref Guid clsid, IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    static object? GetRunningInventor()
    {
        try
        {
            int hr = CLSIDFromProgID(ProgId, out Guid clsid);
            // A nonzero HRESULT means the ProgID is not registered, which is treated as not
            // running.
            if (hr != 0) return null;
            hr = GetActiveObject(ref clsid, IntPtr.Zero, out object obj);
            // GetActiveObject fails when no instance is registered in the running object table.
            return hr == 0 ? obj : null;
        }
        catch
        {
            return null; // Inventor not running
        }
    }
}
