using PelriZa.Application.Auth;

namespace PelriZa.Infrastructure.Auth;

/// <summary>
/// Picks the token store. FallbackTokenStore is the only store the program has, so every platform
/// gets it.
/// </summary>
public static class TokenStoreFactory
{
	public static ITokenStore Create() => new FallbackTokenStore();
}
