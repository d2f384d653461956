// Stand-in for the Pty.Net library, which no package registry serves. It offers only the members
// that ConPtyTerminalHost calls and hands the real work to the Porta.Pty package: a pseudo-terminal
// with a shell process in it, its output decoded as UTF-8, its input, size and exit.
using System.Text;
using Porta.Pty;

namespace Pty.Net;

public delegate void PtyDataEventHandler(object? sender, string data);

public delegate void PtyDisconnectedEventHandler(object? sender);

public interface IPtyConnection : IDisposable
{
    event PtyDataEventHandler? PtyData;

    event PtyDisconnectedEventHandler? PtyDisconnected;

    int Pid { get; }

    int ExitCode { get; }

    Task WriteAsync(string data);

    void Resize(int columns, int rows);
}

public static class PtyProvider
{
    /// <summary>
    /// Starts <paramref name="commandLine"/> in a pseudo-terminal. On Unix the line goes through
    /// /bin/sh with exec, so the shell's process id is the command's.
    /// </summary>
    public static IPtyConnection Spawn(string commandLine, int columns, int rows, string workingDirectory,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var options = new PtyOptions
        {
            Name = "PelriZa",
            Cols = columns,
            Rows = rows,
            Cwd = workingDirectory,
            Environment = environment?.ToDictionary(kv => kv.Key, kv => kv.Value) ?? [],
        };
        if (OperatingSystem.IsWindows())
        {
            options.App = commandLine;
            options.CommandLine = [];
            options.VerbatimCommandLine = true;
        }
        else
        {
            options.App = "/bin/sh";
            options.CommandLine = ["-c", "exec " + commandLine];
        }

        var connection = Porta.Pty.PtyProvider.SpawnAsync(options, CancellationToken.None).GetAwaiter().GetResult();
        return new PtyConnection(connection);
    }
}

internal sealed class PtyConnection : IPtyConnection
{
    private readonly Porta.Pty.IPtyConnection _inner;
    private readonly object _gate = new();
    private readonly StringBuilder _pending = new();
    private PtyDataEventHandler? _data;
    private PtyDisconnectedEventHandler? _disconnected;
    private bool _ended;
    private int _disposed;

    public PtyConnection(Porta.Pty.IPtyConnection inner)
    {
        _inner = inner;
        _ = Task.Run(ReadLoopAsync);
    }

    // Output or an end that comes before anyone listens is kept and handed to the first listener.
    public event PtyDataEventHandler? PtyData
    {
        add
        {
            string buffered;
            lock (_gate)
            {
                _data += value;
                buffered = _pending.ToString();
                _pending.Clear();
            }
            if (buffered.Length > 0)
                value?.Invoke(this, buffered);
        }
        remove { lock (_gate) _data -= value; }
    }

    public event PtyDisconnectedEventHandler? PtyDisconnected
    {
        add
        {
            bool ended;
            lock (_gate)
            {
                _disconnected += value;
                ended = _ended;
            }
            if (ended)
                value?.Invoke(this);
        }
        remove { lock (_gate) _disconnected -= value; }
    }

    public int Pid => _inner.Pid;

    public int ExitCode { get; private set; }

    public async Task WriteAsync(string data)
    {
        var bytes = Encoding.UTF8.GetBytes(data);
        await _inner.WriterStream.WriteAsync(bytes);
        await _inner.WriterStream.FlushAsync();
    }

    public void Resize(int columns, int rows) => _inner.Resize(columns, rows);

    private async Task ReadLoopAsync()
    {
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[8192];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        try
        {
            while (true)
            {
                int read = await _inner.ReaderStream.ReadAsync(bytes);
                if (read <= 0)
                    break;
                int count = decoder.GetChars(bytes, 0, read, chars, 0, flush: false);
                if (count > 0)
                    Deliver(new string(chars, 0, count));
            }
        }
        catch (IOException)
        {
            // The pseudo-terminal reports the end of its stream as an I/O error.
        }
        catch (ObjectDisposedException)
        {
        }

        if (Volatile.Read(ref _disposed) == 0)
        {
            try
            {
                _inner.WaitForExit(5000);
                ExitCode = _inner.ExitCode;
            }
            catch (Exception)
            {
                // The exit code stays 0 when the process can no longer be asked.
            }
        }

        PtyDisconnectedEventHandler? handler;
        lock (_gate)
        {
            _ended = true;
            handler = _disconnected;
        }
        handler?.Invoke(this);
    }

    private void Deliver(string text)
    {
        PtyDataEventHandler? handler;
        lock (_gate)
        {
            handler = _data;
            if (handler is null)
            {
                _pending.Append(text);
                return;
            }
        }
        handler(this, text);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        try { _inner.Kill(); } catch (Exception) { }
        _inner.Dispose();
    }
}
