namespace PelriZa.Domain.Runners;

/// <summary>
/// A shell process to spawn that runs a wrapped tool. For the known shells
/// it drops into an interactive prompt once the tool exits instead of
/// closing, so an agent panel becomes a regular shell once the agent quits.
///
///   - cmd.exe:          /k runs the command and keeps the console open.
///   - powershell /
///     pwsh.exe:         -NoExit    keep the shell open after the command
///                       -Command   run one command string
///                       & '&lt;program&gt;' invokes a (possibly quoted/spaced)
///                       program from -Command.
///   - bash / zsh /
///     fish / Git Bash:  -c runs the command string; "; exec &lt;shell&gt;"
///                       replaces the wrapper with an interactive shell once
///                       the tool exits.
///   - wsl.exe:          "--" passes the tool and its args on to the
///                       distribution.
///
/// Kept as a command plus argument list (not a raw command line) so callers
/// can hand it straight to a
/// <see cref="System.Diagnostics.ProcessStartInfo"/>.
/// </summary>
public sealed record ShellInvocation(string Command, IReadOnlyList<string> Args)
{
    /// <summary>
    /// Builds the shell invocation that runs <paramref name="toolCommand"/>
    /// (with <paramref name="toolArgs"/>) via the shell identified by
    /// <paramref name="shellId"/> and then keeps that shell open afterwards.
    /// Git Bash is launched through <paramref name="shellCommand"/>. Unknown
    /// ids pass the tool and its args to <paramref name="shellCommand"/>.
    /// </summary>
    public static ShellInvocation WrapToolCommand(string shellId, string shellCommand, string toolCommand, IReadOnlyList<string> toolArgs) => shellId switch
    {
        "shell-cmd" => WrapCmd(toolCommand, toolArgs),
        "shell-powershell" => WrapPowerShell("powershell", toolCommand, toolArgs),
        "shell-pwsh" => WrapPowerShell("pwsh", toolCommand, toolArgs),
        "shell-gitbash" => WrapBashFamily(shellCommand, "bash", toolCommand, toolArgs),
        "shell-wsl" => WrapWsl(toolCommand, toolArgs),
        "shell-bash" => WrapBashFamily("bash", "bash", toolCommand, toolArgs),
        "shell-zsh" => WrapBashFamily("zsh", "zsh", toolCommand, toolArgs),
        "shell-fish" => WrapBashFamily("fish", "fish", toolCommand, toolArgs),
        _ => WrapFallback(shellCommand, toolCommand, toolArgs),
    };

    // { /k, tool, ... } — /k never closes; tool quitting leaves plain prompt.
    private static ShellInvocation WrapCmd(string tool, IReadOnlyList<string> toolArgs)
    {
        // /k must come first, because cmd takes the tokens after it as the command. Empty toolArgs
        // leaves just /k and the tool.
        var args = new List<string> { "/k", tool };
        args.AddRange(toolArgs);
        return new ShellInvocation("cmd", args);
    }

    // { -NoExit, -Command, "& 'tool' ..." } — -Command runs the command, then
    // -NoExit keeps the prompt so the user gets a regular shell afterwards.
    private static ShellInvocation WrapPowerShell(string shell, string tool, IReadOnlyList<string> toolArgs)
    {
        // Empty toolArgs gives "& 'tool'" with no trailing space. Otherwise the args are joined by
        // single spaces, unquoted, for PowerShell to parse. Example: "agent" with ["-v", "run"]
        // gives "& 'agent' -v run". An apostrophe in the tool is doubled, as the quotes need.
        var call = toolArgs.Count > 0
            ? "& '" + tool.Replace("'", "''") + "' " + string.Join(" ", toolArgs)
            : "& '" + tool.Replace("'", "''") + "'";
        // -NoExit must come before -Command, because PowerShell reads everything after -Command as
        // the command text.
        return new ShellInvocation(shell, ["-NoExit", "-Command", call]);
    }

    // { -c, "<tool> <args>; exec <shellName>" } — runs the command, and once
    // it exits replaces the wrapper shell with an interactive one.
    private static ShellInvocation WrapBashFamily(string shellCommand, string shellName, string tool, IReadOnlyList<string> toolArgs)
    {
        // The args are joined with single spaces, unquoted, so the shell splits them again.
        var call = toolArgs.Count > 0 ? tool + " " + string.Join(" ", toolArgs) : tool;
        // The ';' runs exec whatever the tool's exit status. Git Bash execs "bash" by name rather
        // than its shellCommand path. Example: "agent" with ["-v"] gives "agent -v; exec bash".
        return new ShellInvocation(shellCommand, ["-c", call + "; exec " + shellName]);
    }

    // { --, tool, ... } — "--" ends wsl.exe's own option parsing so the tool's
    // args are never mistaken for wsl.exe flags.
    private static ShellInvocation WrapWsl(string tool, IReadOnlyList<string> toolArgs)
    {
        // The tool's args stay separate list entries, so nothing is joined or quoted.
        var args = new List<string> { "--", tool };
        args.AddRange(toolArgs);
        return new ShellInvocation("wsl", args);
    }

    // plain { tool, ... } — unknown shell ids: the tool and its args are passed
    // to the given shell command as they are.
    private static ShellInvocation WrapFallback(string shellCommand, string tool, IReadOnlyList<string> toolArgs)
    {
        // Nothing keeps the shell open here; the tool is the first argument to shellCommand.
        var args = new List<string> { tool };
        args.AddRange(toolArgs);
        return new ShellInvocation(shellCommand, args);
    }
}
