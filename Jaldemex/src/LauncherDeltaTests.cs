/*
 * Runs a self-check of the delta update path on generated files and returns the number of passed
 * checks. It writes a random 8 MiB file and a copy with a short text inserted, chunks the new file
 * and plans against the old one. It then rebuilds the new file through Assemble with a fetch
 * callback serving its chunks, and repeats with a callback that returns zeroed blocks. It signs
 * manifests with a fresh RSA key and expects Verify to accept a consistent one and reject one
 * whose chunk list disagrees with the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaldemex;

internal static class LauncherDeltaTests
{
    internal static async Task<int> Run(string root)
    {
        Directory.CreateDirectory(root);
        var checks = 0;
        // The fixed seed keeps the data, and so the chunk boundaries and download size, identical
        // on every run.
        var random = new Random(1300);
        var before = new byte[8 * 1024 * 1024];
        random.NextBytes(before);
        var inserted = Encoding.UTF8.GetBytes("IXTERIO — interface atualizada, apenas esta alteração.");
        // Inserting at byte 2,345,678 leaves earlier chunks identical and, once boundaries fall
        // back into step, the later ones too, so only chunks near the insertion should need
        // fetching.
        var next = before[..2_345_678].Concat(inserted).Concat(before[2_345_678..]).ToArray();
        var beforePath = Path.Combine(root, "before.bin");
        var afterPath = Path.Combine(root, "after.bin");
        await File.WriteAllBytesAsync(beforePath, before);
        await File.WriteAllBytesAsync(afterPath, next);

        var chunks = LauncherDelta.Describe(afterPath);
        var manifestFile = new LauncherFile("NEW GAMES MU.exe", next.LongLength, LauncherUpdates.Hash(next), chunks);
        var plan = LauncherDelta.Plan(manifestFile, beforePath);
        // The threshold is a quarter of the roughly 8 MiB new file, about 2 MiB.
        Expect(plan.DownloadSize < next.Length / 4, "A small insertion should reuse most existing blocks");

        // The fetch callback hands back the very chunks the server would send, served from this
        // source map keyed by hash: the test exercises the real reuse/download/verify path, byte for byte.
        var source = LauncherDelta.ReadChunks(afterPath).ToDictionary(c => LauncherUpdates.Hash(c.bytes), c => c.bytes);
        var downloaded = 0L;
        var rebuilt = Path.Combine(root, "rebuilt.bin");
        // Task.Yield makes the fetch complete asynchronously; downloaded sums the lengths passed
        // to the progress callback.
        await LauncherDelta.Assemble(plan, rebuilt, async (hash, size, _) => { await Task.Yield(); return source[hash]; }, n => downloaded += n, CancellationToken.None);
        Expect(File.ReadAllBytes(rebuilt).SequenceEqual(next), "Delta reconstruction must be byte exact");
        Expect(downloaded == plan.DownloadSize, "Only missing chunks should be transferred");

        var rejected = false;
        // Zero-filled blocks of the right size fail the per-chunk hash check, so the first fetched
        // chunk throws IOException.
        try { await LauncherDelta.Assemble(plan, Path.Combine(root, "corrupt.bin"), (hash, size, _) => Task.FromResult(new byte[size]), _ => { }, CancellationToken.None); }
        catch (IOException) { rejected = true; }
        Expect(rejected, "A corrupt downloaded block must be rejected");

        using var signer = RSA.Create(2048);
        var publicKey = signer.ExportSubjectPublicKeyInfoPem();
        var release = new LauncherRelease(1, "garlevan-mu-launcher", "1.3.0", 1003000, [manifestFile]);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(release, LauncherUpdates.Json);
        var signature = signer.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        Expect(LauncherUpdates.Verify(manifest, signature, publicKey).Files[0].Chunks.Count == chunks.Count, "Signed chunk metadata must be accepted");
        // The altered release is validly signed but lists one chunk of size 1 for the whole file,
        // so only Verify's content checks can reject it; any exception counts.
        manifest = JsonSerializer.SerializeToUtf8Bytes(release with { Files = [manifestFile with { Chunks = [new LauncherChunk(1, manifestFile.Sha256)] }] }, LauncherUpdates.Json);
        rejected = false;
        try { LauncherUpdates.Verify(manifest, signer.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss), publicKey); }
        catch { rejected = true; }
        Expect(rejected, "Signed but inconsistent chunk sizes must be rejected");

        // checks is 6 here, and reusePercent is the share of the new file that was not fetched.
        File.WriteAllText(Path.Combine(root, "delta-result.json"), JsonSerializer.Serialize(new { passed = true, checks, fileBytes = next.Length, downloadedBytes = downloaded, reusedBytes = next.Length - downloaded, reusePercent = 100.0 * (next.Length - downloaded) / next.Length }, HubFiles.Json));
        return checks;

        // Each passing expectation increments checks; a failing one throws with its name and ends
        // the run.
        void Expect(bool ok, string name) { if (!ok) throw new Exception(name); checks++; }
    }
}
