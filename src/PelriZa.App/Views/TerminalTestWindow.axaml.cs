/*
 * Hosts a local xterm.js page in a WebView and connects it to a cmd shell running under a ConPTY
 * host. Opening the window creates the WebView and navigates it to Assets/terminal.html. The first
 * completed navigation starts a 100 ms flush timer and the shell. Shell output is queued from the
 * host's events, and the timer drains it into the page as base64 through a writeData script call.
 * Keystrokes reach the shell from two places: JSON "input" and "resize" messages from the page,
 * and window-level tunnelling key and text handlers. Status text is posted to the UI thread, and
 * closing the window tears everything down in reverse order.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AvaloniaWebView;
using PelriZa.Domain.Terminals;
using PelriZa.Infrastructure.Terminals;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelriZa.App.Views;

public partial class TerminalTestWindow : Window
{
    private AvaloniaWebView.WebView? _webView;
    private ConPtyTerminalHost? _pty;
    private bool _navigationDone;
    private bool _xtermReady;
    /// <summary>
    /// Filled by OnPtyOutput and drained only by OnFlushTick, so the concurrent queue is the
    /// hand-off between the host's events and the UI-thread timer.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingOutput = new();
    private DispatcherTimer? _flushTimer;

    public TerminalTestWindow()
    {
        InitializeComponent();

        // Tunnel routing lets the window see key and text events before the WebView child does, so
        // the handlers can claim them by setting Handled.
        AddHandler(InputElement.KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);
        AddHandler(InputElement.TextInputEvent, OnTunnelTextInput, RoutingStrategies.Tunnel);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        SetStatus("Creating WebView...");

        try
        {
            _webView = new AvaloniaWebView.WebView();
            _webView.WebMessageReceived += OnWebMessage;
            _webView.NavigationCompleted += OnNavigationCompleted;

            var htmlPath = Path.Combine(AppContext.BaseDirectory, "Assets", "terminal.html");
            SetStatus($"HTML exists: {File.Exists(htmlPath)}");
            if (File.Exists(htmlPath))
            {
                // The WebView navigates only when the file exists, since the Url is set only in
                // that case.
                _webView.Url = new Uri(htmlPath);
            }

            var host = this.FindControl<ContentControl>("WebViewHost");
            // If the named host control is missing, this throws a NullReferenceException, which
            // the catch below reports in the status bar.
            host!.Content = _webView;
            SetStatus("WebView added, waiting for navigation...");
        }
        catch (Exception ex)
        {
            SetStatus($"WebView ERROR: {ex.Message}");
        }
    }

    private void OnNavigationCompleted(object? sender, EventArgs e)
    {
        // A later navigation (a reload) keeps the running timer and shell.
        if (_navigationDone) return;
        _navigationDone = true;
        SetStatus("Navigation done. Starting PTY + flush timer...");

        _flushTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _flushTimer.Tick += OnFlushTick;
        _flushTimer.Start();

        // The continuation runs only when the task faults, and then reports the exception message.
        _ = StartPtyAsync().ContinueWith(t =>
        {
            SetStatus($"PTY start failed: {t.Exception?.Message}");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private async void OnFlushTick(object? sender, EventArgs e)
    {
        if (_webView is null || !_navigationDone) return;

        // Readiness is assumed as soon as one probe script completes without throwing. Until then
        // each tick returns early and output keeps queuing.
        if (!_xtermReady)
        {
            try
            {
                await _webView.ExecuteScriptAsync("typeof writeData");
                _xtermReady = true;
                SetStatus("xterm.js confirmed ready via ExecuteScriptAsync");
            }
            catch
            {
                return;
            }
        }

        // Each chunk is UTF-8 encoded and then base64 encoded, and the result is JSON-serialized
        // into a quoted JS string literal. After a failure the loop stops, and the chunks still
        // queued wait for the next tick.
        while (_pendingOutput.TryDequeue(out var text))
        {
            try
            {
                var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                await _webView.ExecuteScriptAsync($"writeData({JsonSerializer.Serialize(b64)})");
            }
            catch (Exception ex)
            {
                SetStatus($"ExecuteScript ERROR: {ex.Message}");
                break;
            }
        }
    }

    private async Task StartPtyAsync()
    {
        try
        {
            _pty = new ConPtyTerminalHost();
            _pty.OutputReceived += OnPtyOutput;
            _pty.Exited += (_, code) => SetStatus($"PTY exited code={code}");

            // Starts cmd with empty argument and extra-environment collections, in the user
            // profile folder, passing 120 and 30 as the last values.
            var request = new TerminalLaunchRequest(
                "test", "test-panel", "cmd",
                Array.Empty<string>(),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                new Dictionary<string, string>(),
                120, 30);

            await _pty.StartAsync(request);
            SetStatus("PTY started. Waiting for output...");
        }
        catch (Exception ex)
        {
            SetStatus($"PTY ERROR: {ex.Message}");
        }
    }

    private void OnPtyOutput(object? sender, string data)
    {
        _pendingOutput.Enqueue(data);
        // Count is read after the enqueue, so only the first two chunks waiting before a flush
        // update the status. For example, a third chunk arriving before the next tick does not.
        if (_pendingOutput.Count <= 2)
            SetStatus($"PTY output received ({data.Length} chars), queued. xtermReady={_xtermReady}");
    }

    private async void OnWebMessage(object? sender, WebViewCore.Events.WebViewMessageReceivedEventArgs e)
    {
        // Shows at most the first 80 characters: a 200-character message shows 80, and a null
        // message shows nothing.
        SetStatus($"JS MESSAGE: {e.Message?.Substring(0, Math.Min(e.Message?.Length ?? 0, 80))}");
        try
        {
            if (e.Message is null) return;
            // A missing property makes GetProperty throw, and malformed JSON or bad base64 also
            // throws. Each of these lands in the outer catch as a status message.
            using var doc = JsonDocument.Parse(e.Message);
            var type = doc.RootElement.GetProperty("type").GetString();

            if (type == "input" && _pty is not null)
            {
                var b64 = doc.RootElement.GetProperty("data").GetString();
                if (b64 is not null)
                {
                    var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                    try { await _pty.WriteAsync(decoded); }
                    catch { }
                }
            }
            else if (type == "resize" && _pty is not null)
            {
                var cols = doc.RootElement.GetProperty("cols").GetInt32();
                var rows = doc.RootElement.GetProperty("rows").GetInt32();
                // Sizes of zero or below are ignored.
                if (cols > 0 && rows > 0)
                {
                    try { await _pty.ResizeAsync(cols, rows); }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            SetStatus($"WebMessage error: {ex.Message}");
        }
    }

    private async void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        if (_pty is null) return;
        // Only keys that MapKey knows are written and marked Handled. Every other key continues
        // on, and its printable text arrives through OnTunnelTextInput.
        var seq = MapKey(e);
        if (seq is not null)
        {
            try { await _pty.WriteAsync(seq); }
            catch { }
            SetStatus($"KEY: {e.Key} → PTY");
            e.Handled = true;
        }
    }

    private async void OnTunnelTextInput(object? sender, TextInputEventArgs e)
    {
        if (_pty is null || string.IsNullOrEmpty(e.Text)) return;
        try { await _pty.WriteAsync(e.Text); }
        catch { }
        SetStatus($"TEXT: '{e.Text}' → PTY");
        e.Handled = true;
    }

    internal static string? MapKey(KeyEventArgs e)
    {
        // With Control held, only six letters map to control bytes, for example Ctrl+C gives 0x03.
        // Any other Ctrl chord returns null and is not handled, even for keys the plain table
        // covers.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return e.Key switch
            {
                Key.C => "\x03", Key.D => "\x04", Key.Z => "\x1A",
                Key.L => "\x0C", Key.A => "\x01", Key.E => "\x05",
                _ => null,
            };
        }
        // Unmodified keys map to terminal sequences, for example Up gives ESC [A and Backspace
        // gives DEL (0x7F).
        return e.Key switch
        {
            Key.Enter => "\r", Key.Back => "\x7F", Key.Tab => "\t",
            Key.Escape => "\x1B", Key.Up => "\x1B[A", Key.Down => "\x1B[B",
            Key.Right => "\x1B[C", Key.Left => "\x1B[D", Key.Home => "\x1B[H",
            Key.End => "\x1B[F", Key.Delete => "\x1B[3~", _ => null,
        };
    }

    private void SetStatus(string text)
    {
        // Posting marshals the update onto the UI thread, because PTY events and task
        // continuations call this from other threads.
        Dispatcher.UIThread.Post(() =>
        {
            var tb = this.FindControl<TextBlock>("StatusText");
            if (tb is not null) tb.Text = $"[{DateTime.Now:HH:mm:ss.fff}] {text}";
        });
    }

    protected override async void OnClosed(EventArgs e)
    {
        // The timer stops first so that no tick runs against a cleared WebView.
        if (_flushTimer is not null)
        {
            _flushTimer.Stop();
            _flushTimer.Tick -= OnFlushTick;
            _flushTimer = null;
        }
        if (_webView is not null)
        {
            _webView.WebMessageReceived -= OnWebMessage;
            _webView.NavigationCompleted -= OnNavigationCompleted;
            _webView = null;
        }
        if (_pty is not null)
        {
            // The output handler is removed before stopping, so late output is not queued. Stop
            // runs before dispose, and errors from either are swallowed so that close always
            // completes.
            _pty.OutputReceived -= OnPtyOutput;
            try { await _pty.StopAsync(); } catch { }
            try { await _pty.DisposeAsync(); } catch { }
        }
        base.OnClosed(e);
    }
}
