/*
 * Classifies Claude agent output lines for the analyzer. Shell-style prompt starts count as idle;
 * confirmation, permission and menu text counts as an interaction prompt; API and connection
 * failures count as errors. Matching is by plain substring, case-sensitive except where
 * OrdinalIgnoreCase is given.
 */
namespace PelriZa.Application.Agents.Patterns;

using System;

public sealed class ClaudeOutputPattern : IAgentOutputPattern
{
    public string AgentId => "claude";

    public bool IsIdlePrompt(string line)
    {
        var trimmed = line.TrimStart();

        // Prefix match, so any line starting with these, such as an echoed "$ npm test", counts as
        // idle; a ">" counts only when it stands alone.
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
        var trimmed = line.TrimStart();

        // These bracket forms are matched exactly as written; only the "(yes/no)" form ignores
        // case.
        if (line.Contains("(y/n)") || line.Contains("(Y/n)") || line.Contains("[Y/n]") || line.Contains("[y/N]"))
        {
            return true;
        }

        if (line.Contains("(yes/no)", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (line.Contains("Would you like to proceed")) return true;

        if (line.Contains("Do you want to ")) return true;

        if (line.Contains("Ready to code?")) return true;

        // An "Allow " line needs "?" or "(" and then either a listed tool name or the line itself
        // starting with "Allow ". Example: "Allow this action?" matches; "Please Allow access
        // (optional)" does not.
        if (line.Contains("Allow "))
        {
            if (line.Contains("?") || line.Contains("("))
            {
                if (line.Contains("Allow Read") || line.Contains("Allow Write") || line.Contains("Allow Edit") ||
                    line.Contains("Allow Bash") || line.Contains("Allow Glob") || line.Contains("Allow Grep") ||
                    line.Contains("Allow Agent") || line.Contains("Allow Skill") || line.Contains("Allow WebFetch") ||
                    line.Contains("Allow WebSearch") || line.Contains("Allow NotebookEdit"))
                {
                    return true;
                }

                if (trimmed.StartsWith("Allow "))
                {
                    if (trimmed.Contains("?") || trimmed.EndsWith(")"))
                    {
                        return true;
                    }
                }
            }
        }

        if (line.Contains("Enter to select") || line.Contains("↑/↓ to navigate") || line.Contains("↑↓ to navigate"))
        {
            return true;
        }

        if (line.Contains("ctrl-g to edit")) return true;

        if (line.Contains("Esc to cancel") || line.Contains("esc to cancel")) return true;

        // Numbered menu option: "> 1. Yes" has length 8 and a digit at index 2, so it matches; ">
        // 1" is too short.
        if (trimmed.StartsWith("> ") && trimmed.Length > 4 && char.IsDigit(trimmed[2]))
        {
            return true;
        }

        // Both words must appear, plus a "/" or "Always", so prose mentioning Yes and No alone
        // does not match.
        if (line.Contains("Yes") && line.Contains("No"))
        {
            if (line.Contains("/") || line.Contains("Always")) return true;
        }

        // "approve" is case-sensitive while "plan" ignores case.
        if (line.Contains("approve") && line.Contains("plan", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public bool IsErrorLine(string line)
    {
        if (line.Contains("APIError") || line.Contains("API error")) return true;

        if (line.Contains("rate limit", StringComparison.OrdinalIgnoreCase)) return true;

        if (line.Contains("ECONNREFUSED") || line.Contains("ETIMEDOUT")) return true;

        return false;
    }
}
