namespace IxteRio.Updater;

/// <summary>
/// Removes what the cache under .ixterio-updater/cache/ no longer needs. Removal is best effort:
/// a file that cannot be deleted never fails an install that has already committed.
/// </summary>
internal static class CommittedCache
{
    internal static void RemoveHashes(string root, IEnumerable<string> hashes)
    {
        foreach (var hash in hashes.Distinct(StringComparer.Ordinal))
            foreach (var suffix in new[] { ".blob", ".part", ".etag" })
                Remove(root, hash + suffix);
    }
    /// <summary>
    /// After the state commit every file of the release stands installed, so its blobs, partials
    /// and ETags go, together with extraction temporaries left by an interrupted run.
    /// </summary>
    internal static void Clean(string root, ReleaseManifest release)
    {
        RemoveHashes(root, release.Files.Select(f => f.Sha256));
        var cache = Paths.At(root, ".ixterio-updater/cache", true);
        if (!Directory.Exists(cache)) return;
        foreach (var file in Directory.EnumerateFiles(cache, "extract-*.tmp")) Remove(root, Path.GetFileName(file));
    }
    static void Remove(string root, string name)
    {
        try
        {
            var path = Paths.At(root, ".ixterio-updater/cache/" + name, true);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or UpdateException) { }
    }
}
