/*
 * Loads and saves the workspace session as JSON on disk, mapping between persisted file shapes
 * (SessionFile and its nested items) and domain records such as WorkspaceSession and
 * WorkspaceDefinition. One semaphore lets only one load or save touch the files at a time. Loading
 * tries the primary file first, then a ".bak" copy, and copies a readable backup back over the
 * primary. Saving copies the current primary to the backup, writes the new JSON to a ".tmp" file,
 * then moves it over the primary. Saving an empty session is skipped when the existing non-empty
 * file cannot be loaded.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using PelriZa.Application.Sessions;
using PelriZa.Contracts.Persistence;
using PelriZa.Domain.VoiceInput;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Configuration;

namespace PelriZa.Infrastructure.Persistence;

public sealed class SessionRepository : ISessionService, IDisposable
{
    /// <summary>
    /// One permit, so LoadAsync and SaveAsync on this instance never interleave their reads, copies
    /// and moves of the primary, backup and temp files.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Static, so it is computed once from AppPaths.SessionPath when the type is first used.
    /// </summary>
    private static readonly string BackupPath = AppPaths.SessionPath + ".bak";

    public async Task<WorkspaceSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try block. A wait cancelled before the permit is acquired
        // throws here and never reaches the Release in finally.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<WorkspaceSession?> LoadCoreAsync(CancellationToken cancellationToken)
    {
        // A loadable primary wins, and the backup is not read at all.
        var primary = await TryLoadFileAsync(AppPaths.SessionPath, cancellationToken).ConfigureAwait(false);
        if (primary is not null)
        {
            return primary;
        }

        // Reached when the primary is missing, empty, unparsable or unreadable; the backup is
        // held to the same tests.
        var backup = await TryLoadFileAsync(BackupPath, cancellationToken).ConfigureAwait(false);
        if (backup is not null)
        {
            try
            {
                // Puts the good backup back in the primary slot. The next SaveAsync then copies
                // this restored primary into ".bak" again before writing.
                File.Copy(BackupPath, AppPaths.SessionPath, overwrite: true);
            }
            catch
            {
                // Best-effort restore; the loaded backup is still returned if this fails.
            }
        }

        // Null only when neither file yields a session, so callers treat that as "no saved
        // session".
        return backup;
    }

    /// <summary>
    /// Returns null rather than throwing for a missing file, a zero-length file, JSON errors and
    /// I/O errors (a file with no workspaces loads). Each of these lets the caller try the backup.
    /// </summary>
    private static async Task<WorkspaceSession?> TryLoadFileAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // FileShare.Read lets other readers open the file at the same time but blocks writers
            // while it is being parsed.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            if (stream.Length == 0)
            {
                return null;
            }

            // The deserializer returns null when the JSON is the literal null, which the check
            // below turns into a backup fallback.
            var sessionFile = await JsonSerializer.DeserializeAsync<SessionFile>(
                stream,
                JsonOptionsFactory.CreateDefaults(),
                cancellationToken).ConfigureAwait(false);

            if (sessionFile is null)
            {
                return null;
            }

            var workspaces = sessionFile.Workspaces.Select(MapToWorkspaceDefinition).ToList();
            // Each persisted debug-config item becomes a DebugConfig record under the same key.
            var debugConfigs = sessionFile.DebugConfigs.ToDictionary(
                kv => kv.Key,
                kv => new DebugConfig(
                    kv.Value.SelectedProjectName,
                    kv.Value.BuildScope,
                    kv.Value.BuildConfiguration,
                    kv.Value.SelectedLaunchProfile));

            // The model size is stored as text. Enum.TryParse is case-sensitive here, so a name it
            // cannot match falls back to WhisperModelSize.Base instead of failing the whole load.
            // For example, "Huge" or "base" both load as Base.
            var voiceInputSettings = sessionFile.VoiceInputSettings != null ? new VoiceInputSettings(
                sessionFile.VoiceInputSettings.IsEnabled,
                sessionFile.VoiceInputSettings.Language,
                Enum.TryParse<WhisperModelSize>(sessionFile.VoiceInputSettings.ModelSize, out var modelSize) ? modelSize : WhisperModelSize.Base,
                sessionFile.VoiceInputSettings.ToggleShortcut,
                sessionFile.VoiceInputSettings.PttShortcut,
                sessionFile.VoiceInputSettings.SendToActivePanel,
                sessionFile.VoiceInputSettings.CopyToClipboard,
                sessionFile.VoiceInputSettings.MicrophoneDeviceName) : null;

            // OperationCanceledException and the InvalidOperationException thrown for unknown
            // layout node types are not caught below. They propagate out of LoadAsync rather than
            // triggering the backup fallback.
            return new WorkspaceSession(
                sessionFile.Version,
                sessionFile.ActiveWorkspaceId,
                sessionFile.WorkspaceOrder,
                workspaces,
                sessionFile.ThemePreference,
                sessionFile.TerminalFontSize,
                sessionFile.AutoDownloadUpdates,
                debugConfigs,
                sessionFile.AgentPanelExpanded,
                voiceInputSettings,
                sessionFile.DefaultShellId,
                sessionFile.EnableDebugLogging);
        }
        catch (JsonException)
        {
            // Corrupted primary: let caller fall through to backup. Don't touch the file
            // here — fall-through logic decides whether to overwrite.
            return null;
        }
        catch (IOException)
        {
            // Also covers the file being deleted between the Exists check and the open, and a file
            // held by another process.
            return null;
        }
    }

    /// <summary>
    /// Holds the same lock as LoadAsync for the whole guard, backup copy, temp write and final
    /// move.
    /// </summary>
    public async Task SaveAsync(WorkspaceSession session, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Refuse to wipe user data: an empty session replaces a non-empty file only when that
            // file loads (its workspaces were deleted); an unreadable one is kept untouched.
            if (session.Workspaces.Count == 0 && File.Exists(AppPaths.SessionPath))
            {
                var existingInfo = new FileInfo(AppPaths.SessionPath);
                // A zero-length primary counts as replaceable. A non-empty primary that fails
                // TryLoadFileAsync makes the method return without writing anything and without an
                // error.
                if (existingInfo.Length > 0 && await TryLoadFileAsync(AppPaths.SessionPath, cancellationToken).ConfigureAwait(false) is null) return;
            }

            // Creates the folder on first run. It is a no-op when the folder already exists.
            Directory.CreateDirectory(AppPaths.AppDataDirectory);

            // Snapshot the current session file (if any) to the .bak slot before overwriting,
            // so a write interruption leaves us with at least one known-good copy.
            if (File.Exists(AppPaths.SessionPath))
            {
                try
                {
                    // Runs only when a primary exists, so on first save no backup is created.
                    File.Copy(AppPaths.SessionPath, BackupPath, overwrite: true);
                }
                catch
                {
                    // Non-fatal — the primary write below is what matters.
                }
            }

            var sessionFile = new SessionFile
            {
                Version = session.Version,
                ActiveWorkspaceId = session.ActiveWorkspaceId,
                ThemePreference = session.ThemePreference,
                TerminalFontSize = session.TerminalFontSize,
                AutoDownloadUpdates = session.AutoDownloadUpdates,
                EnableDebugLogging = session.EnableDebugLogging,
                AgentPanelExpanded = session.AgentPanelExpanded,
                DefaultShellId = session.DefaultShellId,
                WorkspaceOrder = [.. session.WorkspaceOrder],
                Workspaces = [.. session.Workspaces.Select(MapToWorkspaceFileItem)],
                DebugConfigs = session.DebugConfigs?.ToDictionary(
                    kv => kv.Key,
                    kv => new DebugConfigFileItem
                    {
                        SelectedProjectName = kv.Value.SelectedProjectName,
                        BuildScope = kv.Value.BuildScope,
                        BuildConfiguration = kv.Value.BuildConfiguration,
                        SelectedLaunchProfile = kv.Value.SelectedLaunchProfile
                    }) ?? [],
                VoiceInputSettings = session.VoiceInputSettings != null ? new VoiceInputSettingsFileItem
                {
                    IsEnabled = session.VoiceInputSettings.IsEnabled,
                    Language = session.VoiceInputSettings.Language,
                    ModelSize = session.VoiceInputSettings.ModelSize.ToString(),
                    ToggleShortcut = session.VoiceInputSettings.ToggleShortcut,
                    PttShortcut = session.VoiceInputSettings.PttShortcut,
                    SendToActivePanel = session.VoiceInputSettings.SendToActivePanel,
                    CopyToClipboard = session.VoiceInputSettings.CopyToClipboard,
                    MicrophoneDeviceName = session.VoiceInputSettings.MicrophoneDeviceName
                } : null
            };

            // The temp file sits beside the primary, so the move below stays on the same volume.
            var tempPath = AppPaths.SessionPath + ".tmp";
            try
            {
                // The using block ends before File.Move, so the stream is flushed and closed and
                // the temp file is no longer locked when it is moved.
                await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
                {
                    await JsonSerializer.SerializeAsync(
                        stream,
                        sessionFile,
                        JsonOptionsFactory.CreateDefaults(),
                        cancellationToken).ConfigureAwait(false);
                }

                // The primary is replaced only after serialization fully succeeds. A failure
                // mid-write leaves the old primary and the backup in place.
                File.Move(tempPath, AppPaths.SessionPath, overwrite: true);
            }
            catch
            {
                try
                {
                    // Cleanup failures are swallowed so they cannot hide the original exception.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }

                // Rethrows the original exception after cleanup, so callers see the write or move
                // failure.
                throw;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private static WorkspaceDefinition MapToWorkspaceDefinition(WorkspaceFileItem item)
    {
        // Each persisted panel becomes a PanelDefinition.
        var panels = item.Panels.Select(MapToPanelDefinition).ToList();
        // The layout tree is rebuilt recursively through MapToLayoutNode and MapToSplitLayoutNode.
        var layout = MapToLayoutNode(item.Layout);

        return new WorkspaceDefinition(
            item.Id,
            item.Name,
            item.RootPath,
            new Dictionary<string, string>(item.EnvironmentVariables),
            panels,
            layout,
            item.Color,
            item.Columns);
    }

    private static PanelDefinition MapToPanelDefinition(PanelFileItem item)
    {
        return new PanelDefinition(
            item.Id,
            item.RunnerId,
            item.Command,
            item.Args.ToList(),
            item.WorkingDirectory);
    }

    private static LayoutNode MapToLayoutNode(LayoutFileNode node)
    {
        // Dispatches on the stored type string, which is exactly "split" or "leaf" as written by
        // MapToLayoutFileNode.
        return node.Type switch
        {
            "split" => MapToSplitLayoutNode(node),
            "leaf" => new LeafLayoutNode(node.PanelId),
            _ => throw new InvalidOperationException($"Unknown layout node type: '{node.Type}'")
        };
    }

    private static SplitLayoutNode MapToSplitLayoutNode(LayoutFileNode node)
    {
        // Recurses into each child, so nested splits and leaves map at any depth.
        var children = node.Children.Select(MapToLayoutNode).ToList();
        var sizes = node.Sizes.ToList();
        // A missing orientation, and any value other than the two accepted ones, becomes
        // "horizontal".
        var orientation = node.Orientation ?? "horizontal";

        // Preserve orientation exactly; only validate invariants
        if (orientation != "horizontal" && orientation != "vertical")
        {
            orientation = "horizontal";
        }

        // Validate sizes match children count
        if (sizes.Count != children.Count)
        {
            // When the counts disagree, sizes are reset to equal shares. For 3 children with 2
            // stored sizes, each child gets 1.0 / 3 ≈ 0.333. With zero children, the Select yields
            // an empty list and the 1.0 is never used.
            var equalSize = children.Count > 0 ? 1.0 / children.Count : 1.0;
            sizes = children.Select(_ => equalSize).ToList();
        }

        return new SplitLayoutNode(orientation, children, sizes);
    }

    private static WorkspaceFileItem MapToWorkspaceFileItem(WorkspaceDefinition workspace)
    {
        return new WorkspaceFileItem
        {
            Id = workspace.Id,
            Name = workspace.Name,
            RootPath = workspace.RootPath,
            Color = workspace.Color,
            Columns = workspace.Columns,
            EnvironmentVariables = new Dictionary<string, string>(workspace.EnvironmentVariables),
            Panels = [.. workspace.Panels.Select(MapToPanelFileItem)],
            Layout = MapToLayoutFileNode(workspace.Layout)
        };
    }

    /// <summary>
    /// Args is copied into a new list for the file item.
    /// </summary>
    private static PanelFileItem MapToPanelFileItem(PanelDefinition panel)
    {
        return new PanelFileItem
        {
            Id = panel.Id,
            RunnerId = panel.RunnerId,
            Command = panel.Command,
            Args = panel.Args.ToList(),
            WorkingDirectory = panel.WorkingDirectory
        };
    }

    private static LayoutFileNode MapToLayoutFileNode(LayoutNode node)
    {
        // Only SplitLayoutNode is matched explicitly. Every other node is cast to LeafLayoutNode,
        // and that cast throws InvalidCastException for any other LayoutNode subtype.
        return node switch
        {
            SplitLayoutNode split => new LayoutFileNode
            {
                Type = "split",
                Orientation = split.Orientation,
                Children = [.. split.Children.Select(MapToLayoutFileNode)],
                Sizes = [.. split.Sizes]
            },
            _ => new LayoutFileNode
            {
                Type = "leaf",
                PanelId = ((LeafLayoutNode)node).PanelId
            }
        };
    }

    public void Dispose()
    {
        // Disposes the semaphore. Later LoadAsync or SaveAsync calls then throw
        // ObjectDisposedException from the wait.
        _lock.Dispose();
    }
}
