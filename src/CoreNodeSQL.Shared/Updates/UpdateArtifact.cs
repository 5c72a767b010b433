namespace CoreNodeSQL.Shared;

public sealed record UpdateArtifact(
    string Rid,
    UpdatePackageKind Kind,
    string Url,
    string Sha256);
