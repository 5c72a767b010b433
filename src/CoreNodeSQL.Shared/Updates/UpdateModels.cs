/*
 * Immutable records describing software updates: a release manifest with its artifacts, a signed
 * wrapper for a manifest payload, the current edition's update entitlement, and the state an
 * update agent reports. Trailing optional parameters default to null.
 */
using System.Text.Json.Serialization;

namespace CoreNodeSQL.Shared;

public sealed record UpdateReleaseManifest(
    string Product,
    string Channel,
    string Version,
    DateTimeOffset BuildDateUtc,
    DateTimeOffset PublishedUtc,
    string MinimumAgentVersion,
    IReadOnlyList<UpdateArtifact> Artifacts,
    string? ReleaseNotes = null,
    string? ReleaseNotesUrl = null,
    string? Signature = null);

/// <summary>
/// Holds the manifest as raw payload text, alongside its SHA-256 value, a base64 signature and the
/// key identifier.
/// </summary>
public sealed record SignedUpdateManifest(
    string KeyId,
    string ManifestPayload,
    string PayloadSha256,
    string SignatureBase64);

/// <summary>
/// The build date, entitlement end date and update days may be null.
/// </summary>
public sealed record UpdateEntitlementStatus(
    UpdateEligibilityState State,
    string EffectiveEdition,
    string CurrentVersion,
    DateTimeOffset? CurrentBuildDateUtc,
    DateTimeOffset? UpdateEntitledUntilUtc,
    int? UpdateDays,
    string Message);

/// <summary>
/// The agent's version, runtime, operating system and times may be null.
/// </summary>
public sealed record UpdateAgentStatus(
    bool Reachable,
    UpdateAgentState State,
    string? AgentVersion,
    string? RuntimeIdentifier,
    string? OperatingSystem,
    bool IsElevated,
    DateTimeOffset? StartedUtc,
    string? LastError = null,
    string? CurrentAction = null,
    string? TargetVersion = null,
    DateTimeOffset? LastUpdatedUtc = null);

/// <summary>
/// Whether the current edition is entitled to updates.
/// </summary>
public enum UpdateEligibilityState
{
}

/// <summary>
/// State the update agent reports.
/// </summary>
public enum UpdateAgentState
{
}
