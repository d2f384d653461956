using PelriZa.Application.Logging;
using PelriZa.Application.Updates;
using Velopack;
using Velopack.Sources;

namespace PelriZa.Infrastructure.Updates;

/// <summary>
/// Реализация IUpdateService через Velopack SimpleWebSource.
/// Проверяет наличие релизов на сервере обновлений.
/// В Debug (не установленное) — работает в no-op режиме.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    /// <summary>Экземпляр Velopack UpdateManager.</summary>
    private readonly UpdateManager _updateManager;

    /// <summary>Последний проверенный UpdateInfo для последующего скачивания.</summary>
    private Velopack.UpdateInfo? _latestVelopackUpdate;

    /// <summary>
    /// Создаёт сервис обновлений с источником SimpleWebSource.
    /// </summary>
    public VelopackUpdateService()
    {
        var source = new SimpleWebSource("https://updates.example/releases");
        _updateManager = new UpdateManager(source);
    }

    /// <inheritdoc />
    public bool IsInstalled => _updateManager.IsInstalled;

    /// <inheritdoc />
    public string GetCurrentVersion()
    {
        try
        {
            // Velopack возвращает SemanticVersion — приводим к строке
            return _updateManager.CurrentVersion?.ToString() ?? GetAssemblyVersion();
        }
        catch
        {
            return GetAssemblyVersion();
        }
    }

    /// <summary>Версия сборки (три компонента) или "dev", если недоступна.</summary>
    private static string GetAssemblyVersion()
    {
        return typeof(VelopackUpdateService).Assembly.GetName().Version?.ToString(3) ?? "dev";
    }

    /// <inheritdoc />
    public async Task<PelriZa.Application.Updates.UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            // An app not installed through Velopack returns null without contacting the server.
            if (!_updateManager.IsInstalled)
            {
                AppLog.Info("Velopack: app is not installed via Velopack, skipping update check");
                return null;
            }

            AppLog.Info($"Velopack: checking for updates (current: {_updateManager.CurrentVersion})");
            var update = await _updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                AppLog.Info("Velopack: no update available from server");
                return null;
            }

            // The result is cached so that DownloadUpdateAsync can skip a second check.
            _latestVelopackUpdate = update;

            var info = new PelriZa.Application.Updates.UpdateInfo(
                _updateManager.CurrentVersion?.ToString() ?? "0.0.0",
                update.TargetFullRelease.Version.ToString());

            AppLog.Info($"Velopack: update available {info.CurrentVersion} → {info.NewVersion}");
            return info;
        }
        catch (Exception ex)
        {
            // Every failure is logged and returned as null, the same as "no update".
            AppLog.Warning(ex, "Velopack: update check failed");
            return null;
        }
    }

    /// <inheritdoc />
    public async Task DownloadUpdateAsync(IProgress<int>? progress = null)
    {
        // The cached check is used if one exists. Otherwise the check runs again, and this throws
        // when there is no update.
        Velopack.UpdateInfo? update = _latestVelopackUpdate;
        if (update is null)
        {
            update = await _updateManager.CheckForUpdatesAsync()
                ?? throw new InvalidOperationException("No update available.");
        }

        // Velopack ожидает Action<int>, прогресс передаётся через IProgress<int>.Report
        await _updateManager.DownloadUpdatesAsync(update, i => progress?.Report(i));
    }

    /// <inheritdoc />
    public Task ApplyUpdateAndRestart()
    {
        // Passing null applies the update that was already downloaded and restarts the app.
        _updateManager.ApplyUpdatesAndRestart(null);
        return Task.CompletedTask;
    }
}
