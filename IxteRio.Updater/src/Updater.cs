/*
 * Declares the data shapes the updater reads and writes: a release manifest with its files, an
 * optional chunked bootstrap package and retired file versions, plus installed state, an install
 * journal, a helper plan and the helper's progress and acknowledgement messages. It also defines
 * progress and result records and an exception that carries a code. Wire keeps one camelCase JSON
 * options instance and a reader that rejects a null document.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace IxteRio.Updater;

/// <summary>
/// Each chunk carries its own offset, size and SHA-256 alongside the hash of the whole package.
/// </summary>
public sealed record BootstrapPackage(string Format, long Size, string Sha256, string Object, long ExpandedSize, int FileCount, List<BootstrapChunk> Chunks);
public sealed record RetiredVersion(string Sha256, long Size);
public sealed record RetiredFile(string Path, List<RetiredVersion> Versions);
/// <summary>
/// BootstrapPackage and RetiredFiles default to null, so System.Text.Json can still bind a manifest
/// that omits them through this constructor.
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
/// <summary>
/// BeforeSha256 is nullable while Sha256 is not, so an entry can exist without a prior hash.
/// </summary>
sealed record InstallEntry(string Path, string Sha256, string? BeforeSha256, string Backup, bool Intent);

/// <summary>
/// One signed file of a release. NtfsAllocationBytes defaults to null; record equality decides
/// whether an installed entry is unchanged.
/// </summary>
public sealed record ReleaseFile(string Path, long Size, string Sha256, string Object, string Kind, long? NtfsAllocationBytes = null);
public sealed record BootstrapChunk(long Offset, long Size, string Sha256);
public sealed record UpdateProgress(string Phase, long DownloadedBytes, long TotalBytes, int CompletedFiles, int TotalFiles, string? File);
/// <summary>
/// LaunchEvidence is set only when the client was verified ready to start.
/// </summary>
public sealed record UpdateResult(bool Ready, string ClientPath, string Version) { public LaunchEvidence? LaunchEvidence { get; init; } }
public sealed record LaunchEvidence(string Root, string Version, string ManifestSha256, string ClientPath, long ClientSize, string ClientSha256);

/// <summary>
/// The code is kept apart from the message, and any inner exception is passed to the base
/// Exception.
/// </summary>
public sealed class UpdateException(string code, string message, Exception? inner = null) : Exception(message, inner) {
    public string Code { get; } = code;
}

internal static class Wire {
    /// <summary>
    /// This options instance is reused for every call, since System.Text.Json caches type metadata
    /// per options instance.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// A JSON null is refused like malformed JSON, so callers that catch JsonException cover both.
    /// </summary>
    internal static T Read<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new JsonException("Documento JSON vazio.");
}

sealed record InstallJournal(string Id, string ManifestFile, string SignatureFile, List<InstallEntry> Entries);
sealed record HelperPlan(string Id, string InstallationRoot, string ManifestFile, string SignatureFile, string ManifestSha256, string TrustRootSha256,
    int ParentPid, long ParentStartTicks, string ParentPath, string LauncherPath, List<string> PendingFiles, bool FullVerification);
sealed record HelperPreparing(string PlanSha256, int FilesChecked, int FilesTotal, string? CurrentFile);
sealed record HelperAck(string PlanSha256, int Pid, long StartTicks);
