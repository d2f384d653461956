/*
 * Keeps a short list of recently used paths, some of them pinned, in a JSON file and caches it in
 * memory after the first read. Every public method takes the same one-slot semaphore and loads the
 * file if the cache is empty. Methods that change the list then write all of it back before
 * releasing the semaphore. A missing, malformed or unreadable file loads as an empty list, and
 * saves go through a temporary file.
 */
using System.Text.Json;
using PelriZa.Application.Workspaces;
using PelriZa.Contracts.Persistence;
using PelriZa.Infrastructure.Configuration;

namespace PelriZa.Infrastructure.Persistence;

/// <summary>
/// Репозиторий для хранения недавних путей с помощью JSON файлов.
/// </summary>
public sealed class RecentPathsRepository : IRecentPathsService
{
    /// <summary>
    /// One slot, so only one operation runs at a time; a semaphore is used because the guarded code
    /// awaits file I/O.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Null until the first operation loads the file; after that the file is only written, never
    /// reread.
    /// </summary>
    private List<RecentPath>? _cache;
    /// <summary>
    /// Caps only unpinned entries; pinned ones are kept without limit.
    /// </summary>
    private const int MaxRecent = 5;

    /// <inheritdoc />
    public async Task<IReadOnlyList<RecentPath>> GetAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_cache == null)
            {
                _cache = await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);
            }

            // Returns a new list so callers cannot change the cached one.
            return _cache.ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task AddAsync(string path, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // May be the cached list itself, changed in place below while the lock is held.
            var paths = _cache ?? await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);

            // Case-insensitive, so paths differing only in letter case count as one entry.
            var existing = paths.FirstOrDefault(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                paths.Remove(existing);
            }

            // Добавляем в начало, сохраняя статус IsPinned если он уже был
            paths.Insert(0, new RecentPath(path, existing?.IsPinned ?? false));

            // Ограничиваем список: 5 обычных + все прикрепленные
            var final = new List<RecentPath>();
            // Also drops duplicates read from the file. Example: A pinned, B–F unpinned, adding G
            // gives G, A, B–F, and the result is A, G, B, C, D, E, with F dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Сначала добавляем все прикрепленные
            foreach (var p in paths.Where(p => p.IsPinned))
            {
                if (seen.Add(p.Path))
                {
                    final.Add(p);
                }
            }

            // Затем добавляем не более MaxRecent обычных, пропуская дубликаты
            int added = 0;
            foreach (var p in paths.Where(p => !p.IsPinned))
            {
                if (added >= MaxRecent) break;
                if (seen.Add(p.Path))
                {
                    final.Add(p);
                    added++;
                }
            }

            _cache = final;

            await SaveToDiskAsync(_cache, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task TogglePinAsync(string path, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var paths = _cache ?? await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);

            for (int i = 0; i < paths.Count; i++)
            {
                if (string.Equals(paths[i].Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    // The with-expression copies the record with the flag flipped, keeping its
                    // position; an unknown path changes nothing but is still saved.
                    paths[i] = paths[i] with { IsPinned = !paths[i].IsPinned };
                    break;
                }
            }

            // No trimming here, so unpinning can leave more than MaxRecent unpinned entries until
            // the next AddAsync.
            _cache = paths;
            await SaveToDiskAsync(paths, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task ClearUnpinnedAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var paths = _cache ?? await LoadFromDiskAsync(cancellationToken).ConfigureAwait(false);
            _cache = paths.Where(p => p.IsPinned).ToList();

            await SaveToDiskAsync(_cache, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private static async Task<List<RecentPath>> LoadFromDiskAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(AppPaths.RecentPathsPath))
        {
            return new List<RecentPath>();
        }

        try
        {
            await using var stream = new FileStream(AppPaths.RecentPathsPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
            var file = await JsonSerializer.DeserializeAsync<RecentPathsFile>(stream, JsonOptionsFactory.CreateDefaults(), cancellationToken).ConfigureAwait(false);
            return file?.Paths.Select(p => new RecentPath(p.Path, p.IsPinned)).ToList() ?? new List<RecentPath>();
        }
        catch (JsonException)
        {
            // Malformed JSON and I/O errors reset the history to empty; other exception types,
            // including cancellation, propagate.
            return new List<RecentPath>();
        }
        catch (IOException)
        {
             return new List<RecentPath>();
        }
    }

    private static async Task SaveToDiskAsync(List<RecentPath> paths, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.AppDataDirectory);

        var file = new RecentPathsFile
        {
            Paths = paths.Select(p => new RecentPathItem
            {
                Path = p.Path,
                IsPinned = p.IsPinned
            }).ToList()
        };

        // The real file is replaced only after the full JSON has been written here.
        var tempPath = AppPaths.RecentPathsPath + ".tmp";

        await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
        {
            await JsonSerializer.SerializeAsync(stream, file, JsonOptionsFactory.CreateDefaults(), cancellationToken).ConfigureAwait(false);
        }

        File.Move(tempPath, AppPaths.RecentPathsPath, overwrite: true);
    }
}
