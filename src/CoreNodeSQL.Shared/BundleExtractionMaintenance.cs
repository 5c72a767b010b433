/*
 * Manages at startup the directories that .NET single-file bundles extract into. On Windows it
 * first makes sure DOTNET_BUNDLE_EXTRACT_BASE_DIR names an existing directory, creating a
 * per-product folder under common application data when the variable is unset. It then goes
 * through the candidate extraction bases and finds the subfolders named after this executable or
 * entry assembly. In each, it deletes all but the newest extraction directories and keeps the one
 * the running process was loaded from. Failures to create or delete a directory, or to prune a
 * root, go to the warning callback and are not thrown.
 */
using System.Reflection;

namespace CoreNodeSQL.Shared;

/// <summary>
/// Startup helpers for single-file bundle extraction.
/// </summary>
public static class BundleExtractionMaintenance
{
    private const string DotNetBundleExtractBaseDirVariable = "DOTNET_BUNDLE_EXTRACT_BASE_DIR";
    /// <summary>
    /// Paths are both trimmed and split on either separator, so paths written with either form
    /// compare and split alike.
    /// </summary>
    private static readonly char[] PathSeparators =
    [
        Path.DirectorySeparatorChar,
        Path.AltDirectorySeparatorChar
    ];

    /// <summary>
    /// A keepDirectories below one is raised to one, so at least the newest directory in each app
    /// root survives. The Windows variable is set before pruning so that the pruning pass also
    /// scans the directory it names.
    /// </summary>
    public static void PrepareAndPrune(
        string productFolderName,
        int keepDirectories,
        Action<string>? logInfo = null,
        Action<string, Exception>? logWarning = null)
    {
        if (keepDirectories < 1)
        {
            keepDirectories = 1;
        }

        if (OperatingSystem.IsWindows())
        {
            EnsureWindowsBundleExtractBaseDirectory(productFolderName, logInfo, logWarning);
        }

        PruneBundleExtractionCache(keepDirectories, logInfo, logWarning);
    }

    /// <summary>
    /// An existing value is kept, and its directory is only created if missing. Otherwise the
    /// variable is set, for this process only, to a BundleExtract folder under the product folder.
    /// This happens only after that folder exists, so the variable never names a directory that
    /// could not be created.
    /// </summary>
    private static void EnsureWindowsBundleExtractBaseDirectory(
        string productFolderName,
        Action<string>? logInfo,
        Action<string, Exception>? logWarning)
    {
        var existingConfigured = Environment.GetEnvironmentVariable(DotNetBundleExtractBaseDirVariable);
        if (!string.IsNullOrWhiteSpace(existingConfigured))
        {
            TryEnsureDirectoryExists(existingConfigured, logWarning);
            return;
        }

        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrWhiteSpace(commonAppData))
        {
            return;
        }

        var extractRoot = Path.Combine(commonAppData, productFolderName, "BundleExtract");
        if (!TryEnsureDirectoryExists(extractRoot, logWarning))
        {
            return;
        }

        Environment.SetEnvironmentVariable(DotNetBundleExtractBaseDirVariable, extractRoot, EnvironmentVariableTarget.Process);
        logInfo?.Invoke($"Set process environment variable {DotNetBundleExtractBaseDirVariable}='{extractRoot}' for single-file extraction.");
    }

    /// <summary>
    /// Directory.CreateDirectory succeeds without change when the path already exists, so true
    /// means the directory is present, not that it is new.
    /// </summary>
    private static bool TryEnsureDirectoryExists(string path, Action<string, Exception>? logWarning)
    {
        try
        {
            Directory.CreateDirectory(path);
            return true;
        }
        catch (Exception ex)
        {
            logWarning?.Invoke($"Could not ensure bundle extraction directory '{path}' ({DotNetBundleExtractBaseDirVariable}).", ex);
            return false;
        }
    }

    /// <summary>
    /// For every existing app root under every base directory, its extraction subdirectories are
    /// ranked, protected and pruned on their own.
    /// </summary>
    private static void PruneBundleExtractionCache(
        int keepDirectories,
        Action<string>? logInfo,
        Action<string, Exception>? logWarning)
    {
        var bundleRoots = ResolveBundleBaseDirectories();
        if (bundleRoots.Count == 0)
        {
            return;
        }

        var currentBase = TryGetNormalizedPath(AppContext.BaseDirectory);

        foreach (var bundleRoot in bundleRoots)
        {
            var appRoots = ResolveBundleAppRoots(bundleRoot);
            if (appRoots.Count == 0)
            {
                continue;
            }

            foreach (var rootPath in appRoots)
            {
                try
                {
                    var rootDir = new DirectoryInfo(rootPath);
                    if (!rootDir.Exists)
                    {
                        continue;
                    }

                    var directories = rootDir.GetDirectories();
                    if (directories.Length <= keepDirectories)
                    {
                        continue;
                    }

                    // A descending sort puts the newest first, so the first keepDirectories
                    // entries are the ones protected.
                    Array.Sort(directories, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                    var protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    for (var i = 0; i < keepDirectories && i < directories.Length; i++)
                    {
                        protectedPaths.Add(GetNormalizedPath(directories[i].FullName));
                    }

                    var normalizedRootPath = GetNormalizedPath(rootPath);
                    // The directory the running app was loaded from is protected even when it is
                    // not among the newest. For example, with keep 2 and five directories where
                    // the current one ranks fourth, three survive and two are deleted.
                    var current = ResolveCurrentExtractionPath(normalizedRootPath, currentBase);
                    if (!string.IsNullOrWhiteSpace(current))
                    {
                        protectedPaths.Add(current);
                    }

                    var deletedCount = 0;
                    foreach (var directory in directories)
                    {
                        var normalizedPath = GetNormalizedPath(directory.FullName);
                        if (protectedPaths.Contains(normalizedPath))
                        {
                            continue;
                        }

                        // Each deletion is tried on its own, so one locked directory does not stop
                        // the rest. Only successful deletions are counted for the log line.
                        if (TryDeleteDirectory(directory.FullName, logWarning))
                        {
                            deletedCount++;
                        }
                    }

                    if (deletedCount > 0)
                    {
                        logInfo?.Invoke(
                            $"Pruned {deletedCount} stale single-file bundle extraction directories under '{rootPath}'.");
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures in listing or sorting a root, so the remaining roots are
                    // still pruned.
                    logWarning?.Invoke($"Failed to prune bundle extraction cache at '{rootPath}'.", ex);
                }
            }
        }
    }

    /// <summary>
    /// Builds the set of bases to scan: the configured variable first, then default locations for
    /// the platform. On Windows these include a fixed product BundleExtract folder; elsewhere they
    /// are HOME, /tmp and /var/tmp. Normalizing and comparing without case means a place listed
    /// twice is scanned once, and blank or unresolvable candidates are skipped.
    /// </summary>
    private static HashSet<string> ResolveBundleBaseDirectories()
    {
        HashSet<string> directories = new(StringComparer.OrdinalIgnoreCase);
        TryAddNormalizedPath(directories, Environment.GetEnvironmentVariable(DotNetBundleExtractBaseDirVariable));

        if (OperatingSystem.IsWindows())
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localAppData))
            {
                TryAddNormalizedPath(directories, Path.Combine(localAppData, ".net"));
            }

            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrWhiteSpace(commonAppData))
            {
                TryAddNormalizedPath(directories, Path.Combine(commonAppData, ".net"));
                TryAddNormalizedPath(directories, Path.Combine(commonAppData, "CoreNodeSQL", "BundleExtract"));
            }

            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                TryAddNormalizedPath(directories, Path.Combine(userProfile, ".net"));
            }

            var tempPath = Path.GetTempPath();
            if (!string.IsNullOrWhiteSpace(tempPath))
            {
                TryAddNormalizedPath(directories, Path.Combine(tempPath, ".net"));
            }

            return directories;
        }

        var home = Environment.GetEnvironmentVariable("HOME");
        if (!string.IsNullOrWhiteSpace(home))
        {
            TryAddNormalizedPath(directories, Path.Combine(home, ".net"));
        }

        TryAddNormalizedPath(directories, "/tmp/.net");
        TryAddNormalizedPath(directories, "/var/tmp/.net");
        return directories;
    }

    /// <summary>
    /// Candidates are the base joined with the process file name, with that name without its
    /// extension, and with the entry assembly name. Only existing directories are added, and
    /// duplicates collapse, so no root is pruned twice.
    /// </summary>
    private static List<string> ResolveBundleAppRoots(string baseDir)
    {
        HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);

        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            TryAddRoot(baseDir, Path.GetFileName(processPath), roots);
            TryAddRoot(baseDir, Path.GetFileNameWithoutExtension(processPath), roots);
        }

        var entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
        TryAddRoot(baseDir, entryAssemblyName, roots);

        return roots.ToList();
    }

    /// <summary>
    /// Finds which child of the app root holds the running app's base directory. For example, root
    /// /tmp/.net/app and base /tmp/.net/app/v1/lib give the suffix v1/lib, whose first segment v1
    /// yields /tmp/.net/app/v1. Returns null when the base lies outside the root.
    /// </summary>
    private static string? ResolveCurrentExtractionPath(string rootNormalized, string? currentBaseNormalized)
    {
        if (string.IsNullOrWhiteSpace(currentBaseNormalized))
        {
            return null;
        }

        // Adding one separator after trimming stops a sibling such as /tmp/.net/app2 from matching
        // the root /tmp/.net/app.
        var rootPrefix = rootNormalized.TrimEnd(PathSeparators) + Path.DirectorySeparatorChar;
        if (!currentBaseNormalized.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var suffix = currentBaseNormalized[rootPrefix.Length..];
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return null;
        }

        var extractRoot = suffix
            .Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        if (string.IsNullOrWhiteSpace(extractRoot))
        {
            return null;
        }

        return GetNormalizedPath(Path.Combine(rootNormalized, extractRoot));
    }

    private static void TryAddNormalizedPath(ISet<string> paths, string? candidate)
    {
        var normalized = TryGetNormalizedPath(candidate);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            paths.Add(normalized);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when Path.GetFullPath rejects the input, so one bad
    /// candidate does not stop the collection of the others.
    /// </summary>
    private static string? TryGetNormalizedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            return GetNormalizedPath(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trailing separators are removed, so /a/b/ and /a/b compare equal in the case-insensitive
    /// sets.
    /// </summary>
    private static string GetNormalizedPath(string path)
    {
        return Path.GetFullPath(path).TrimEnd(PathSeparators);
    }

    private static void TryAddRoot(string baseDir, string? appName, ISet<string> roots)
    {
        if (string.IsNullOrWhiteSpace(appName))
        {
            return;
        }

        var candidate = Path.Combine(baseDir, appName);
        if (Directory.Exists(candidate))
        {
            roots.Add(candidate);
        }
    }

    /// <summary>
    /// Deletes recursively. A directory that is in use or denied is logged and reported as false,
    /// not thrown.
    /// </summary>
    private static bool TryDeleteDirectory(string path, Action<string, Exception>? logWarning)
    {
        try
        {
            Directory.Delete(path, recursive: true);
            return true;
        }
        catch (Exception ex)
        {
            logWarning?.Invoke($"Could not delete stale bundle extraction directory '{path}'.", ex);
            return false;
        }
    }
}
