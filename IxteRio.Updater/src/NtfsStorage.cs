/*
 * Decides whether the install folder's volume can hold compressed payloads, and compresses staged
 * payloads in place through Win32 calls. Supported requires Windows, an NTFS volume with a
 * specific flag bit set, and clusters of at most 4096 bytes. Eligible limits compression to large
 * content files under Data/, excluding certain extensions. CompressVerified confirms the payload
 * is a single-link, non-directory file of the expected size, compresses it, compares the allocated
 * size with the manifest's allocation figure, and re-hashes the content.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace IxteRio.Updater;

internal static class NtfsStorage
{
    /// <summary>
    /// Sequential layout matches the buffer GetFileInformationByHandleEx fills; the code reads the
    /// allocated size, logical size, link count and directory flag from it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct StandardInfo
    {
        public long Allocation, EndOfFile;
        public uint Links;
        public byte DeletePending, Directory;
    }
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, StringBuilder? volume,
        uint volumeSize, IntPtr serial, IntPtr componentLength, out uint flags,
        StringBuilder filesystem, uint filesystemSize);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool GetDiskFreeSpace(string root, out uint sectorsPerCluster,
        out uint bytesPerSector, out uint freeClusters, out uint clusters);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool DeviceIoControl(SafeFileHandle file, uint control,
        ref ushort mode, uint inputBytes, IntPtr output, uint outputBytes,
        out uint returned, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file,
        int kind, out StandardInfo info, uint bytes);
    /// <summary>
    /// The cluster size is sectors per cluster times bytes per sector for the volume holding root;
    /// for example, 8 sectors of 512 bytes gives 4096. Outside Windows it returns 4096, and checked
    /// guards the product against overflow.
    /// </summary>
    internal static long ClusterBytes(string root)
    {
        if (!OperatingSystem.IsWindows()) return 4096;
        if (!GetDiskFreeSpace(Path.GetPathRoot(Path.GetFullPath(root))!, out var sectors,
            out var bytes, out _, out _)) throw new UpdateException("StorageUnavailable", "Não foi possível conferir o espaço da pasta.");
        return checked((long)sectors * bytes);
    }
    /// <summary>
    /// A failed volume query returns false, though ClusterBytes can still throw afterward.
    /// </summary>
    internal static bool Supported(string root)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var name = new StringBuilder(32);
        if (!GetVolumeInformation(Path.GetPathRoot(Path.GetFullPath(root))!, null, 0,
            IntPtr.Zero, IntPtr.Zero, out var flags, name, (uint)name.Capacity)) return false;
        return name.ToString().Equals("NTFS", StringComparison.OrdinalIgnoreCase)
            && (flags & 0x10) != 0 && ClusterBytes(root) <= 4096;
    }
    /// <summary>
    /// For example, a 40 KiB content file Data/a.pak qualifies, but a 16 KiB one or Data/a.dll does
    /// not; the path prefix and extension checks ignore case.
    /// </summary>
    internal static bool Eligible(ReleaseFile file)
    {
        return file is { Kind: "content", Size: >= 32 * 1024 } &&
            file.Path.StartsWith("Data/", StringComparison.OrdinalIgnoreCase) &&
            Path.GetExtension(file.Path).ToLowerInvariant() is not (".exe" or ".dll" or ".ini" or ".lua" or ".cfg" or ".log" or ".jsonl");
    }
    internal static StandardInfo Info(SafeFileHandle file)
    {
        if (!GetFileInformationByHandleEx(file, 1, out var info, (uint)Marshal.SizeOf<StandardInfo>()))
            throw new UpdateException("StorageUnavailable", "Não foi possível conferir o arquivo.");
        return info;
    }
    internal static async Task CompressVerified(string payload, ReleaseFile file,
        CancellationToken ct)
    {
        // A payload without an allocation figure, or one that is not eligible, is treated as an
        // invalid manifest.
        if (file.NtfsAllocationBytes is not { } allocation || !Eligible(file))
            throw new UpdateException("InvalidManifest", "Perfil inválido para este arquivo.");
        Paths.CheckAncestry(payload);
        // FileShare.None keeps other handles from altering the file between the checks and the
        // hash.
        await using var stream = new FileStream(payload, FileMode.Open, FileAccess.ReadWrite,
            FileShare.None, 128 * 1024, FileOptions.Asynchronous);
        var before = Info(stream.SafeFileHandle);
        // A payload that has other hard links, is a directory, or has an unexpected size is
        // refused before compression.
        if (before.Links != 1 || before.Directory != 0 || before.EndOfFile != file.Size)
            throw new UpdateException("StorageChanged", "O arquivo temporário mudou durante a instalação.");
        ct.ThrowIfCancellationRequested();
        ushort mode = 1; // COMPRESSION_FORMAT_DEFAULT
        if (!DeviceIoControl(stream.SafeFileHandle, 0x9c040, ref mode, 2,
            IntPtr.Zero, 0, out _, IntPtr.Zero))
            throw new UpdateException("StorageCompressionUnavailable", "A pasta não permitiu a instalação compacta. Escolha outra pasta NTFS.");
        // The data is flushed before the second query, which must show allocation within the
        // manifest's figure and an unchanged size and link count.
        stream.Flush(true);
        var after = Info(stream.SafeFileHandle);
        // Rewinds so the hash covers the whole file.
        stream.Position = 0;
        if (after.Allocation > allocation || after.EndOfFile != file.Size || after.Links != 1)
            throw new UpdateException("StorageProfileMismatch", "O espaço usado pelo arquivo ultrapassou o perfil verificado.");
        var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
        if (hash != file.Sha256)
            throw new UpdateException("StorageHashMismatch", "O conteúdo do arquivo não confere.");
    }
}
