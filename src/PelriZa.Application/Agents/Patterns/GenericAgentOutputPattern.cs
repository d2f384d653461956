/*
 * Fallback classifier for agents without their own rules. Only "❯" is matched as a prefix; the
 * other idle prompts must equal the whole line, so "$ ls" is not idle. Errors are limited to
 * Python tracebacks and lines starting with "panic:".
 */
namespace PelriZa.Application.Agents.Patterns;

using System;

public sealed class GenericAgentOutputPattern : IAgentOutputPattern
{
    public string AgentId => "generic";

    public bool IsIdlePrompt(string line)
    {
        var trimmed = line.TrimStart();

        if (trimmed.StartsWith("❯")) return true;

        string[] idleChars =
        {
            "$", "%", ">", ">>>", "...", "PS>", "PS >"
        };

        foreach (var idleChar in idleChars)
        {
            if (trimmed == idleChar) return true;
        }

        return false;
    }

    public bool IsInteractionPrompt(string line)
    {
        if (line.Contains("(y/n)") || line.Contains("(Y/n)") || line.Contains("[Y/n]") || line.Contains("[y/N]"))
        {
            return true;
        }

        if (line.Contains("(yes/no)", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (line.Contains("Continue?") || line.Contains("Proceed?")) return true;

        if (line.Contains("Do you want to ")) return true;

        if (line.Contains("Enter to select") || line.Contains("↑/↓ to navigate") || line.Contains("↑↓ to navigate"))
        {
            return true;
        }

        if (line.Contains("Esc to cancel") || line.Contains("esc to cancel")) return true;

        return false;
    }

    public bool IsErrorLine(string line)
    {
        if (line.Contains("Traceback (most recent call last)")) return true;

        // The analyzer passes trimmed lines, so an indented "panic:" still matches at the start.
        if (line.StartsWith("panic:", StringComparison.Ordinal)) return true;

        return false;
    }
}
