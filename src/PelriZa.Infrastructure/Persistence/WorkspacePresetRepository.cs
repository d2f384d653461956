/*
 * Keeps a persisted list of workspace presets: any pinned entries plus at most five recent
 * unpinned ones, stored as JSON under the app data directory. Every public method takes the same
 * single-slot lock, loads the file into an in-memory cache if it has not been loaded yet, works on
 * that list, and for mutations writes the whole list back. Loading maps file items into domain
 * records and saving maps them back, so the domain types stay separate from the stored format.
 * Writes go to a temporary file first and then replace the real one.
 */
using System.Text.Json;
using PelriZa.Application.Workspaces;
using PelriZa.Contracts.Persistence;
using PelriZa.Infrastructure.Configuration;

namespace PelriZa.Infrastructure.Persistence;

public sealed class WorkspacePresetRepository : IWorkspacePresetService
{
    /// <summary>
    /// A count of one makes every read and write of the cache and the file run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Stays null until a method first loads the file; after that the list is reused.
    /// </summary>
    private List<WorkspacePreset>? _cache;
    private const int MaxRecent = 5;

    public async Task<IReadOnlyList<WorkspacePreset>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _cache ??= await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);
            // Returns a copy so callers cannot change the cached list.
            return _cache.ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveFromRequestAsync(CreateWorkspaceRequest request, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cache = _cache ?? await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);

            var preset = new WorkspacePreset(
                Id: Guid.NewGuid().ToString("N")[..12],
                Name: request.Name,
                RootPath: request.RootPath,
                Color: request.Color,
                Runners: request.RequestedRunners,
                EnvironmentVariables: request.EnvironmentVariables,
                IsPinned: false,
                CreatedAt: DateTime.UtcNow);

            // A repeated save with the same name and root path, compared case-insensitively,
            // replaces the older unpinned entry. Pinned entries are never removed here, so a
            // pinned match and the new entry can both exist.
            cache.RemoveAll(p => !p.IsPinned && string.Equals(p.Name, request.Name, StringComparison.OrdinalIgnoreCase)
                                               && string.Equals(p.RootPath, request.RootPath, StringComparison.OrdinalIgnoreCase));

            cache.Insert(0, preset);

            var pinned = cache.Where(p => p.IsPinned).ToList();
            // The new preset sits at index 0, so it is always kept. For example, with five earlier
            // unpinned entries and no match, six are unpinned after the insert, and the oldest one
            // is dropped. Pinned entries are never trimmed.
            var recent = cache.Where(p => !p.IsPinned).Take(MaxRecent).ToList();
            // Orders pinned entries first, then newest first by creation time.
            _cache = pinned.Concat(recent).OrderByDescending(p => p.IsPinned).ThenByDescending(p => p.CreatedAt).ToList();

            await SaveToDiskAsync(_cache, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task TogglePinAsync(string presetId, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cache = _cache ?? await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);

            for (var i = 0; i < cache.Count; i++)
            {
                if (cache[i].Id != presetId) continue;
                // Records are immutable, so the element is replaced by a copy with the flag
                // flipped. An unknown id changes nothing, but the list is still written.
                cache[i] = cache[i] with { IsPinned = !cache[i].IsPinned };
                break;
            }

            // Needed when the list was just loaded, so it becomes the cache.
            _cache = cache;
            await SaveToDiskAsync(cache, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DeleteAsync(string presetId, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cache = _cache ?? await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);
            // An unknown id removes nothing, but the file is still rewritten.
            cache.RemoveAll(p => p.Id == presetId);
            _cache = cache;

            await SaveToDiskAsync(cache, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private static async Task<List<WorkspacePreset>> LoadFromDiskAsync(CancellationToken cancellationToken)
    {
        // With no file yet, the list starts empty. The file is only created by the first save.
        if (!File.Exists(AppPaths.WorkspacePresetsPath))
            return [];

        await using var stream = new FileStream(AppPaths.WorkspacePresetsPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        var file = await JsonSerializer.DeserializeAsync<WorkspacePresetFile>(stream, JsonOptionsFactory.CreateDefaults(), cancellationToken).ConfigureAwait(false);

        // A null result from deserializing gives an empty list. The runner lists and the variable
        // dictionary are copied into new objects.
        return file?.Presets.Select(p => new WorkspacePreset(
            Id: p.Id,
            Name: p.Name,
            RootPath: p.RootPath,
            Color: p.Color,
            Runners: p.Runners.Select(a => new RequestedRunnerCount(a.RunnerId, a.Count)).ToList(),
            EnvironmentVariables: new Dictionary<string, string>(p.EnvironmentVariables),
            IsPinned: p.IsPinned,
            CreatedAt: p.CreatedAt)).ToList() ?? [];
    }

    private static async Task SaveToDiskAsync(List<WorkspacePreset> presets, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.AppDataDirectory);

        var file = new WorkspacePresetFile
        {
            Presets = presets.Select(p => new WorkspacePresetItem
            {
                Id = p.Id,
                Name = p.Name,
                RootPath = p.RootPath,
                Color = p.Color,
                Runners = p.Runners.Select(a => new WorkspacePresetRunner { RunnerId = a.RunnerId, Count = a.Count }).ToList(),
                EnvironmentVariables = new Dictionary<string, string>(p.EnvironmentVariables),
                IsPinned = p.IsPinned,
                CreatedAt = p.CreatedAt
            }).ToList()
        };

        // Serializing into a separate file means the real file is replaced only after the full
        // JSON has been written.
        var tempPath = AppPaths.WorkspacePresetsPath + ".tmp";
        await using var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await JsonSerializer.SerializeAsync(stream, file, JsonOptionsFactory.CreateDefaults(), cancellationToken).ConfigureAwait(false);
        // The handle must be closed before the move, or the temporary file is still open when it
        // is renamed.
        await stream.DisposeAsync().ConfigureAwait(false);
        File.Move(tempPath, AppPaths.WorkspacePresetsPath, overwrite: true);
    }
}
