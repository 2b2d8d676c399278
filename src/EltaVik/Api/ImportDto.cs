/*
 * Import definition (id and name) and import batch (id, primary entity and status) carriers with
 * empty-string defaults.
 */
namespace EltaVik.Api;

public sealed class ImportDefDto
{
    public int ImportDefId { get; init; }
    public string Name { get; init; } = "";
}

public sealed class ImportBatchDto
{
    public int ImportBatchId { get; init; }
    public int PrimaryEntityId { get; init; }
    public string Status { get; init; } = "";
}
