/*
 * Authentication contract for signing in and out, reading the access token and user, plus a store
 * that loads, saves and clears tokens.
 */
namespace PelriZa.Application.Auth;

using PelriZa.Domain.Auth;

public interface IAuthService
{
    Task<UserInfo> LoginAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync();
    Task<string> GetAccessTokenAsync();
    Task<UserInfo?> GetCurrentUserAsync();
    bool IsAuthenticated { get; }
}

public interface ITokenStore
{
    Task<AuthTokens?> LoadAsync();
    Task SaveAsync(AuthTokens tokens);
    Task ClearAsync();
}
