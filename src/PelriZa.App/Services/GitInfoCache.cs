/*
 * Keeps per-folder git status summaries in memory and pushes fresh ones to UI subscribers. A
 * caller registers a provider for the active root and calls Start, which launches a background
 * loop; every 30 seconds the loop refreshes the cached folders at or under that root. GetCached
 * returns null on a miss and starts a fetch. Each refresh asks IGitService for status, wraps it in
 * a GitInfoSnapshot, stores it by case-insensitive path and posts it to every subscriber on the
 * Avalonia UI thread. Disposing the cache stops the loop and empties the cache and the subscriber
 * list.
 */
using PelriZa.Application.Git;
using PelriZa.Application.Logging;
using PelriZa.Domain.Git;
using Avalonia.Threading;

namespace PelriZa.App.Services;

/// <summary>
/// Read-only summary of one repository's status; a null GitRepoInfo gives IsGitRepo false, a null
/// Branch and zero counts, so a folder that is not a repository still gets a cache entry.
/// </summary>
public sealed class GitInfoSnapshot
{
    public string Branch { get; }
    public bool IsDetached { get; }
    public bool IsGitRepo { get; }
    public int TotalInsertions { get; }
    public int TotalDeletions { get; }
    public int ChangeCount { get; }

    public GitInfoSnapshot(GitRepoInfo? info)
    {
        if (info == null)
        {
            IsGitRepo = false;
            return;
        }

        IsGitRepo = true;
        // A detached head wraps the branch text in parentheses, so a Branch of main is shown as
        // (main).
        Branch = info.IsDetached ? $"({info.Branch})" : info.Branch;
        IsDetached = info.IsDetached;
        // Totals add the per-change line counts: changes with 3/1 and 2/0 insertions/deletions
        // give 5 insertions, 1 deletion and a ChangeCount of 2.
        TotalInsertions = info.Changes.Sum(c => c.Insertions);
        TotalDeletions = info.Changes.Sum(c => c.Deletions);
        ChangeCount = info.Changes.Count;
    }
}

public sealed class GitInfoCache : IDisposable
{
    private readonly IGitService _gitService;
    private CancellationTokenSource? _loopCts;
    /// <summary>
    /// Marked volatile so the refresh loop sees a provider that was set from another thread.
    /// </summary>
    private volatile Func<string?>? _activeRootPathProvider;
    /// <summary>
    /// Keys compare case-insensitively, so C:\Repo and c:\repo share one entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, GitInfoSnapshot> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SubscriptionEntry> _subscribers = new();
    private readonly object _subscriberLock = new();

    public GitInfoCache(IGitService gitService)
    {
        _gitService = gitService;
    }

    public void SetActiveRootPathProvider(Func<string?> provider)
    {
        _activeRootPathProvider = provider;
    }

    /// <summary>
    /// Cancels and disposes any earlier loop before starting a new one, so repeated calls leave a
    /// single loop running; the loop task is not awaited and logs its own failures.
    /// </summary>
    public void Start()
    {
        _loopCts?.Cancel();
        _loopCts?.Dispose();
        _loopCts = new CancellationTokenSource();
        _ = RefreshLoopAsync(_loopCts.Token);
    }

    /// <summary>
    /// A miss returns null at once and starts a background fetch; its result reaches callers
    /// through Subscribe, not through this return value.
    /// </summary>
    public GitInfoSnapshot? GetCached(string rootPath)
    {
        if (_cache.TryGetValue(rootPath, out var cached))
            return cached;
        _ = RefreshPathAsync(rootPath);
        return null;
    }

    public IDisposable Subscribe(Action<string, GitInfoSnapshot?> callback)
    {
        var entry = new SubscriptionEntry(callback);
        lock (_subscriberLock)
            _subscribers.Add(entry);
        // Disposing the token removes this exact entry, so a callback subscribed twice has two
        // independent entries.
        return new SubscriptionToken(this, entry);
    }

    private void RemoveSubscription(SubscriptionEntry entry)
    {
        lock (_subscriberLock)
            _subscribers.Remove(entry);
    }

    public async Task RefreshNowAsync()
    {
        // Keys are copied first, so paths added while the refreshes run are left out; each path is
        // awaited before the next.
        var paths = _cache.Keys.ToArray();
        foreach (var path in paths)
            await RefreshPathAsync(path);
    }

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The wait comes before each refresh, so nothing is polled right after Start;
                    // cancellation during the wait ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(30), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Without a provider or an active root, this round does nothing.
                var activePath = _activeRootPathProvider?.Invoke();
                if (activePath == null)
                    continue;

                // Prefix match keeps cached folders under the active root, so the root "C:\a" also
                // refreshes "C:\a\b", but not its sibling "C:\ab".
                var paths = _cache.Keys.Where(p => p.Equals(activePath, StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(activePath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // When nothing under the active root is cached yet, the root itself is fetched so
                // that it enters the cache.
                if (paths.Length == 0)
                    paths = [activePath];

                foreach (var path in paths)
                {
                    if (ct.IsCancellationRequested)
                        break;
                    await RefreshPathAsync(path);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "GitInfoCache refresh loop terminated unexpectedly");
        }
    }

    /// <summary>
    /// A failure is only logged: any earlier snapshot stays in place and subscribers are not told.
    /// </summary>
    private async Task RefreshPathAsync(string rootPath)
    {
        try
        {
            var info = await _gitService.GetStatusAsync(rootPath);
            var snapshot = new GitInfoSnapshot(info);
            _cache[rootPath] = snapshot;
            NotifySubscribers(rootPath, snapshot);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "GitInfoCache refresh failed for " + rootPath);
        }
    }

    /// <summary>
    /// Copies the callbacks under the lock so Subscribe or unsubscribe calls during delivery cannot
    /// disturb the loop; the callbacks run later on the UI thread, and an exception from one does
    /// not stop the rest.
    /// </summary>
    private void NotifySubscribers(string rootPath, GitInfoSnapshot snapshot)
    {
        List<Action<string, GitInfoSnapshot?>> callbacks;
        lock (_subscriberLock)
            callbacks = _subscribers.Select(e => e.Callback).ToList();

        Dispatcher.UIThread.Post(() =>
        {
            foreach (var callback in callbacks)
            {
                try { callback(rootPath, snapshot); }
                catch { /* ignore */ }
            }
        });
    }

    public void Dispose()
    {
        _loopCts?.Cancel();
        _loopCts?.Dispose();
        _loopCts = null;
        _cache.Clear();
        lock (_subscriberLock)
            _subscribers.Clear();
    }

    private sealed class SubscriptionEntry
    {
        public SubscriptionEntry(Action<string, GitInfoSnapshot?> callback) => Callback = callback;
        public Action<string, GitInfoSnapshot?> Callback { get; }
    }

    private sealed class SubscriptionToken : IDisposable
    {
        private readonly SubscriptionEntry _entry;
        /// <summary>
        /// Set to null after the first Dispose so later calls do nothing.
        /// </summary>
        private GitInfoCache? _owner;

        public SubscriptionToken(GitInfoCache owner, SubscriptionEntry entry)
        {
            _owner = owner;
            _entry = entry;
        }

        public void Dispose()
        {
            _owner?.RemoveSubscription(_entry);
            _owner = null;
        }
    }
}
