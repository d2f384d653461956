/*
 * Says whether a process has child processes; default(ProcessTreeState) is HasChildren, not
 * Unknown.
 */
namespace PelriZa.Domain.Agents;

public enum ProcessTreeState
{
    HasChildren,
    NoChildren,
    Unknown
}
