/*
 * Classifies Copilot agent output lines for the analyzer, with the same idle rules as the Claude
 * classifier. It adds command-run confirmations, "Esc to stop" hints and numbered options after
 * either arrow marker as interaction prompts. It also counts broader failure text as errors.
 */
namespace PelriZa.Application.Agents.Patterns;

using System;

public sealed class CopilotOutputPattern : IAgentOutputPattern
{
    public string AgentId => "copilot";

    public bool IsIdlePrompt(string line)
    {
        var trimmed = line.TrimStart();

        if (trimmed.StartsWith("❯") || trimmed.StartsWith("$") || trimmed.StartsWith("PS>"))
        {
            return true;
        }

        if (trimmed == ">")
        {
            return true;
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

        if (line.Contains("Do you want to ")) return true;

        if (line.Contains("run this command")) return true;

        if (line.Contains("Enter to select") || line.Contains("↑/↓ to navigate") || line.Contains("↑↓ to navigate"))
        {
            return true;
        }

        if (line.Contains("Esc to cancel") || line.Contains("esc to cancel") || line.Contains("Esc to stop"))
        {
            return true;
        }

        var trimmed = line.TrimStart();
        // A "❯ 2. No" line also passes IsIdlePrompt, but the analyzer checks interaction first, so
        // it counts as an interaction prompt.
        if (trimmed.StartsWith("❯ ") || trimmed.StartsWith("> "))
        {
            if (trimmed.Length > 4 && char.IsDigit(trimmed[2]))
            {
                return true;
            }
        }

        if (line.Contains("Yes") && line.Contains("No"))
        {
            // A comma is accepted as well as "/", so "Yes, No" matches.
            if (line.Contains("/") || line.Contains(",")) return true;
        }

        return false;
    }

    public bool IsErrorLine(string line)
    {
        // Case-insensitive, so any output line containing "error:" switches the analyzer to Error.
        if (line.Contains("Error:", StringComparison.OrdinalIgnoreCase)) return true;

        if (line.Contains("rate limit", StringComparison.OrdinalIgnoreCase)) return true;

        if (line.Contains("ECONNREFUSED") || line.Contains("ETIMEDOUT")) return true;

        if (line.Contains("Failed to")) return true;

        return false;
    }
}
