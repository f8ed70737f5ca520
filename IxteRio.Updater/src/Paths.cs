/*
 * Checks and resolves the install root and manifest-relative paths, refuses reparse points on any
 * ancestor, computes SHA-256 hashes, and replaces files by writing a temporary file and renaming
 * it. Root yields the normalized folder that At uses as a prefix, so every resolved file must sit
 * strictly inside it. Disk-touching helpers run CheckAncestry before and after they create
 * anything, so a link that appears in between is still caught. AtomicWrite snapshots the target,
 * writes a uniquely named temporary sibling, confirms neither side changed, then moves the
 * temporary file over the target with bounded retries; WriteJson serializes through it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxteRio.Updater;

internal static class Paths {
    /// <summary>
    /// Resolves the install folder to an absolute path without a trailing separator and creates it.
    /// For example, "C:\Games\Ixte\" becomes "C:\Games\Ixte", which is the exact form At expects
    /// when it appends a separator for its prefix test.
    /// </summary>
    internal static string Root(string value) {
        if (string.IsNullOrWhiteSpace(value)) throw new UpdateException("InvalidRoot", "Pasta de instalacao ausente.");
        var full = Path.GetFullPath(value);
        // A drive root such as "C:\" equals its own path root, so installing directly onto a disk
        // is refused.
        if (full == Path.GetPathRoot(full)) throw new UpdateException("InvalidRoot", "Escolha uma pasta de instalacao, nao a raiz do disco.");
        var normalized = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A leading double backslash marks a network share path.
        if (normalized.StartsWith("\\\\", StringComparison.Ordinal)) throw new UpdateException("InvalidRoot", "Instale em disco local.");
        CheckAncestry(normalized);
        Directory.CreateDirectory(normalized);
        // Checked again after creation because creating the directory may have passed through a
        // link added after the first check.
        CheckAncestry(normalized);
        return normalized;
    }

    /// <summary>
    /// Rejects anything that is not a plain forward-slash path of portable segments. When metadata
    /// is false, it also rejects paths under the updater's own ".ixterio-updater" folder. Every
    /// failure throws UpdateException with code "InvalidPath".
    /// </summary>
    internal static void ValidateRelative(string value, bool metadata = false) {
        // The path must already be in Unicode form C, so two spellings of the same name cannot
        // both pass. Backslashes and colons are refused outright, leaving "/" as the only
        // separator.
        if (string.IsNullOrEmpty(value) || value.Length > 2048 || value != value.Normalize(NormalizationForm.FormC) || Path.IsPathRooted(value) || value.Contains('\\') || value.Contains(':')) {
            throw new UpdateException("InvalidPath", "Caminho de arquivo invalido.");
        }
        var parts = value.Split('/');
        foreach (var part in parts) {
            // Empty, "." and ".." segments are refused, which rules out doubled, leading and
            // trailing slashes and any climbing out of the root.
            if (part is "" or "." or ".." || part.Length > 255 || part.EndsWith(' ') || part.EndsWith('.') || part.Any(c => c < 32 || "<>\"|?*".Contains(c))) {
                throw new UpdateException("InvalidPath", "Segmento de caminho invalido.");
            }
            // Only the text before the first dot is tested, so "com1.txt" yields "COM1" and is
            // refused, while "COM0" and "CONSOLE" pass.
            var stem = part.Split('.')[0].ToUpperInvariant();
            if (stem is "CON" or "PRN" or "AUX" or "NUL" || stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '1' and <= '9')
                throw new UpdateException("InvalidPath", "Nome reservado do Windows.");
        }
        // The folder name is compared case-insensitively, so "/.IXTERIO-UPDATER/..." is caught as
        // well.
        if (!metadata && parts[0].Equals(".ixterio-updater", StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("InvalidPath", "Manifesto nao pode alterar metadados do atualizador.");
    }

    /// <summary>
    /// Maps a validated relative path to a full path beneath root; root must be a value returned by
    /// Root.
    /// </summary>
    internal static string At(string root, string relative, bool metadata = false) {
        ValidateRelative(relative, metadata);
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Appending the separator stops a sibling folder from passing: with root "C:\Ixte", the
        // path "C:\Ixte2\a" does not match "C:\Ixte\".
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UpdateException("InvalidPath", "Arquivo fora da instalacao.");
        CheckAncestry(full);
        return full;
    }

    /// <summary>
    /// Walks from the path up to its drive root and throws if any existing component is a reparse
    /// point. Missing components are skipped, and other I/O errors propagate.
    /// </summary>
    internal static void CheckAncestry(string path) {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current)) {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new UpdateException("ReparsePoint", "Links/reparse points nao sao permitidos.");
        }
    }

    internal static void MakeParent(string path) { CheckAncestry(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!); CheckAncestry(path); }
    /// <summary>
    /// Produces lowercase hex, the only form IsHash accepts.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    internal static async Task<string> HashFile(string path, CancellationToken ct) {
        CheckAncestry(path);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, ct)).ToLowerInvariant();
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, matching what Hash and HashFile return.
    /// </summary>
    internal static bool IsHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit) && value == value.ToLowerInvariant();

    /// <summary>
    /// Replaces path with bytes, or throws and leaves both the target and any foreign temporary
    /// file as they were.
    /// </summary>
    internal static void AtomicWrite(string path, byte[] bytes) {
        // Retries only on Windows, and only for I/O or access errors whose HResult carries the
        // 0x8007 prefix with one of the three listed low codes.
        bool Retryable(Exception error) => OperatingSystem.IsWindows()
            && error is (IOException or UnauthorizedAccessException)
            && (error.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            && (error.HResult & 0xFFFF) is 5 or 32 or 33;
        // Returns uppercase hex; it is compared only with expected, which uses the same form.
        string HashStream(Stream stream) => Convert.ToHexString(SHA256.HashData(stream));
        MakeParent(path);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        CheckAncestry(temporary);
        // Copies the bytes so that later changes to the caller's array cannot alter what is
        // written or checked.
        var replacement = bytes.ToArray();
        var expected = Convert.ToHexString(SHA256.HashData(replacement));

        // Snapshots existence, length, timestamps and hash. A missing file gives an all-zero
        // tuple, and a read-only file or a directory throws rather than being overwritten.
        static (bool Exists, long Length, long Created, long Modified, string Sha256) Capture(string target) {
            CheckAncestry(target);
            FileAttributes attrs;
            try { attrs = File.GetAttributes(target); }
            catch (FileNotFoundException) { return (false, 0, 0, 0, ""); }
            catch (DirectoryNotFoundException) { return (false, 0, 0, 0, ""); }
            if ((attrs & (FileAttributes.ReadOnly | FileAttributes.Directory)) != 0) throw new UnauthorizedAccessException("Atomic metadata target is read-only or is a directory; preserved.");
            using var input = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
            var info = new FileInfo(target);
            return (true, input.Length, info.CreationTimeUtc.Ticks, info.LastWriteTimeUtc.Ticks,
                Convert.ToHexString(SHA256.HashData(input)));
        }

        var captured = Capture(path);
        try {
            // CreateNew fails if the name already exists, and the flush pushes the bytes to disk
            // before the rename.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                output.Write(replacement, 0, replacement.Length);
                output.Flush(flushToDisk: true);
            }

            // Allows five retries after the first attempt, sleeping a total of 1550 ms at most.
            int[] delays = [50, 100, 200, 400, 800];
            for (var attempt = 0; ; attempt++) {
                // Re-check both metadata and replacement bytes immediately before the swap;
                // concurrent edits to either side are preserved and fail the operation.
                CheckAncestry(temporary);
                var now = Capture(path);
                if (now.Exists != captured.Exists || now.Length != captured.Length || now.Created != captured.Created || now.Modified != captured.Modified || now.Sha256 != captured.Sha256)
                    throw new UpdateException("AtomicWriteConflict", "Metadados mudaram durante a gravacao; preservados.");
                using (var replacementInput = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
                    if (HashStream(replacementInput) != expected)
                        throw new UpdateException("AtomicWriteConflict", "Temporario mudou durante a gravacao; preservado.");
                try {
                    // Overwrite is allowed only if the target existed at capture time, so a file
                    // created meanwhile makes the move fail instead of being replaced.
                    File.Move(temporary, path, captured.Exists);
                    return;
                }
                catch (Exception error) when (Retryable(error) && attempt < delays.Length) {
                    // If the temporary file has disappeared, retrying cannot succeed, so the
                    // original error is rethrown.
                    if (!File.Exists(temporary)) throw;
                    Thread.Sleep(delays[attempt]);
                }
            }
        }
        finally {
            // Deletes the temporary file only while it still holds our bytes. Cleanup errors are
            // swallowed so that any earlier exception is the one that surfaces.
            try {
                CheckAncestry(temporary);
                if (File.Exists(temporary)) {
                    using var tempInput = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (HashStream(tempInput) == expected) File.Delete(temporary);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateException) { }
        }
    }

    internal static void WriteJson<T>(string path, T value) => AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json));
}
