using System.Globalization;
using System.Reflection;

namespace CoreNodeSQL.Shared;

public static class BinaryBuildInfo
{
    public const string BuildDateUtcMetadataKey = "BuildDateUtc";
    public const string VersionMetadataKey = "Version";

    public static string GetRawVersion(Assembly assembly)
    {
        var generatedRuntimeVersion = NormalizeVersionDisplay(GetGeneratedRuntimeValue(assembly, VersionMetadataKey));
        if (!string.IsNullOrWhiteSpace(generatedRuntimeVersion)
            && !string.Equals(generatedRuntimeVersion, "0.0.0.0", StringComparison.Ordinal))
        {
            return generatedRuntimeVersion;
        }

        var metadataVersion = NormalizeVersionDisplay(GetAssemblyMetadataValue(assembly, VersionMetadataKey));
        if (!string.IsNullOrWhiteSpace(metadataVersion)
            && !string.Equals(metadataVersion, "0.0.0.0", StringComparison.Ordinal))
        {
            return metadataVersion;
        }

        var informationalVersion = NormalizeVersionDisplay(
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        if (!string.IsNullOrWhiteSpace(informationalVersion)
            && !string.Equals(informationalVersion, "0.0.0.0", StringComparison.Ordinal))
        {
            return informationalVersion;
        }

        var fileVersion = NormalizeVersionDisplay(
            assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version);
        if (!string.IsNullOrWhiteSpace(fileVersion)
            && !string.Equals(fileVersion, "0.0.0.0", StringComparison.Ordinal))
        {
            return fileVersion;
        }

        var assemblyVersion = NormalizeVersionDisplay(assembly.GetName().Version?.ToString());
        if (!string.Equals(assemblyVersion, "0.0.0.0", StringComparison.Ordinal))
        {
            return assemblyVersion;
        }

        return string.Empty;
    }

    /// <summary>
    /// With no version, the result is the build time alone or the word unknown. With no date, it is
    /// the bare version. Otherwise the build time follows the version in parentheses. Invariant
    /// culture keeps the text the same under any machine locale.
    /// </summary>
    public static string GetDisplayVersion(Assembly assembly)
    {
        var rawVersion = GetRawVersion(assembly);
        var buildDateUtc = GetBuildDateUtc(assembly);

        if (string.IsNullOrWhiteSpace(rawVersion))
        {
            return buildDateUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture)
                ?? "unknown";
        }

        return buildDateUtc is null
            ? rawVersion
            : string.Create(
                CultureInfo.InvariantCulture,
                $"{rawVersion} (built {buildDateUtc.Value:yyyy-MM-dd HH:mm:ss} UTC)");
    }

    /// <summary>
    /// The generated constant is tried first and the assembly metadata only when that is blank. The
    /// text is parsed strictly as a round-trip O timestamp, then loosely, and null is returned if
    /// both fail.
    /// </summary>
    public static DateTimeOffset? GetBuildDateUtc(Assembly assembly)
    {
        var buildDateUtc = GetGeneratedRuntimeValue(assembly, BuildDateUtcMetadataKey);
        if (string.IsNullOrWhiteSpace(buildDateUtc))
        {
            buildDateUtc = GetAssemblyMetadataValue(assembly, BuildDateUtcMetadataKey);
        }
        if (string.IsNullOrWhiteSpace(buildDateUtc))
        {
            return null;
        }

        // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal
        // converts one that has an offset, so a parsed result has a zero offset.
        if (DateTimeOffset.TryParseExact(
                buildDateUtc,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsedBuildDate))
        {
            return parsedBuildDate;
        }

        if (DateTimeOffset.TryParse(
                buildDateUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out parsedBuildDate))
        {
            return parsedBuildDate;
        }

        return null;
    }

    private static string? GetAssemblyMetadataValue(Assembly assembly, string key)
    {
        return assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value;
    }

    /// <summary>
    /// Finds the type by its exact, case-sensitive name and reads the field's constant value; any
    /// key other than the build-date key reads the Version field. Returns null when the type or
    /// field is absent, when the value is not a string, or when reflection throws.
    /// </summary>
    private static string? GetGeneratedRuntimeValue(Assembly assembly, string key)
    {
        try
        {
            var generatedType = assembly.GetType("CoreNodeSqlGeneratedBuildInfo", throwOnError: false, ignoreCase: false);
            if (generatedType is null)
            {
                return null;
            }

            var fieldName = string.Equals(key, BuildDateUtcMetadataKey, StringComparison.Ordinal)
                ? BuildDateUtcMetadataKey
                : VersionMetadataKey;
            var field = generatedType.GetField(fieldName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            return field?.GetRawConstantValue() as string;
        }
        catch
        {
            // Generated runtime metadata is optional and may not exist in all build outputs.
            return null;
        }
    }

    /// <summary>
    /// Blank input gives an empty string. The cut happens only when the plus sign comes after the
    /// first character, so 2.0.1+build7 becomes 2.0.1 while a value starting with a plus sign is
    /// kept whole.
    /// </summary>
    private static string NormalizeVersionDisplay(string? rawVersion)
    {
        if (string.IsNullOrWhiteSpace(rawVersion))
        {
            return string.Empty;
        }

        var normalized = rawVersion.Trim();

        // Remove source-link commit metadata such as "+abcdef1234".
        var buildMetadataSeparator = normalized.IndexOf('+', StringComparison.Ordinal);
        if (buildMetadataSeparator > 0)
        {
            normalized = normalized[..buildMetadataSeparator];
        }

        return normalized;
    }
}
