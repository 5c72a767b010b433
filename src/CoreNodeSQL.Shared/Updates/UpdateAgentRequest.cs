namespace CoreNodeSQL.Shared;

/// <summary>
/// Only Command is required; the correlation id and install details default to null.
/// </summary>
public sealed record UpdateAgentRequest(
    UpdateAgentCommandType Command,
    string? CorrelationId = null,
    UpdateInstallInstruction? Install = null);

/// <summary>
/// Command the server asks the update agent to carry out.
/// </summary>
public enum UpdateAgentCommandType
{
}
