using PelriZa.Application.Agents;
using PelriZa.Application.Agents.Patterns;
using PelriZa.Domain.Agents;
using Xunit;

namespace PelriZa.Tests;

public class AgentOutputTests
{
    private const string Work = "Reading src/parser.cs and planning the change to the tokenizer now"; // 66 chars

    /// <summary>
    /// Each row gives, for one pattern, the text it must read as an idle prompt, as a question to
    /// the user and as an error. The first idle text keeps its colour codes, so they must not stop
    /// the match.
    /// </summary>
    private static readonly (IAgentOutputPattern Pattern, string Idle, string Prompt, string Error)[] Cases =
    [
        (new ClaudeOutputPattern(), "\x1b[32m❯\x1b[0m ", "Do you want to make this edit to parser.cs?", "API error: overloaded"),
        (new CopilotOutputPattern(), "$ ", "Allow this tool to run this command (y/n)", "Error: request failed"),
        (new GenericAgentOutputPattern(), ">>>", "Continue? [Y/n]", "Traceback (most recent call last):"),
    ];

    [Fact]
    public async Task Each_pattern_sees_active_idle_error_and_after_silence_waiting()
    {
        var prompted = new List<AgentOutputAnalyzer>();
        foreach (var (pattern, idle, prompt, error) in Cases)
        {
            var analyzer = new AgentOutputAnalyzer(pattern);
            analyzer.ProcessChunk(Work + "\r\n");
            // The agent id sits in both tuples so that a failure names the pattern that failed.
            Assert.Equal((pattern.AgentId, AgentState.Active), (pattern.AgentId, analyzer.CurrentState));
            // The idle prompt ends without a newline, as a prompt waiting for typing does.
            analyzer.ProcessChunk("\r\n" + idle);
            Assert.Equal((pattern.AgentId, AgentState.Idle), (pattern.AgentId, analyzer.CurrentState));
            analyzer.ProcessChunk(error + "\n");
            Assert.Equal((pattern.AgentId, AgentState.Error), (pattern.AgentId, analyzer.CurrentState));

            var waiting = new AgentOutputAnalyzer(pattern);
            waiting.ProcessChunk(Work + "\n" + prompt + "\n");
            waiting.CheckSilence();
            Assert.Equal(AgentState.Active, waiting.CurrentState); // a prompt only counts once it stays unanswered
            prompted.Add(waiting);
        }

        // One wait past each threshold serves every pattern: a pending prompt is not Idle at 3 s.
        await Task.Delay(AgentTimingConstants.IdleThreshold + TimeSpan.FromMilliseconds(200));
        foreach (var waiting in prompted)
        {
            waiting.CheckSilence();
            Assert.Equal(AgentState.Active, waiting.CurrentState);
        }

        // Together with the wait above, this is WaitingThreshold plus 200 ms after the last prompt
        // was fed, so every analyzer is past that threshold.
        await Task.Delay(AgentTimingConstants.WaitingThreshold - AgentTimingConstants.IdleThreshold);
        foreach (var waiting in prompted)
        {
            waiting.CheckSilence();
            Assert.Equal(AgentState.WaitingForInput, waiting.CurrentState);
        }

        // Short output keeps it waiting; 300 prompt-free chars mean the work resumed.
        var resumed = prompted[0];
        resumed.ProcessChunk(Work + "\n");
        Assert.Equal(AgentState.WaitingForInput, resumed.CurrentState);
        // Four copies joined by three newlines are 4 × 66 + 3 = 267 chars, under 300 alone; with
        // the 67 chars of the line above, the total is 334.
        resumed.ProcessChunk(string.Join("\n", Enumerable.Repeat(Work, 4)));
        Assert.Equal(AgentState.Active, resumed.CurrentState);

        // A process tree with no children forces Idle at once.
        resumed.NotifyProcessState(ProcessTreeState.NoChildren);
        resumed.CheckSilence();
        Assert.Equal(AgentState.Idle, resumed.CurrentState);
    }
}
