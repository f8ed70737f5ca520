/*
 * Defines immutable records for launcher updates: a release manifest listing files with size,
 * SHA-256 and optional chunks, an update status with optional progress, and pending path entries.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaldemex;

internal sealed record LauncherRelease(
    int Schema,
    string Product,
    string Version,
    long Sequence,
    List<LauncherFile> Files);

internal sealed record LauncherFile(
    string Path,
    long Size,
    string Sha256,
    List<LauncherChunk>? Chunks = null);

internal sealed record LauncherUpdateStatus(
    string Phase,
    string Message,
    double? Progress = null,
    bool Busy = false);

internal sealed record LauncherPending(string Path, string Before);
