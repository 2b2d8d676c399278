using EltaVik.Config;

namespace EltaVik.Auth;

/// <summary>
/// Where AuthManager keeps the saved session: user tokens and the integration API key.
/// </summary>
public interface IAuthStorage
{
    StoredTokens? LoadTokens();
    void SaveTokens(StoredTokens tokens);
    void ClearTokens();
    StoredApiKey? LoadApiKey();
    void SaveApiKey(StoredApiKey credential);
    void ClearApiKey();
}
