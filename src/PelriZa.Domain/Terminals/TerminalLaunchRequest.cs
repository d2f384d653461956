/*
 * Holds everything needed to launch one panel's terminal process: the command and its arguments,
 * working directory, environment, and column and row counts.
 */
namespace PelriZa.Domain.Terminals;

public sealed record TerminalLaunchRequest(
    string WorkspaceId,
    string PanelId,
    string Command,
    IReadOnlyList<string> Args,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string> EnvironmentVariables,
    int Columns,
    int Rows);
