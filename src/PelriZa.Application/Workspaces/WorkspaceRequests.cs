namespace PelriZa.Application.Workspaces;

/// <summary>A folder the user opened before; pinned ones stay at the top.</summary>
public sealed record RecentPath(string Path, bool IsPinned);

/// <summary>How many panels of one runner a new workspace gets.</summary>
public sealed record RequestedRunnerCount(string RunnerId, int Count);

/// <summary>What the create form asks for.</summary>
public sealed record CreateWorkspaceRequest(
    string Name,
    string RootPath,
    IReadOnlyList<RequestedRunnerCount> RequestedRunners,
    IReadOnlyDictionary<string, string> EnvironmentVariables,
    string? Color,
    int Columns = 3);

/// <summary>A saved create request the user can open again.</summary>
public sealed record WorkspacePreset(
    string Id,
    string Name,
    string RootPath,
    string? Color,
    IReadOnlyList<RequestedRunnerCount> Runners,
    IReadOnlyDictionary<string, string> EnvironmentVariables,
    bool IsPinned,
    DateTime CreatedAt);
