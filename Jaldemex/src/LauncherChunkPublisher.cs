/*
 * Publishes five fixed release files as content-addressed chunks for launcher updates. Each file
 * is split by LauncherDelta.ReadChunks, and each chunk is stored under chunks/ using its
 * LauncherUpdates.Hash as the file name. files.json then lists each file's relative path, length,
 * SHA-256 hex hash and ordered chunk list.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaldemex;

internal static class LauncherChunkPublisher
{
    internal static int Build(string release, string output)
    {
        Directory.CreateDirectory(output);
        Directory.CreateDirectory(Path.Combine(output, "chunks"));
        var files = new List<LauncherFile>();
        foreach (string relative in new[]
                 { "NEW GAMES MU.exe",
                   "Animations/ixterio-action.mp4",
                   "Animations/titan-action.mp4",
                   "Animations/ixterio-FullHD.gif",
                   "Animations/titan-FullHD.gif" })
        {
            string source = Path.Combine(release, relative);
            var chunks = new List<LauncherChunk>();
            foreach (var (_, content) in LauncherDelta.ReadChunks(source))
            {
                string hash = LauncherUpdates.Hash(content);
                chunks.Add(new(content.Length, hash));
                string target = Path.Combine(output, "chunks", hash);
                // Chunks with the same hash are stored once, so content repeated within or across
                // files takes no extra space.
                if (!File.Exists(target)) File.WriteAllBytes(target, content);
            }
            using var stream = File.OpenRead(source);
            // The whole-file SHA-256 is computed in a separate pass over the file, independent of
            // the per-chunk hashes.
            string fileHash = Convert.ToHexStringLower(SHA256.HashData(stream));
            files.Add(new(relative, new FileInfo(source).Length, fileHash, chunks));
        }
        // The manifest is serialised with LauncherUpdates.Json, so its format follows those
        // options.
        File.WriteAllBytes(Path.Combine(output, "files.json"), JsonSerializer.SerializeToUtf8Bytes(files, LauncherUpdates.Json));
        return 0;
    }
}
