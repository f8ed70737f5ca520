using System.Runtime.InteropServices;

namespace IxteRio.Updater;

/// <summary>
/// Compact install: blobs are moved into place instead of copied, and content files with the same
/// hash become hard links to the first one installed.
/// </summary>
internal static class CompactFiles
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string link, string existing, IntPtr security);
    [DllImport("libc", EntryPoint = "link", SetLastError = true)]
    private static extern int UnixLink(string existing, string link);
    private static bool Link(string existing, string link) =>
        OperatingSystem.IsWindows() ? CreateHardLinkW(link, existing, IntPtr.Zero) : UnixLink(existing, link) == 0;

    /// <summary>
    /// Probes the install folder's volume by linking a scratch file in the cache.
    /// </summary>
    internal static bool Supported(string root)
    {
        var probe = Paths.At(root, ".ixterio-updater/cache/link-probe-" + Guid.NewGuid().ToString("N") + ".tmp", true);
        var link = probe + ".link";
        try
        {
            Paths.MakeParent(probe);
            File.WriteAllBytes(probe, []);
            return Link(probe, link) && File.Exists(link);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException) { return false; }
        finally
        {
            try { File.Delete(link); File.Delete(probe); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Executables and other non-content files come first, so a hash they share with content is
    /// copied out of the cache before a content file moves the blob away. Within each kind the order
    /// is by path, and the sequential pack is laid out in this same order.
    /// </summary>
    internal static List<ReleaseFile> InstallOrder(IEnumerable<ReleaseFile> files) =>
        files.OrderBy(f => f.Kind == "content").ThenBy(f => f.Path, StringComparer.Ordinal).ToList();
    /// <summary>
    /// Each hash is downloaded once. With links, further content files of that hash cost nothing;
    /// without them each is a full copy. Sizes round up to whole clusters, or to the signed
    /// allocation where NTFS compression applies. Files being replaced keep a backup until the
    /// commit, and 64 MiB stays free as headroom.
    /// </summary>
    internal static long RequiredBytes(IReadOnlyList<ReleaseFile> files, bool links, long replaced, bool compressed, long cluster)
    {
        long total = checked(replaced + 64L * 1024 * 1024);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
            if (seen.Add(file.Sha256) || !links || file.Kind != "content")
                total = checked(total + (compressed && file.NtfsAllocationBytes is { } allocation ? allocation : (file.Size + cluster - 1) / cluster * cluster));
        return total;
    }
    /// <summary>
    /// Links output to an installed sibling and checks size and hash through the new name. A link
    /// that cannot be made or does not match is removed, and the caller copies instead.
    /// </summary>
    internal static async Task<bool> LinkVerified(string sibling, string output, ReleaseFile file, CancellationToken ct)
    {
        Paths.CheckAncestry(sibling); Paths.CheckAncestry(output);
        if (!Link(sibling, output)) return false;
        if (new FileInfo(output).Length == file.Size && await Paths.HashFile(output, ct) == file.Sha256) return true;
        File.Delete(output);
        return false;
    }
}
