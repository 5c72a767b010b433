namespace CoreNodeSQL.Shared;

public sealed record UpdateAgentRequest(
    UpdateAgentCommandType Command,
    string? CorrelationId = null,
    UpdateInstallInstruction? Install = null);
