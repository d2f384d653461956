namespace PelriZa.Domain.Auth;

/// <summary>
/// Tokens issued by the identity provider at sign-in; ExpiresAt is when the access token lapses.
/// </summary>
public sealed record AuthTokens(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt);
