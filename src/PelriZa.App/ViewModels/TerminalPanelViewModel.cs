using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.App.Services;
using PelriZa.Domain.Agents;

namespace PelriZa.App.ViewModels;

/// <summary>
/// One terminal panel of a workspace: its id, folder, status and the bridge to its page. Output
/// and bridge calls wait in one queue, in order, as scripts for the page; the panel's view runs
/// them once the page is ready. Input and resizes from the view go to the panel's terminal.
/// </summary>
public sealed partial class TerminalPanelViewModel : ObservableObject, IDisposable
{
    private readonly TerminalRuntimeService _runtime;
    private readonly ConcurrentQueue<string> _pendingScripts = new();
    private volatile bool _disposed;

    [ObservableProperty]
    private TerminalStatus _terminalStatus;

    public TerminalPanelViewModel(string panelId, string? rootPath, TerminalRuntimeService runtime)
    {
        PanelId = panelId;
        RootPath = rootPath;
        _runtime = runtime;
        Bridge = new TerminalBridge(Enqueue);
    }

    public string PanelId { get; }

    public string? RootPath { get; }

    public TerminalBridge Bridge { get; }

    /// <summary>
    /// Called from the terminal's output callback, on any thread. The chunk goes to the page as
    /// writeData with the Base64 of its UTF-8 bytes, e.g. "hi" becomes writeData("aGk=").
    /// </summary>
    public void AppendOutput(string data) =>
        Enqueue($"writeData({JsonSerializer.Serialize(Convert.ToBase64String(Encoding.UTF8.GetBytes(data)))})");

    /// <summary>
    /// The next script for the page, in the order output and bridge calls arrived.
    /// </summary>
    public bool TryDequeueScript(out string script) => _pendingScripts.TryDequeue(out script!);

    public Task SendInputAsync(string input) => _runtime.WriteAsync(PanelId, input);

    public Task ResizeAsync(int columns, int rows) => _runtime.ResizeAsync(PanelId, columns, rows);

    private void Enqueue(string script)
    {
        // A disposed panel's page is gone, so late output is dropped rather than kept.
        if (!_disposed)
            _pendingScripts.Enqueue(script);
    }

    public void Dispose()
    {
        _disposed = true;
        _pendingScripts.Clear();
    }
}

/// <summary>
/// The calls the window makes on a terminal page. Each is queued behind the output already
/// waiting, and completes once queued.
/// </summary>
public sealed class TerminalBridge
{
    private readonly Action<string> _enqueue;

    internal TerminalBridge(Action<string> enqueue) => _enqueue = enqueue;

    public Task SetThemeAsync(string background, string foreground) => Call("setTheme", background, foreground);

    public Task SetFontSizeAsync(int size) => Call("setFontSize", size);

    public Task SetVoiceShortcutsAsync(string toggle, string ptt) => Call("setVoiceShortcuts", toggle, ptt);

    /// <summary>
    /// Fits the terminal to its panel and reports the size; force also redraws every row.
    /// </summary>
    public Task RefreshAsync(bool force) => Call("refresh", force);

    private Task Call(string function, params object[] args)
    {
        _enqueue($"{function}({string.Join(",", args.Select(a => JsonSerializer.Serialize(a)))})");
        return Task.CompletedTask;
    }
}
