/*
 * Runs a shell command inside a pseudoterminal through Pty.Net and relays its output and its exit
 * as events. StartAsync builds one command line from the request, escaping each argument for the
 * current platform. It spawns the connection on a thread-pool thread, then hooks the connection's
 * data and disconnect events, which are forwarded as OutputReceived and Exited. WriteAsync passes
 * writes one at a time through a one-slot semaphore, and ResizeAsync forwards new dimensions.
 * StopAsync unhooks the events, clears the connection field and disposes the connection off the
 * calling thread. DisposeAsync sets _disposed before it stops, and StartAsync checks that flag
 * again after the spawn, so a host disposed while starting releases the new connection instead of
 * keeping it.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using PelriZa.Application.Logging;
using PelriZa.Domain.Terminals;
using Pty.Net;

namespace PelriZa.Infrastructure.Terminals;

/// <summary>
/// Реалізація ITerminalHost через ConPTY (Windows) — псевдотермінал з повною підтримкою
/// ANSI, TUI, resize, стрімінгу виводу і вводу командного рядка.
/// </summary>
public sealed class ConPtyTerminalHost : ITerminalHost, IAsyncDisposable
{
    /// <summary>API псевдотерміналу ConPTY.</summary>
    private IPtyConnection? _connection;

    /// <summary>Прапорець виклику Dispose (захист від повторного Dispose).</summary>
    private bool _disposed;

    /// <summary>Семафор для потокобезпечного запису в pipe ConPTY.</summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>PID shell-процесу. Null якщо недоступний.</summary>
    private int? _shellPid;

    /// <inheritdoc />
    public event EventHandler<string>? OutputReceived;

    /// <inheritdoc />
    public event EventHandler<int>? Exited;

    /// <summary>PID shell-процесу терміналу. Null якщо недоступний.</summary>
    public int? ShellProcessId => _shellPid;

    /// <inheritdoc />
    public async Task StartAsync(TerminalLaunchRequest request, CancellationToken cancellationToken = default)
    {
        // A disposed host throws, and a host with a live connection refuses a second start.
        // StopAsync clears the field, so StartAsync can run again after a stop.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_connection is not null)
            throw new InvalidOperationException("Terminal is already started.");

        // With no args, Command is passed as is and may carry its own arguments. Otherwise each
        // arg is escaped and joined with single spaces: for example, "pwsh" with "-NoLogo" and "a
        // b" gives pwsh -NoLogo "a b" on Windows.
        string commandLine = request.Args.Count > 0
            ? $"{request.Command} {string.Join(" ", request.Args.Select(EscapeArgument))}"
            : request.Command;

        AppLog.Debug($"[ConPty:{request.PanelId}] Spawning: {commandLine} cwd={request.WorkingDirectory} size={request.Columns}x{request.Rows}");

        // Spawn is a blocking call, so it runs on the thread pool. The token can only stop the
        // task before it starts, not a spawn already under way.
        IPtyConnection? connection = await Task.Run(() =>
            PtyProvider.Spawn(commandLine, request.Columns, request.Rows, request.WorkingDirectory, request.EnvironmentVariables), cancellationToken);

        // DisposeAsync may have run during the await. Its StopAsync then saw a null connection, so
        // only this branch can release the new one, and _connection stays null.
        if (_disposed)
        {
            AppLog.Debug($"[ConPty:{request.PanelId}] Disposed while spawning — cleaning up");
            connection?.Dispose();
            return;
        }

        _connection = connection;
        // The pid is captured once and is not reset by StopAsync. It is only logged and exposed
        // through ShellProcessId.
        _shellPid = TryExtractShellPid(connection);
        AppLog.Debug($"[ConPty:{request.PanelId}] Spawned shellPid={_shellPid?.ToString() ?? "null"}");

        // Handlers are attached last, and StopAsync detaches these same two before it disposes the
        // connection.
        _connection.PtyData += OnPtyData;
        _connection.PtyDisconnected += OnPtyDisconnected;
    }

    /// <inheritdoc />
    public async Task WriteAsync(string input, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The connection is copied to a local, as in ResizeAsync, so a concurrent StopAsync that
        // clears the field while this write waits cannot turn it into a null dereference.
        if (_connection is not { } conn)
            throw new InvalidOperationException("Terminal has not been started. Call StartAsync first.");

        // Cancellation only applies while waiting for the lock, because conn.WriteAsync gets no
        // token.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await conn.WriteAsync(input);
        }
        finally
        {
            // Releasing in finally means a failed write cannot leave later writers blocked.
            _writeLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task ResizeAsync(int columns, int rows, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_connection is null)
            throw new InvalidOperationException("Terminal has not been started. Call StartAsync first.");

        // The local copy keeps the resize on the same connection even if StopAsync clears the
        // field during the await.
        IPtyConnection conn = _connection;
        await Task.Run(() => conn.Resize(columns, rows), cancellationToken);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Calling this before a start, or a second time, does nothing.
        if (_connection is not null)
        {
            AppLog.Debug($"[ConPty] StopAsync shellPid={_shellPid?.ToString() ?? "null"}");
            // Handlers are removed before disposal, so a disconnect raised while shutting down is
            // not forwarded. Exited therefore only reports exits that happen before StopAsync.
            _connection.PtyData -= OnPtyData;
            _connection.PtyDisconnected -= OnPtyDisconnected;

            IPtyConnection conn = _connection;
            // The field is cleared before the awaited dispose, so a WriteAsync or ResizeAsync that
            // starts now gets "not started" instead of a connection being torn down.
            _connection = null;

            await Task.Run(() =>
            {
                // Dispose errors are logged and not rethrown, so StopAsync still completes.
                try { conn.Dispose(); }
                catch (Exception ex) { AppLog.Warning(ex, "ConPTY dispose error"); }
            });
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        // The flag is set before stopping, so a StartAsync still awaiting its spawn sees it and
        // disposes the new connection itself.
        _disposed = true;

        try { await StopAsync(); }
        catch (Exception ex) { AppLog.Warning(ex, "ConPTY StopAsync during dispose"); }
    }

    /// <summary>Обробляє вивід, надісланий ConPTY.</summary>
    private void OnPtyData(object? sender, string data)
    {
        // This runs on whatever thread raises PtyData; no marshalling is done here.
        OutputReceived?.Invoke(this, data);
    }

    /// <summary>Обробляє від'єднання псевдотерміналу.</summary>
    private void OnPtyDisconnected(object? sender)
    {
        // If the sender is not an IPtyConnection, the exit code is reported as 0, the same as a
        // clean exit.
        AppLog.Debug($"[ConPty] PtyDisconnected shellPid={_shellPid?.ToString() ?? "null"}");
        // The disconnect event carries no exit code, so it is read from the connection.
        Exited?.Invoke(this, (sender as IPtyConnection)?.ExitCode ?? 0);
    }

    /// <summary>
    /// Екранує аргументи згідно з конвенціями платформи.
    /// Windows (CreateProcessA): лапки + бекслеш-специфічні правила.
    /// Unix (/bin/sh): одинарні лапки.
    /// </summary>
    private static string EscapeArgument(string arg)
    {
        // The escaping rules are chosen by the OS at run time.
        if (OperatingSystem.IsWindows())
            return EscapeArgumentWindows(arg);
        return EscapeArgumentUnix(arg);
    }

    private static string EscapeArgumentWindows(string arg)
    {
        // A non-empty arg with no space, tab or quote is passed bare. An empty arg becomes "" so
        // it still takes up an argument slot.
        if (arg.Length > 0 && !arg.AsSpan().ContainsAny(' ', '\t', '"'))
            return arg;

        var sb = new StringBuilder(arg.Length + 4);
        sb.Append('"');

        // For example, a\"b becomes "a\\\"b": the one backslash before the quote becomes three,
        // then the quote follows. A trailing run such as C:\My Dir\ becomes "C:\My Dir\\".
        for (int i = 0; i < arg.Length; i++)
        {
            int backslashCount = 0;
            // The inner loop moves i past the backslash run, so i ends on the character that
            // follows it. The for's i++ then steps past that character.
            while (i < arg.Length && arg[i] == '\\')
            {
                i++;
                backslashCount++;
            }

            if (i == arg.Length)
            {
                // Trailing backslashes: double them so they don't escape the closing quote
                sb.Append('\\', backslashCount * 2);
            }
            else if (arg[i] == '"')
            {
                // Preceding run escapes the quote
                sb.Append('\\', backslashCount * 2 + 1);
                sb.Append('"');
            }
            else
            {
                // Backslashes not followed by quote stay literal (no doubling)
                sb.Append('\\', backslashCount);
                sb.Append(arg[i]);
            }
        }

        sb.Append('"');
        return sb.ToString();
    }

    private static string EscapeArgumentUnix(string arg)
    {
        // An arg with no shell-special character is left bare. Otherwise it is wrapped in single
        // quotes, and each inner quote closes, escapes and reopens the quoting: it's becomes
        // 'it'\''s'.
        if (arg.Length > 0 && arg.AsSpan().IndexOfAny(" \t\"'\\$`!(){}[]|&;<>~#*?") < 0)
            return arg;
        return "'" + arg.Replace("'", "'\\''") + "'";
    }

    /// <summary>Витягує PID shell-процесу через reflection (PtyProvider не надає явного API).</summary>
    private static int? TryExtractShellPid(IPtyConnection connection)
    {
        // This reads non-public members by reflection. Any exception is logged and the method
        // returns null.
        try
        {
            Type connType = connection.GetType();

            // The first path goes from the private _process field to ProcessInfo to dwProcessId,
            // and accepts an int or a uint value.
            FieldInfo? processField = connType.GetField("_process", BindingFlags.Instance | BindingFlags.NonPublic);
            if (processField is not null)
            {
                object? proc = processField.GetValue(connection);
                if (proc is not null)
                {
                    object? processInfo = proc.GetType().GetProperty("ProcessInfo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(proc);
                    if (processInfo is not null)
                    {
                        FieldInfo? pidField = processInfo.GetType().GetField("dwProcessId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (pidField is not null)
                        {
                            object? pidVal = pidField.GetValue(processInfo);
                            // If dwProcessId is found but holds another type, null is returned
                            // without trying the Pid or ProcessId fallback.
                            return pidVal is int i ? i : pidVal is uint u ? (int)u : null;
                        }
                    }
                }
            }

            // The fallback reads Pid, and reads ProcessId when Pid is absent or null. Only an int
            // value is accepted.
            object? pidProp = connType.GetProperty("Pid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(connection)
                ?? connType.GetProperty("ProcessId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(connection);
            if (pidProp is int p)
                return p;
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Failed to extract shell PID via reflection");
        }

        return null;
    }
}
