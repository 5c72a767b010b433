/*
 * Checks that pruning single-file bundle extraction directories keeps the newest and the one the
 * process runs from. The test fakes the extract base, HOME and the AppContext base directory, then
 * restores them.
 */
namespace CoreNodeSQL.Shared.Tests;

public class BundleExtractionMaintenanceTests
{
    private const string BaseDirectoryKey = "APP_CONTEXT_BASE_DIRECTORY";

    [Fact]
    public void PruneKeepsNewestAndCurrentExtractionAndTreatsKeepBelowOneAsOne()
    {
        var extractBase = Directory.CreateTempSubdirectory().FullName;
        var home = Directory.CreateTempSubdirectory().FullName;
        // Extraction directories sit under a folder named after the running executable, so the
        // test builds that layout.
        var appRoot = Path.Combine(extractBase, Path.GetFileName(Environment.ProcessPath)!);
        string[] names = ["oldest", "older", "newer", "newest"];
        for (var i = 0; i < names.Length; i++)
        {
            Directory.CreateDirectory(Path.Combine(appRoot, names[i], "app"));
            // Write times rise by one day per name, making "newest" the latest and "oldest" the
            // earliest.
            Directory.SetLastWriteTimeUtc(Path.Combine(appRoot, names[i]), new DateTime(2026, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc));
        }

        var savedExtractBase = Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR");
        var savedHome = Environment.GetEnvironmentVariable("HOME");
        var savedBaseDirectory = AppContext.GetData(BaseDirectoryKey);
        var infos = new List<string>();
        var warnings = new List<string>();
        try
        {
            Environment.SetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR", extractBase);
            Environment.SetEnvironmentVariable("HOME", home);
            // Putting the base directory inside "oldest" marks it as current, so it survives
            // despite being the oldest.
            AppContext.SetData(BaseDirectoryKey, Path.Combine(appRoot, "oldest", "app") + Path.DirectorySeparatorChar);

            // A keep count of 0 acts as 1: "newest" is kept, "oldest" stays as current, and
            // "older" and "newer" go, hence the count of 2.
            BundleExtractionMaintenance.PrepareAndPrune("CoreNodeSQL", 0, infos.Add, (message, _) => warnings.Add(message));

            Assert.Equal(["newest", "oldest"], Directory.GetDirectories(appRoot).Select(Path.GetFileName).Order());
            Assert.Equal([$"Pruned 2 stale single-file bundle extraction directories under '{appRoot}'."], infos);
            Assert.Empty(warnings);
        }
        finally
        {
            // Restored in finally so a failure cannot leak fake settings into other tests.
            AppContext.SetData(BaseDirectoryKey, savedBaseDirectory);
            Environment.SetEnvironmentVariable("HOME", savedHome);
            Environment.SetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR", savedExtractBase);
            Directory.Delete(extractBase, recursive: true);
            Directory.Delete(home, recursive: true);
        }
    }
}
