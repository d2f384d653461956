/*
 * Update flow: check for an update, download it with integer progress, then apply and restart.
 */
namespace PelriZa.Application.Updates;

using System.Threading.Tasks;

public interface IUpdateService
{
    bool IsInstalled { get; }
    string GetCurrentVersion();
    Task<UpdateInfo?> CheckForUpdateAsync();
    Task DownloadUpdateAsync(IProgress<int>? progress = null);
    Task ApplyUpdateAndRestart();
}
