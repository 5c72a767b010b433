namespace CoreNodeSQL.Shared;

/// <summary>
/// One update package entry. The Url and Sha256 strings are not validated here.
/// </summary>
public sealed record UpdateArtifact(
    string Rid,
    UpdatePackageKind Kind,
    string Url,
    string Sha256);

/// <summary>
/// Kind of package an update artifact holds.
/// </summary>
public enum UpdatePackageKind
{
}
