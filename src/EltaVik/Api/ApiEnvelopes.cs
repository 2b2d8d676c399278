/*
 * Defines the shapes exchanged with the remote API: a generic success-or-error envelope, an
 * exception type that carries the HTTP status and an optional error code, and the DTOs for paged
 * entity search results.
 */
namespace EltaVik.Api;

public sealed class ApiEnvelope<T>
{
    public bool Ok { get; init; }
    public T? Data { get; init; }
    public ApiError? Error { get; init; }
}

public sealed class ApiError
{
    public string Message { get; init; } = "";
    public string? Code { get; init; }
    public int? Status { get; init; }
}

/// <summary>Thrown when the API returns a non-success or ok=false response.</summary>
public sealed class ApiException(string message, System.Net.HttpStatusCode statusCode, string? code = null)
    : Exception(message)
{
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
    public string? Code { get; } = code;
}

/// <summary>
/// Total and Rows can differ, since Total is taken from the response as sent and Rows is just the
/// list that was deserialized.
/// </summary>
public sealed class EntitySearchResultDto
{
    public int Total { get; init; }
    public List<EntitySearchRowDto> Rows { get; init; } = new();
}

public sealed class EntitySearchRowDto
{
    public int EntityId { get; init; }
    public int EntityVerId { get; init; }

    /// <summary>
    /// The attribute fixes the JSON key to lowercase "properties", whatever naming policy the
    /// serializer uses.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("properties")]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Properties { get; init; }

    /// <summary>
    /// Gives an empty string when Properties is null, has no "Name" key, or holds a non-string
    /// value; for example a JSON number 5 under "Name" gives "".
    /// </summary>
    public string Name
    {
        get
        {
            if (Properties is not null && Properties.TryGetValue("Name", out var nameEl)
                && nameEl.ValueKind == System.Text.Json.JsonValueKind.String)
                return nameEl.GetString() ?? "";
            return "";
        }
    }
}
