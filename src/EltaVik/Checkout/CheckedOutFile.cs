/*
 * Plain record of a stored file checked out to a local path, with its checkout time, read-only
 * flag and optional original hash.
 */
namespace EltaVik.Checkout;

public sealed class CheckedOutFile
{
    public int StoredFileId { get; init; }
    public string LocalPath { get; init; } = "";
    public string OriginalFileName { get; init; } = "";
    public DateTime CheckedOutUtc { get; init; }
    public bool IsReadOnly { get; init; }
    public string? OriginalHash { get; init; }
}
