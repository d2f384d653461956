/*
 * Tracks an agent's state (Active, Idle, WaitingForInput, Error) from its terminal output and from
 * quiet time. ProcessChunk strips ANSI escapes and classifies each line through the injected
 * IAgentOutputPattern. It then moves the state on prompts, errors and amounts of real text.
 * CheckSilence is called separately and moves the state once enough silence has passed, steered by
 * the process tree state given through NotifyProcessState. All three entry points share the
 * counters, flags and two stopwatches under one lock, and every change raises StateChanged with
 * the old and new state.
 */
namespace PelriZa.Application.Agents;

using System.Diagnostics;
using PelriZa.Domain.Agents;

public sealed class AgentOutputAnalyzer
{
    private readonly object _lock = new();
    private readonly IAgentOutputPattern _pattern;
    /// <summary>
    /// Measures quiet time since the last prompt or substantive text; noise-only output never
    /// restarts it.
    /// </summary>
    private readonly Stopwatch _silenceStopwatch = new();
    /// <summary>
    /// Measures time since the last interaction prompt; it is Reset (stopped, zero) when
    /// WaitingForInput ends, so the stale-prompt check then reads zero.
    /// </summary>
    private readonly Stopwatch _interactionPromptStopwatch = new();

    private bool _hasReceivedOutput;
    private bool _interactionPromptDetected;
    /// <summary>
    /// Substantive characters summed across chunks; cleared only on moves to Idle or
    /// WaitingForInput, so several small outputs add up toward the Active threshold.
    /// </summary>
    private int _burstChars;
    /// <summary>
    /// Substantive characters seen in WaitingForInput in chunks without a prompt; 300 of them end
    /// the wait.
    /// </summary>
    private int _charsSinceWaiting;
    /// <summary>
    /// Stays Unknown until NotifyProcessState is called, which sends CheckSilence into its
    /// timer-only default branch.
    /// </summary>
    private ProcessTreeState _processTreeState = ProcessTreeState.Unknown;

    public AgentState CurrentState { get; private set; }

    public AgentOutputAnalyzer(IAgentOutputPattern pattern)
    {
        _pattern = pattern;
    }

    public event Action<AgentState, AgentState>? StateChanged;

    public void ProcessChunk(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        lock (_lock)
        {
            var hasIdlePrompt = false;
            var hasInteractionPrompt = false;
            var substantiveChars = 0;

            // Splitting on both '\n' and '\r' and dropping empties turns "\r\n" endings and
            // carriage-return redraws into separate non-empty lines.
            var lines = StripAnsiCodes(data).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var trimmed = raw.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                // Order matters: a line matching both interaction and idle checks counts only as
                // interaction, and prompt lines never add to the character totals.
                if (_pattern.IsInteractionPrompt(trimmed))
                {
                    hasInteractionPrompt = true;
                }
                else if (_pattern.IsIdlePrompt(trimmed))
                {
                    hasIdlePrompt = true;
                }
                else if (_pattern.IsErrorLine(trimmed))
                {
                    // An error line sets Error at once and returns, so later lines of the chunk
                    // are not examined and the prompt, waiting and idle steps below are skipped
                    // for this chunk.
                    _interactionPromptDetected = false;
                    _silenceStopwatch.Restart();
                    _hasReceivedOutput = true;
                    SetState(AgentState.Error);
                    return;
                }
                else if (!IsNoiseLine(trimmed))
                {
                    // Only lines that IsNoiseLine rejects as noise reach here, so spinners and
                    // separators never push toward Active.
                    substantiveChars += trimmed.Length;
                    _burstChars += trimmed.Length;
                }
            }

            var hasAnyPrompt = hasInteractionPrompt || hasIdlePrompt;
            if (hasAnyPrompt || substantiveChars > 0)
            {
                _silenceStopwatch.Restart();
                _hasReceivedOutput = true;
            }

            if (hasInteractionPrompt)
            {
                _interactionPromptDetected = true;
                _interactionPromptStopwatch.Restart();
            }

            // Stale-prompt check: with no prompt and at least 500 real characters, a prompt older
            // than 5 s + 3 s is dropped. Example: prompt seen 9 s ago, 600 characters arrive, 9 >
            // 8, flag cleared; with the stopwatch stopped the elapsed time counts as zero and
            // nothing is cleared.
            if (!hasAnyPrompt && substantiveChars >= AgentTimingConstants.MinClearPromptChars)
            {
                var timeSincePrompt = _interactionPromptStopwatch.IsRunning
                    ? _interactionPromptStopwatch.Elapsed
                    : TimeSpan.Zero;
                var promptIsStale = timeSincePrompt >
                                    AgentTimingConstants.WaitingThreshold +
                                    AgentTimingConstants.PromptGracePeriod;
                if (promptIsStale)
                {
                    _interactionPromptDetected = false;
                }
            }

            // While waiting, text must total 300 characters across prompt-free chunks to return to
            // Active; a chunk carrying any prompt neither adds characters nor exits.
            if (CurrentState == AgentState.WaitingForInput)
            {
                if (!hasAnyPrompt)
                {
                    _charsSinceWaiting += substantiveChars;
                }

                if (!hasAnyPrompt && _charsSinceWaiting >= AgentTimingConstants.MinExitWaitingChars)
                {
                    _interactionPromptDetected = false;
                    _interactionPromptStopwatch.Reset();
                    _charsSinceWaiting = 0;
                    SetState(AgentState.Active);
                }
            }
            else if (_burstChars >= AgentTimingConstants.MinActiveChars)
            {
                // Outside WaitingForInput, Error included, 50 accumulated burst characters move
                // the state to Active.
                SetState(AgentState.Active);
            }

            // Runs after the Active step, so one chunk can raise two events: from Unknown, 60
            // characters plus a "$" line gives Unknown to Active, then Active to Idle. Error is
            // not listed, so an idle prompt alone does not leave Error here.
            if (hasIdlePrompt && !hasInteractionPrompt &&
                CurrentState is AgentState.Unknown or AgentState.Active or AgentState.WaitingForInput)
            {
                _burstChars = 0;
                _interactionPromptDetected = false;
                _charsSinceWaiting = 0;
                SetState(AgentState.Idle);
            }
        }
    }

    public void NotifyProcessState(ProcessTreeState state)
    {
        lock (_lock)
        {
            // Only stored; it takes effect on the next CheckSilence.
            _processTreeState = state;
        }
    }

    public void CheckSilence()
    {
        lock (_lock)
        {
            // Before the first prompt or substantive output the silence stopwatch has never
            // started, so nothing changes.
            if (!_hasReceivedOutput || !_silenceStopwatch.IsRunning)
            {
                return;
            }

            var elapsed = _silenceStopwatch.Elapsed;

            switch (_processTreeState)
            {
                // When the process tree reports NoChildren, it overrides the timers and forces Idle
                // straight away.
                case ProcessTreeState.NoChildren:
                    // Error is included here, unlike the idle-prompt path in ProcessChunk.
                    if (CurrentState is AgentState.Unknown or AgentState.Active or AgentState.WaitingForInput or AgentState.Error)
                    {
                        _interactionPromptDetected = false;
                        SetState(AgentState.Idle);
                        _burstChars = 0;
                    }

                    break;

                // HasChildren means work is still going on, so it never falls back to Idle on
                // silence. Idle is pushed back to Active unless a prompt has been pending for 5 s.
                case ProcessTreeState.HasChildren:
                    switch (CurrentState)
                    {
                        case AgentState.Unknown:
                        case AgentState.Active:
                        case AgentState.Error:
                            // A prompt must have been seen and 5 s of silence passed before
                            // WaitingForInput; otherwise the state is left as is in this branch.
                            if (_interactionPromptDetected && elapsed >= AgentTimingConstants.WaitingThreshold)
                            {
                                SetState(AgentState.WaitingForInput);
                                _burstChars = 0;
                                _charsSinceWaiting = 0;
                            }
                            break;
                        case AgentState.WaitingForInput:
                            // Waiting ends once the prompt flag is cleared, for example by the
                            // stale check, or once 300 characters have arrived.
                            if (!_interactionPromptDetected ||
                                _charsSinceWaiting >= AgentTimingConstants.MinExitWaitingChars)
                            {
                                _interactionPromptDetected = false;
                                _charsSinceWaiting = 0;
                                SetState(AgentState.Active);
                            }
                            break;
                        case AgentState.Idle:
                            if (_interactionPromptDetected && elapsed >= AgentTimingConstants.WaitingThreshold)
                            {
                                _charsSinceWaiting = 0;
                                SetState(AgentState.WaitingForInput);
                            }
                            else
                            {
                                SetState(AgentState.Active);
                            }
                            break;
                    }

                    break;

                // Covers every process state other than NoChildren and HasChildren. With a prompt,
                // 5 s of silence gives WaitingForInput; without one, 3 s gives Idle; a prompt with
                // only 4 s of quiet changes nothing. WaitingForInput has no case, so silence alone
                // never ends it here.
                default:
                    switch (CurrentState)
                    {
                        case AgentState.Unknown:
                        case AgentState.Active:
                        case AgentState.Error:
                            if (_interactionPromptDetected && elapsed >= AgentTimingConstants.WaitingThreshold)
                            {
                                SetState(AgentState.WaitingForInput);
                                _burstChars = 0;
                                _charsSinceWaiting = 0;
                            }
                            else if (!_interactionPromptDetected && elapsed >= AgentTimingConstants.IdleThreshold)
                            {
                                SetState(AgentState.Idle);
                                _burstChars = 0;
                            }

                            break;

                        case AgentState.Idle:
                            if (_interactionPromptDetected && elapsed >= AgentTimingConstants.WaitingThreshold)
                            {
                                _charsSinceWaiting = 0;
                                SetState(AgentState.WaitingForInput);
                            }

                            break;
                    }

                    break;
            }
        }
    }

    private void SetState(AgentState newState)
    {
        // Equal states return without raising. The event is invoked while _lock is held, so
        // handlers run inside the lock and other threads calling the analyzer wait until they
        // return.
        if (newState == CurrentState) return;
        var oldState = CurrentState;
        CurrentState = newState;
        StateChanged?.Invoke(oldState, newState);
    }

    private static bool IsNoiseChar(char ch)
    {
        return ch is >= '\u2500' and <= '\u259F' // Box-drawing characters and block elements (U+2500 - U+259F)
            or >= '\u2800' and <= '\u28FF' // Braille patterns (spinners)
            or '+' or '-' or '=' or '_' or '|' or '~' or '·' or '•' // Common separator/common chars
            or '–' or '—' // EN DASH, EM DASH
            or '▶' or '►' or '◀' or '◄' or '◆' or '◇' or '○' or '●';
    }

    private static bool IsNoiseLine(string line)
    {
        // Lines of two characters or fewer are noise. Otherwise non-whitespace, non-noise
        // characters must reach 30% of the full length, spaces included: "----- ok -----" has 14
        // characters and 2 meaningful, 2 < 4.2, so noise; "Done" has 4 of 4, so not.
        if (line.Length <= 2) return true;

        var meaningfulCount = 0;
        foreach (var ch in line)
        {
            if (char.IsWhiteSpace(ch)) continue;
            if (!IsNoiseChar(ch))
            {
                meaningfulCount++;
            }
        }

        return meaningfulCount < line.Length * 0.3;
    }

    private static string StripAnsiCodes(string input)
    {
        // Returns the input itself when it holds no ESC. A lone ESC as the last character falls to
        // the else branch and is kept.
        if (!input.Contains('\x1b'))
            return input;

        var sb = new System.Text.StringBuilder(input.Length);
        int i = 0;
        while (i < input.Length)
        {
            if (input[i] == '\x1b' && i + 1 < input.Length)
            {
                var next = input[i + 1];
                if (next == '[')
                {
                    // CSI: skips parameter bytes '0' to '?' and intermediate bytes ' ' to '/',
                    // then drops the final byte; a CSI cut off at the end of input is dropped with
                    // no output.
                    i += 2;
                    while (i < input.Length && input[i] >= '0' && input[i] <= '?')
                        i++;
                    while (i < input.Length && input[i] >= ' ' && input[i] <= '/')
                        i++;
                    if (i < input.Length)
                    {
                        var final = input[i];
                        i++;
                        // Cursor-position finals become a newline so text drawn at separate screen
                        // spots splits into lines: ESC[2;1HDone yields "\nDone".
                        if (final is 'H' or 'f')
                        {
                            sb.Append('\n');
                        }
                    }
                }
                else if (next == ']')
                {
                    // OSC: dropped up to BEL or ESC backslash, or to the end of input when
                    // unterminated.
                    i += 2;
                    while (i < input.Length)
                    {
                        if (input[i] == '\x07') { i++; break; }
                        if (input[i] == '\x1b' && i + 1 < input.Length && input[i + 1] == '\\') { i += 2; break; }
                        i++;
                    }
                }
                else
                {
                    // Any other ESC pair drops both characters.
                    i += 2;
                }
            }
            else
            {
                sb.Append(input[i]);
                i++;
            }
        }

        return sb.ToString();
    }
}
