/*
 * Immutable, value-compared record for one update check. It combines entitlement and agent state,
 * feed settings, the newest release, and the package picked for it, with most fields nullable.
 */
namespace CoreNodeSQL.Shared;

public sealed record UpdateCheckStatus(
    UpdateEntitlementStatus Entitlement,
    UpdateAgentStatus Agent,
    bool FeedConfigured,
    string? FeedUrl,
    string? Channel,
    string? LatestVersion,
    DateTimeOffset? LatestBuildDateUtc,
    bool UpdateAvailable,
    bool UpdateAllowed,
    string? SelectedRid,
    UpdatePackageKind? SelectedPackageKind,
    string? SelectedPackageUrl,
    string? SelectedPackageSha256,
    string? ReleaseNotes,
    string? ReleaseNotesUrl,
    string? Message);
