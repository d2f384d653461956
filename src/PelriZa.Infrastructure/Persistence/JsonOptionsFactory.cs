using System.Text.Json;

namespace PelriZa.Infrastructure.Persistence;

/// <summary>
/// Provides shared JSON serialization options used across all persistence services.
/// </summary>
public static class JsonOptionsFactory
{
    /// <summary>
    /// A new instance is returned on every call, so callers may change it without affecting others.
    /// </summary>
    public static JsonSerializerOptions CreateDefaults() => new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
