using System.Collections.Generic;

namespace PelriZa.Domain.Workspaces;

/// <summary>Declarative panel definition.</summary>
public sealed record PanelDefinition(
    string Id,
    string RunnerId,
    string Command,
    IReadOnlyList<string> Args,
    string WorkingDirectory);
