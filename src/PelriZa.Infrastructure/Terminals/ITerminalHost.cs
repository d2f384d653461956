using PelriZa.Domain.Terminals;

namespace PelriZa.Infrastructure.Terminals;

/// <summary>
/// One pseudo-terminal with a process in it: output and exit as events, input and size as calls.
/// </summary>
public interface ITerminalHost : IAsyncDisposable
{
    event EventHandler<string>? OutputReceived;

    event EventHandler<int>? Exited;

    int? ShellProcessId { get; }

    Task StartAsync(TerminalLaunchRequest request, CancellationToken cancellationToken = default);

    Task WriteAsync(string input, CancellationToken cancellationToken = default);

    Task ResizeAsync(int columns, int rows, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface ITerminalHostFactory
{
    ITerminalHost Create();
}
