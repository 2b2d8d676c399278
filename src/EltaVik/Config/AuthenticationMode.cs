namespace EltaVik.Config;

/// <summary>
/// How Connect signs in: as a user (email and password, Microsoft or Google), or as a worker with
/// an integration API key.
/// </summary>
public enum AuthenticationMode
{
    User,
    ApiKey,
}
