namespace PelriZa.Domain.Auth;

/// <summary>
/// The signed-in user as the identity provider describes them.
/// </summary>
public sealed record UserInfo(string Id, string? DisplayName, string? Email);
