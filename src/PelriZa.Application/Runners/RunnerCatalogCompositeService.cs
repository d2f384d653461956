using PelriZa.Domain.Runners;

namespace PelriZa.Application.Runners;

/// <summary>
/// Merges runners from the file-based catalog with detected system shell runners
/// so that System shell runners are discoverable in the runner selection UI.
/// </summary>
public sealed class RunnerCatalogCompositeService : IRunnerCatalogService
{
    private IRunnerCatalogService _fileCatalog;
    private IShellDetectionService _shellDetection;

    /// <summary>
    /// Initializes a composite catalog wrapping the file-based and shell-detection services.
    /// </summary>
    public RunnerCatalogCompositeService(
        IRunnerCatalogService fileCatalog,
        IShellDetectionService shellDetection)
    {
        _fileCatalog = fileCatalog;
        _shellDetection = shellDetection;
    }

    /// <summary>
    /// Returns the catalog's AiAgent runners, then the detected system shells,
    /// then the catalog's Custom runners.
    /// </summary>
    public async Task<IReadOnlyList<RunnerDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<RunnerDefinition> fileRunners = await _fileCatalog.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Runs only after the catalog load succeeds; a failure or cancellation there means
        // detection never starts.
        IReadOnlyList<RunnerDefinition> detectedShells = await _shellDetection.DetectAvailableShellsAsync(cancellationToken).ConfigureAwait(false);

        // Only the AiAgent and Custom catalog kinds are kept, so catalog entries of any other type never
        // appear here. Each kind keeps its catalog order, and an empty detection result simply
        // puts the two groups next to each other.
        return [.. fileRunners.Where(static a => a.Type == RunnerType.AiAgent), .. detectedShells, .. fileRunners.Where(static a => a.Type == RunnerType.Custom)];
    }

    /// <summary>
    /// Persists the given runners to the catalog, leaving out detected shell runners.
    /// Shell runners are derived from shell detection and are not stored in the catalog.
    /// </summary>
    public Task SaveAllAsync(IReadOnlyList<RunnerDefinition> runners, CancellationToken cancellationToken = default)
    {
        // Filtering here keeps detected shells out of the stored catalog, so they are detected
        // again on each load instead of being duplicated.
        List<RunnerDefinition> userRunners = [.. runners.Where(static a => a.Type is not RunnerType.System)];

        return _fileCatalog.SaveAllAsync(userRunners, cancellationToken);
    }

    /// <summary>
    /// Resets the runner catalog to its defaults, combined with any detected shell runners.
    /// This means a reset always restores both the file-defined and the shell-detected runners.
    /// </summary>
    public async Task<IReadOnlyList<RunnerDefinition>> ResetToDefaultsAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<RunnerDefinition> defaults = await _fileCatalog.ResetToDefaultsAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<RunnerDefinition> detectedShells = await _shellDetection.DetectAvailableShellsAsync(cancellationToken).ConfigureAwait(false);

        // Uses the same ordering as GetAllAsync so a reset list matches what a later load returns.
        return [.. defaults.Where(static a => a.Type == RunnerType.AiAgent), .. detectedShells, .. defaults.Where(static a => a.Type == RunnerType.Custom)];
    }
}
