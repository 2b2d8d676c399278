/*
 * Plain data shapes for workspace lookups: properties are set only at construction, and strings
 * default to empty rather than null.
 */
namespace EltaVik.Api;

public sealed class WorkspaceResolveDto
{
    public int WorkspaceId { get; init; }
    public string Slug { get; init; } = "";
    public string Name { get; init; } = "";
    public string TenantApiBaseUrl { get; init; } = "";
}

public sealed class UserWorkspaceDto
{
    public int WorkspaceId { get; init; }
    public string Slug { get; init; } = "";
    public string Name { get; init; } = "";
}

public sealed class UserSettingDto
{
    /// <summary>
    /// Unlike the other strings here, this may be null.
    /// </summary>
    public string? Value { get; init; }
}
