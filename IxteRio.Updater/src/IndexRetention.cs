/*
 * Prunes older signed release indices from the updater's metadata folder after an install, keeping
 * the current index and the newest older one for rollback. CleanCore first checks that no
 * transaction is pending, that the installed state matches the release and that the current index
 * still verifies. It then verifies the other indices and marks all but the newest older one for
 * deletion through their open handles. A marker written after a pass with nothing to retry makes
 * later calls return early.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace IxteRio.Updater;

internal static class IndexRetention
{
    /// <summary>
    /// Policy 1 with the current hash means pruning already finished for that release.
    /// </summary>
    private sealed record Marker(string ManifestSha256, int Policy);
    private sealed record Candidate(string Hash, long Sequence);
    /// <summary>
    /// Layout filled by the attribute-tag query in Open; its 8 bytes match the size passed there.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeTag
    {
        public uint Attributes;
        public uint Tag;
    }
    [DllImport("kernel32.dll",
        SetLastError = true,
        CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file,
        int type, out AttributeTag information, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file,
        int type, ref int information, uint size);
    /// <summary>
    /// Opens an existing file for reading without following reparse points and accepts it only if
    /// it is a plain file of at most maximum bytes. With deleting set, it also requests delete
    /// access so CleanCore can remove the file through this same handle. On any failure the handle
    /// is closed and the exception is rethrown.
    /// </summary>
    private static FileStream Open(string path, int maximum, bool deleting)
    {
        Paths.CheckAncestry(path);
        // The share mode admits only other readers, so the file cannot be written or deleted by
        // others while this handle is open.
        SafeFileHandle h = CreateFileW(path,
            (deleting ? 0x80010000u : 0x80000000u),
            1u, nint.Zero, 3u, 0x08000000u | 0x00200000u | 0x80u, nint.Zero);
        try
        {
            // Mask 0x410 covers the directory and reparse-point bits, so a folder, junction or
            // symlink is refused.
            if (h.IsInvalid ||
                !GetFileInformationByHandleEx(h, 9, out AttributeTag a, 8) ||
                (a.Attributes & 0x410u) != 0) throw new IOException("Index unavailable or linked.");
            FileStream s = new(h, FileAccess.Read, 128 * 1024, false);
            // Checking the size before any read keeps the allocation in Bytes bounded.
            if (s.Length > maximum)
            {
                s.Dispose();
                throw new IOException("Index exceeds bound.");
            }
            return s;
        }
        catch
        {
            h.Dispose();
            throw;
        }
    }
    private static byte[] Bytes(FileStream s)
    {
        byte[] b = new byte[checked((int)s.Length)];
        s.ReadExactly(b);
        return b;
    }
    /// <summary>
    /// The manifest bytes must hash to the name they were opened under before the signature is
    /// checked, so an edited or renamed index is rejected.
    /// </summary>
    private static ReleaseManifest Verify(FileStream manifest, FileStream signature,
        string hash, string key)
    {
        byte[] mb = Bytes(manifest);
        if (Paths.Hash(mb) != hash) throw new UpdateException("ModifiedIndexPreserved", "Index name no longer matches its bytes.");
        return Signature.Verify(mb, Bytes(signature), key);
    }
    /// <summary>
    /// Windows only. The listed I/O, parse and verification errors are swallowed so that the
    /// install still counts as complete. Cancellation is not caught and propagates.
    /// </summary>
    internal static void Clean(string root, ReleaseManifest release,
        string currentHash, string key, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Best effort: failure to cleanup must not fail a completed install.
        try { CleanCore(root, release, currentHash, key, ct); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            UpdateException or JsonException or System.Security.Cryptography.CryptographicException)
        {
        }
    }
    private static void CleanCore(string root, ReleaseManifest release,
        string currentHash, string key, CancellationToken ct)
    {
        string Meta(string path) => Paths.At(root, ".ixterio-updater/" + path, true);
        string IndexFile(string hash) => Meta("releases/" + hash + ".json");
        string SignatureFile(string hash) => Meta("releases/" + hash + ".sig");
        if (File.Exists(Meta("transaction.json"))) return; // Transaction owns recovery state.
        // If the recorded install differs from currentHash or from the release's sequence or
        // version, nothing is pruned.
        using (FileStream stateFile = Open(Meta("state.json"), 16 * 1024, false))
        {
            InstalledState state = Wire.Read<InstalledState>(Bytes(stateFile));
            if (state.ManifestSha256 != currentHash || state.Sequence != release.Sequence ||
                state.Version != release.Version) return;
        }
        string marker = Meta("index-retention-v1.json");
        // A marker that is unreadable or malformed is ignored, and the pass runs again.
        if (File.Exists(marker))
        {
            try
            {
                using FileStream file = Open(marker, 4096, false);
                Marker? m = Wire.Read<Marker>(Bytes(file));
                if (m?.Policy == 1 && m.ManifestSha256 == currentHash) return;
            }
            catch (Exception e) when (e is IOException or JsonException) { }
        }
        // The current index must verify and agree with release before other indices are judged
        // against it.
        using (FileStream current = Open(IndexFile(currentHash), 16 * 1024 * 1024, false))
        using (FileStream currentSig = Open(SignatureFile(currentHash), 16 * 1024, false))
        {
            ReleaseManifest c = Verify(current, currentSig, currentHash, key);
            if (c.Sequence != release.Sequence || c.Version != release.Version) return;
        }
        // Taking 65 entries is enough to detect more than 64 without enumerating the whole folder.
        string[] files = Directory.EnumerateFiles(Meta("releases"), "*.json").Take(65).ToArray();
        if (files.Length > 64) return; // Skip pruning on excessive history.
        List<Candidate> candidates = [];
        bool retryLater = false;
        long total = 0;
        foreach (string file in files)
        {
            ct.ThrowIfCancellationRequested();
            string hash = Path.GetFileNameWithoutExtension(file);
            if (!Paths.IsHash(hash) || hash == currentHash) continue;
            try
            {
                using FileStream manifest = Open(IndexFile(hash), 16 * 1024 * 1024, false);
                using FileStream signature = Open(SignatureFile(hash), 16 * 1024, false);
                // If the running total passes 256 MiB, the whole pass is abandoned without
                // deleting anything or writing the marker.
                total = checked(total + manifest.Length + signature.Length);
                if (total > 256L * 1024 * 1024) return;
                ReleaseManifest old = Verify(manifest, signature, hash, key);
                // Only indices with a lower sequence qualify. Failed verification drops an entry,
                // while an I/O error such as a locked file sets retryLater.
                if (old.Sequence < release.Sequence) candidates.Add(new(hash, old.Sequence));
            }
            catch (UpdateException) { }
            catch (IOException) { retryLater = true; }
            catch (JsonException) { }
            catch (System.Security.Cryptography.CryptographicException) { }
        }
        // The newest older index is kept. With candidates at sequences 3, 5 and 7,
        // recoverySequence is 7, so 3 and 5 are deleted; a single candidate is never deleted.
        long recoverySequence = candidates.Select(c => c.Sequence).DefaultIfEmpty(0).Max();
        foreach (Candidate candidate in candidates.Where(c => c.Sequence < recoverySequence))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using FileStream manifest = Open(IndexFile(candidate.Hash), 16 * 1024 * 1024, true);
                using FileStream signature = Open(SignatureFile(candidate.Hash), 16 * 1024, true);
                // Each pair is reopened with delete access and verified again, so the files
                // removed are exactly the ones that were judged.
                if (Verify(manifest, signature, candidate.Hash, key).Sequence != candidate.Sequence) continue;
                Paths.CheckAncestry(IndexFile(candidate.Hash));
                Paths.CheckAncestry(SignatureFile(candidate.Hash));
                int tag = 1;
                // The delete disposition removes the file when its handle closes. The manifest is
                // marked first, and the signature is skipped if that fails.
                if (!SetFileInformationByHandle(manifest.SafeFileHandle, 4, ref tag, 4)) { retryLater = true; continue; }
                if (!SetFileInformationByHandle(signature.SafeFileHandle, 4, ref tag, 4)) retryLater = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                UpdateException or JsonException or System.Security.Cryptography.CryptographicException)
            {
                retryLater = true; // One entry cannot strand durable rollback metadata.
            }
        }
        // Any retry leaves the marker unwritten, so the next call repeats the pass.
        if (!retryLater) Paths.WriteJson(marker, new Marker(currentHash, 1));
    }
}
