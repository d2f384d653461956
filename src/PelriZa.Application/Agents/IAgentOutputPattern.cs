/*
 * Per-agent line classifiers that the analyzer queries for each trimmed line.
 */
namespace PelriZa.Application.Agents;

public interface IAgentOutputPattern
{
    string AgentId { get; }
    bool IsIdlePrompt(string line);
    bool IsInteractionPrompt(string line);
    bool IsErrorLine(string line);
}
