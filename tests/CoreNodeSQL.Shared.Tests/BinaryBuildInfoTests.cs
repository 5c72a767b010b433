/*
 * Checks how BinaryBuildInfo derives a raw version and a display string, both from the real
 * library assembly and from assemblies built in memory. Build emits an assembly with the chosen
 * metadata, informational-version and file-version attributes and an optional assembly version. It
 * can also add a generated type whose string constants mimic generated build info. The theories
 * then show which source wins.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace CoreNodeSQL.Shared.Tests;

public class BinaryBuildInfoTests
{
    [Fact]
    public void LibraryShowsItsVersionWithItsBuildDate()
    {
        var assembly = typeof(Protocol).Assembly;

        var buildDate = BinaryBuildInfo.GetBuildDateUtc(assembly);
        var version = BinaryBuildInfo.GetRawVersion(assembly);

        Assert.NotNull(buildDate);
        // The real assembly must report a build date within the last day, so this test assumes a
        // freshly built library.
        Assert.InRange(buildDate.Value, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow);
        Assert.Equal(
            $"{version} (built {buildDate.Value:yyyy-MM-dd HH:mm:ss} UTC)",
            BinaryBuildInfo.GetDisplayVersion(assembly));
        // Three numeric parts only, so any "+suffix" or fourth part must be absent from the
        // library's version.
        Assert.Matches(@"^\d+\.\d+\.\d+$", version);
    }

    [Theory]
    [InlineData("5.0.0+abc", "4.0.0", null, null, null, "5.0.0")]
    [InlineData("0.0.0.0", "4.0.0", "3.0.0", null, null, "4.0.0")]
    [InlineData(null, "", "3.0.0+sha", "2.0.0", null, "3.0.0")]
    [InlineData(null, "0.0.0.0", null, "2.0.0", "1.0.0.0", "2.0.0")]
    [InlineData(null, null, null, "0.0.0.0", "1.0.0.0", "1.0.0.0")]
    [InlineData(null, null, null, null, null, "")]
    public void RawVersionTakesFirstUsableSource(
        string? generated, string? metadata, string? informational, string? file, string? assemblyVersion, string expected)
    {
        var assembly = Build(
            generated,
            null,
            assemblyVersion,
            Metadata(BinaryBuildInfo.VersionMetadataKey, metadata),
            Attribute<AssemblyInformationalVersionAttribute>(informational),
            Attribute<AssemblyFileVersionAttribute>(file));

        Assert.Equal(expected, BinaryBuildInfo.GetRawVersion(assembly));
    }

    /// <summary>
    /// A generated date beats the metadata date, and an offset is converted, so 05:04:05+02:00
    /// shows as 03:04:05 UTC. A missing version leaves only the date, an unparseable date leaves
    /// only the version, and nothing at all gives "unknown".
    /// </summary>
    [Theory]
    [InlineData(null, "1.2.3", "2026-01-02T05:04:05.0000000+02:00", "1.2.3 (built 2026-01-02 03:04:05 UTC)")]
    [InlineData("2026-03-04T05:06:07.0000000Z", "1.2.3", "2020-01-01T00:00:00.0000000Z", "1.2.3 (built 2026-03-04 05:06:07 UTC)")]
    [InlineData(null, null, "2026-01-02 03:04:05", "2026-01-02 03:04:05 UTC")]
    [InlineData(null, "1.2.3", "not a date", "1.2.3")]
    [InlineData(null, null, null, "unknown")]
    public void DisplayVersionCombinesVersionAndBuildDate(
        string? generatedDate, string? version, string? metadataDate, string expected)
    {
        var assembly = Build(
            null,
            generatedDate,
            null,
            Metadata(BinaryBuildInfo.VersionMetadataKey, version),
            Metadata(BinaryBuildInfo.BuildDateUtcMetadataKey, metadataDate));

        Assert.Equal(expected, BinaryBuildInfo.GetDisplayVersion(assembly));
    }

    private static Assembly Build(
        string? generatedVersion, string? generatedDate, string? assemblyVersion, params CustomAttributeBuilder?[] attributes)
    {
        // Version stays null when no assembly version is given, so that source is absent.
        var name = new AssemblyName("BuildInfoSample") { Version = assemblyVersion is null ? null : new Version(assemblyVersion) };
        var assembly = AssemblyBuilder.DefineDynamicAssembly(
            name, AssemblyBuilderAccess.Run, attributes.OfType<CustomAttributeBuilder>());
        // The generated type is emitted only when one of its constants is wanted, so the other
        // rows exercise the attribute fallbacks.
        if (generatedVersion is not null || generatedDate is not null)
        {
            var type = assembly.DefineDynamicModule("BuildInfoSample").DefineType(
                "CoreNodeSqlGeneratedBuildInfo", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            foreach (var (field, value) in new[]
                {
                    (BinaryBuildInfo.VersionMetadataKey, generatedVersion),
                    (BinaryBuildInfo.BuildDateUtcMetadataKey, generatedDate)
                })
            {
                if (value is not null)
                {
                    // Public static literal string fields, named by the metadata keys, mimic
                    // generated build-info constants.
                    type.DefineField(field, typeof(string), FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal)
                        .SetConstant(value);
                }
            }
            // CreateType completes the type so it can be found in the assembly.
            type.CreateType();
        }
        return assembly;
    }

    /// <summary>
    /// A null value yields no attribute at all rather than one with a null value.
    /// </summary>
    private static CustomAttributeBuilder? Metadata(string key, string? value) => value is null
        ? null
        : new CustomAttributeBuilder(
            typeof(AssemblyMetadataAttribute).GetConstructor([typeof(string), typeof(string)])!, [key, value]);

    private static CustomAttributeBuilder? Attribute<T>(string? value) => value is null
        ? null
        : new CustomAttributeBuilder(typeof(T).GetConstructor([typeof(string)])!, [value]);
}
