using System.Collections.Generic;

namespace IxteRio.Updater;

/// <summary>
/// Record equality compares Chunks by reference, not by contents, so equal-looking packages can
/// differ.
/// </summary>
public sealed record BootstrapPackage(string Format, long Size, string Sha256, string Object, long ExpandedSize, int FileCount, List<BootstrapChunk> Chunks);
public sealed record RetiredVersion(string Sha256, long Size);
public sealed record RetiredFile(string Path, List<RetiredVersion> Versions);
/// <summary>
/// BootstrapPackage and RetiredFiles default to null when absent.
/// </summary>
public sealed record ReleaseManifest(
    int Schema,
    string Version,
    long Sequence,
    string ClientExe,
    string HelperExe,
    List<ReleaseFile> Files,
    BootstrapPackage? BootstrapPackage = null,
    List<RetiredFile>? RetiredFiles = null);

sealed record InstalledState(long Sequence, string Version, string ManifestSha256);
sealed record InstallEntry(string Path, string Sha256, string? BeforeSha256, string Backup, bool Intent);
