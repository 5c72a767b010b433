/*
 * Two value-compared records for installing an update. UpdateHostJob wraps an install instruction
 * with a local package path and working directory, and its agent service name is optional.
 */
namespace CoreNodeSQL.Shared;

public sealed record UpdateInstallInstruction(
    string Version,
    DateTimeOffset BuildDateUtc,
    UpdateArtifact Artifact,
    string InstallRoot,
    string ServiceName,
    string BindAddress,
    int Port,
    string? FeedUrl = null);

public sealed record UpdateHostJob(
    UpdateInstallInstruction Install,
    string PackagePath,
    string WorkingDirectory,
    string? AgentServiceName = null);
