/*
 * Lists the states an agent can be in; the zero-valued default is Unknown.
 */
namespace PelriZa.Domain.Agents;

public enum AgentState
{
    Unknown,
    Idle,
    Active,
    WaitingForInput,
    Error
}
