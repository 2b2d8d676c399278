/*
 * Serializable connection settings kept in connection.json or the legacy EltaVik.json. With
 * System.Text.Json, a property missing from the file keeps the initializer default shown here, and
 * AuthenticationMode keeps the enum's zero value.
 */
namespace EltaVik.Config;

public sealed class ConnectionSettings
{
    public string CoreBaseUrl { get; set; } = "https://core.fentaza.example";
    public int WorkspaceId { get; set; } = 0;
    public string WorkspaceSlug { get; set; } = "";
    public string TenantApiBaseUrl { get; set; } = "";
    public bool DebugMode { get; set; }
    public bool RememberMe { get; set; }
    public bool WindowVisible { get; set; } = true;
    public string WorkspaceName { get; set; } = "";
    public AuthenticationMode AuthenticationMode { get; set; }
    public int? InventorThumbnailPropertyDefId { get; set; }
    public string InventorThumbnailTarget { get; set; } = "LinkedDefinition";
    public string WorkspaceEntry { get; set; } = "";
    /// <summary>
    /// Starts as an empty list so it is never null unless the JSON explicitly sets it to null.
    /// </summary>
    public List<string> WorkspaceHistory { get; set; } = new();
}
