/*
 * Starts bash in a pseudo-terminal with a workspace variable, resizes it, and types one line. That
 * line writes the variable to a file, prints the terminal size and exits with code 3. Both the
 * exit code and the new size, which stty reports as "rows cols", must arrive through the host's
 * events.
 */
using System.Text;
using PelriZa.Domain.Terminals;
using PelriZa.Infrastructure.Terminals;
using Xunit;

namespace PelriZa.Tests;

public class TerminalHostTests
{
    [Fact]
    public async Task Shell_runs_input_resizes_and_reports_output_and_exit()
    {
        var dir = TestAppData.NewFolder();
        await using var host = new ConPtyTerminalHostFactory().Create();
        var output = new StringBuilder();
        var exited = new TaskCompletionSource<int>();
        host.OutputReceived += (_, text) => { lock (output) output.Append(text); };
        host.Exited += (_, code) => exited.TrySetResult(code);

        // --norc and --noprofile keep startup files from changing the output. The initial size is
        // 80×24.
        await host.StartAsync(new TerminalLaunchRequest("ws", "p1", "bash", ["--norc", "--noprofile"], dir,
            new Dictionary<string, string> { ["FOO"] = "from-workspace" }, 80, 24));
        Assert.NotNull(host.ShellProcessId);

        await host.ResizeAsync(100, 30);
        await host.WriteAsync("echo \"$FOO\" > out.txt; stty size; exit 3\n");

        // Waits at most 20 seconds for the exit event.
        Assert.Equal(3, await exited.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal("from-workspace", File.ReadAllText(Path.Combine(dir, "out.txt")).Trim());
        lock (output) Assert.Contains("30 100", output.ToString());
    }
}
