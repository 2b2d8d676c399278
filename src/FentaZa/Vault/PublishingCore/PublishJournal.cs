/*
 * Keeps an on-disk record of one publish, so a caller can see which steps already finished for a
 * Vault version and read back the stored result. The constructor names both files after the
 * SHA-256 hex of the identity. It holds an exclusive lock file for the journal's lifetime, until
 * Dispose, and loads the state or resets it by version. Each mark method and Finish rewrites the
 * whole state through Save.
 */
namespace FentaZa.Vault.PublishingCore;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class PublishJournal : IDisposable
{
    readonly FileStream lease;
    readonly string path;
    JournalState state;
    public int Version => state.Version;
    public bool Complete => state.Complete;
    /// <summary>
    /// Null until Finish has run; the ! only silences the compiler.
    /// </summary>
    public PublishingResult Result => state.Result!;
    public PublishJournal(string directory, string identity, int version, long iteration)
    {
        Directory.CreateDirectory(directory);
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        path = Path.Combine(directory, name + ".json");
        // FileShare.None makes a second journal for the same identity fail to open while this one
        // holds the lock.
        lease = new(Path.Combine(directory, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            state = File.Exists(path) ? JsonSerializer.Deserialize<JournalState>(File.ReadAllText(path)) ?? throw new PublishingValidationException("Publisher journal is invalid.") : new();
            // With stored version 3 and iteration 10, version 2 throws and version 3 with
            // iteration 11 throws. Version 3 with iteration 10 keeps the state. A stored iteration
            // of 0 accepts any iteration.
            if (version < state.Version || version == state.Version && state.IterationId != 0 && state.IterationId != iteration) throw new PublishingValidationException("An older or conflicting Vault version cannot overwrite the newer synchronization.");
            // A newer version drops every recorded step and saves the fresh state at once.
            if (version > state.Version) { state = new() { Version = version, IterationId = iteration }; Save(); }
        }
        catch { lease.Dispose(); throw; }
    }

    public bool BomPublished => state.BomPublished;
    public void MarkBomPublished() { state.BomPublished = true; Save(); }
    public int? PdfDocumentId => state.PdfDocumentId;
    public void PdfPublished(int documentId) { state.PdfDocumentId = documentId; Save(); }
    public void Finish(PublishingResult result) { state.Result = result; state.Complete = true; Save(); }
    void Save()
    {
        // Writes to a .new file and flushes it to disk before the move replaces the journal, so an
        // interrupted save leaves the old journal whole.
        using (var stream = new FileStream(path + ".new", FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, state); stream.Flush(true); }
        File.Move(path + ".new", path, true);
    }
    public void Dispose() => lease.Dispose();
    private sealed class JournalState
    {
        public int Version { get; set; }
        public long IterationId { get; set; }
        public bool Complete { get; set; }
        public bool BomPublished { get; set; }
        public int? PdfDocumentId { get; set; }
        public PublishingResult? Result { get; set; }
    }
}

public sealed record PublishingResult(int ParentEntityId, int DrawingEntityId, int StoredFileId,
    string Revision, bool Replayed);
