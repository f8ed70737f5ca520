/*
 * Removes files that an earlier release shipped and the current manifest lists as retired, but
 * only after the installed state records this exact manifest. Windows is required. Each retired
 * path is opened through a native handle, checked against the manifest's known size and hash
 * versions, and marked for deletion on that same handle. A file that matches none of those
 * versions is kept. The per-file outcomes are then written atomically to the updater's metadata
 * folder.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxteRio.Updater;

internal static class RetiredFiles {
    /// <summary>
    /// Outcome is one of "AlreadyAbsent", "ModifiedPreserved" or "Deleted".
    /// </summary>
    internal sealed record Result(string Path, string Outcome);

    /// <summary>
    /// Returns one result per retired entry processed. It returns an empty list when nothing is
    /// retired, and throws "ClientInUse" if an existing file is found while allowDeletion is false.
    /// </summary>
    internal static async Task<IReadOnlyList<Result>> Clean(string root, ReleaseManifest release, string manifestHash, bool allowDeletion, CancellationToken ct) {
        if (release.RetiredFiles is not { Count: > 0 } retired) return [];
        if (!OperatingSystem.IsWindows()) throw new UpdateException("UnsupportedCleanup", "A limpeza deste pacote exige Windows.");
        var state = Wire.Read<InstalledState>(await File.ReadAllBytesAsync(Paths.At(root, ".ixterio-updater/state.json", true), ct));
        // Cleanup runs only after the state file matches both the release sequence and the
        // manifest hash, meaning the update has been committed.
        if (state.Sequence != release.Sequence || state.ManifestSha256 != manifestHash)
            throw new UpdateException("UncommittedRetirement", "A limpeza aguarda a confirmação da atualização.");
        var results = new List<Result>();
        foreach (var file in retired) {
            ct.ThrowIfCancellationRequested();
            var target = Paths.At(root, file.Path);
            FileAttributes attributes;
            try { attributes = File.GetAttributes(target); }
            catch (FileNotFoundException) { results.Add(new(file.Path, "AlreadyAbsent")); continue; }
            catch (DirectoryNotFoundException) { results.Add(new(file.Path, "AlreadyAbsent")); continue; }
            // A folder or link now standing at a retired path is treated as a conflict and halts
            // cleanup, not skipped.
            if (attributes.HasFlag(FileAttributes.Directory) || attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UpdateException("RetirementConflict", "O arquivo antigo foi substituído por uma pasta ou link.");
            if (!allowDeletion) throw new UpdateException("ClientInUse", "Feche o jogo para remover os arquivos antigos desta atualização.");
            using var handle = CreateFileW(target, 0x80000000 | 0x00010000, 1, IntPtr.Zero, 3, 0x08000000 | 0x00200000 | 0x00000080, IntPtr.Zero);
            if (handle.IsInvalid) {
                var error = Marshal.GetLastWin32Error();
                // These two error codes, like the earlier not-found exceptions, mean the file
                // vanished after the attribute check.
                if (error is 2 or 3) { results.Add(new(file.Path, "AlreadyAbsent")); continue; }
                throw new UpdateException(error == 32 ? "ClientInUse" : "CleanupBlocked",
                    "Não foi possível remover um arquivo antigo. Feche o jogo e tente novamente.", new Win32Exception(error));
            }
            // The attribute query is repeated on the open handle so that the type is judged on the
            // object actually opened; a failed query or any set bit in the 0x410 mask aborts.
            if (!GetFileInformationByHandleEx(handle, 9, out var attr, (uint)Marshal.SizeOf<AttributeTag>()) || (attr.Attributes & 0x410) != 0)
                throw new UpdateException("RetirementConflict", "Tipo do arquivo antigo mudou.");
            await using var input = new FileStream(handle, FileAccess.Read, bufferSize: 1 << 17, isAsync: false);
            // Size is compared first, so a file matching no known size is preserved without being
            // hashed.
            var candidates = file.Versions.Where(v => v.Size == input.Length).ToArray();
            if (candidates.Length == 0) { results.Add(new(file.Path, "ModifiedPreserved")); continue; }
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct));
            if (!candidates.Any(v => v.Sha256 == hash)) { results.Add(new(file.Path, "ModifiedPreserved")); continue; }
            ct.ThrowIfCancellationRequested();
            Paths.CheckAncestry(target);
            // Marks the open file for deletion through the same handle that was verified, so a
            // file swapped in by name after hashing is not the one removed.
            var disposition = 1;
            if (!SetFileInformationByHandle(handle, 4, ref disposition, sizeof(int)))
                throw new UpdateException("CleanupBlocked", "Feche o jogo para concluir a remoção do arquivo antigo.", new Win32Exception(Marshal.GetLastWin32Error()));
            results.Add(new(file.Path, "Deleted"));
        }
        // Written only after every entry has been handled; an exception earlier in the loop leaves
        // no results file.
        Paths.WriteJson(Paths.At(root, ".ixterio-updater/retired-files.json", true), new { ManifestSha256 = manifestHash, Results = results });
        return results;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [StructLayout(LayoutKind.Sequential)] private struct AttributeTag { public uint Attributes, Tag; }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int type, out AttributeTag information, uint size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetFileInformationByHandle(SafeFileHandle file, int type, ref int information, uint size);
}
