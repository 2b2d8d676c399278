/*
 * Login result holding token details: access token, refresh token and expiration, with
 * empty-string tokens by default.
 */
using System;

namespace EltaVik.Api;

public sealed class LoginResponse
{
    public TokenResponse TokenInfo { get; init; } = new();
}

public sealed class TokenResponse
{
    public string Token { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public DateTime Expiration { get; init; }
}
