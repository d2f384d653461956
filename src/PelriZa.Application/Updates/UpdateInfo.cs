/*
 * Immutable record with value equality that pairs the current version string with a new one.
 */
namespace PelriZa.Application.Updates;

public record UpdateInfo(string CurrentVersion, string NewVersion);
