/*
 * Splits files into content-defined chunks, works out which chunks of a new file can be copied
 * from an older local copy, and rebuilds the new file from copied and downloaded chunks. Describe
 * runs ReadChunks over a file to produce its list of sizes and hashes. Plan runs ReadChunks over
 * the local copy, indexes its chunks by hash and sums the bytes still to fetch. Assemble walks the
 * target chunk list in order, reading reusable chunks at their recorded offsets and fetching the
 * rest through the callback. It checks every chunk, then the whole output, against the expected
 * sizes and hashes before flushing.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Jaldemex;

// Content Defined Chunking. A Gear rolling hash (SHA-256 of a fixed seed string, the first eight
// little-endian bytes of each of the 256 table entries) chooses cut points that depend on CONTENT,
// so an inserted byte only disturbs the chunk it lands in instead of shifting every boundary after
// it the way fixed-size blocks would. Chunks are at least 64 KiB and at most 1 MiB.
internal sealed record LauncherChunk(int Size, string Sha256);

internal sealed record LocalChunk(long Offset, int Size);

internal sealed record DeltaPlan(LauncherFile File, string LocalFile, Dictionary<string, LocalChunk> Reusable, long DownloadSize);

internal static class LauncherDelta
{
    // GEAR_TABLE_V1. Changing this silently invalidates every patch in the field.
    private static readonly ulong[] Gear = Enumerable.Range(0, 256)
        .Select(i => BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(Encoding.ASCII.GetBytes("IXTERIO-CDC-v1:" + i))))
        .ToArray();

    internal const int Min = 64 * 1024;
    internal const int Max = 1024 * 1024;
    /// <summary>
    /// A cut needs the low 18 bits of the hash all zero, so past Min roughly one byte position in
    /// 262,144 qualifies, which typically gives chunks a few hundred KiB long before the Max cap
    /// applies.
    /// </summary>
    private const ulong Mask = (1UL << 18) - 1;

    internal static List<LauncherChunk> Describe(string path) =>
        ReadChunks(path).Select(c => new LauncherChunk(c.bytes.Length, LauncherUpdates.Hash(c.bytes))).ToList();

    internal static DeltaPlan Plan(LauncherFile file, string? local)
    {
        var reusable = new Dictionary<string, LocalChunk>(StringComparer.Ordinal);
        // Reuse is attempted only when the manifest carries a chunk list and the local file
        // exists; otherwise the dictionary stays empty. TryAdd keeps the first offset when
        // identical content repeats.
        if (file.Chunks is { Count: > 0 } && local is not null && File.Exists(local))
            foreach (var chunk in ReadChunks(local))
                reusable.TryAdd(LauncherUpdates.Hash(chunk.bytes), new LocalChunk(chunk.offset, chunk.bytes.Length));

        // A target chunk counts toward the download if its hash is absent locally or the local
        // chunk has a different size; without a chunk list the whole file size is reported.
        long download = file.Chunks is { Count: > 0 }
            ? file.Chunks.Where(c => !reusable.TryGetValue(c.Sha256, out var old) || old.Size != c.Size).Sum(c => (long)c.Size)
            : file.Size;

        return new DeltaPlan(file, local, reusable, download);
    }

    internal static async Task Assemble(DeltaPlan plan, string destination, Func<string, int, CancellationToken, Task<byte[]>> fetch, Action<long> transferred, CancellationToken ct)
    {
        if (plan.File.Chunks is not { Count: > 0 }) throw new InvalidDataException("Blocos ausentes.");

        // CreateNew makes this throw if the destination already exists.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);

        await using var local = plan.LocalFile is not null && File.Exists(plan.LocalFile)
            ? new FileStream(plan.LocalFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 128 * 1024, true)
            : null;

        using var final = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var chunk in plan.File.Chunks)
        {
            ct.ThrowIfCancellationRequested();
            byte[] bytes;
            if (local is not null && plan.Reusable.TryGetValue(chunk.Sha256, out var old) && old.Size == chunk.Size)
            {
                bytes = new byte[chunk.Size];
                local.Position = old.Offset;
                await local.ReadExactlyAsync(bytes, ct);
            }
            else
            {
                bytes = await fetch(chunk.Sha256, chunk.Size, ct);
                // Progress is reported only for fetched chunks, and before their contents are
                // verified.
                transferred(bytes.Length);
            }
            // Reused bytes are hashed again as well, so a local file that changed since Plan is
            // caught here.
            if (bytes.Length != chunk.Size || LauncherUpdates.Hash(bytes) != chunk.Sha256) throw new IOException("Bloco inválido. Tente novamente.");
            final.AppendData(bytes);
            await output.WriteAsync(bytes, ct);
        }

        // The whole-file hash is compared ordinally against lowercase hex, so the manifest hash
        // must be lowercase to match.
        if (output.Length != plan.File.Size || Convert.ToHexStringLower(final.GetHashAndReset()) != plan.File.Sha256)
            throw new IOException("Atualização incompleta. Tente novamente.");
        await output.FlushAsync(ct);
    }

    internal static IEnumerable<(long offset, byte[] bytes)> ReadChunks(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 128 * 1024);
        var read = new byte[128 * 1024];
        // Allocate the 1 MB maximum ONCE and reuse it per chunk.
        var buffer = new byte[Max];
        var size = 0;
        var offset = 0L;
        ulong hash = 0;
        int n;

        while ((n = input.Read(read)) > 0)
            for (var i = 0; i < n; i++)
            {
                buffer[size++] = read[i];
                // Shifting left once per byte means the low 18 bits tested against Mask depend
                // only on the last 18 bytes read, so boundaries fall back into step shortly after
                // an edit.
                hash = (hash << 1) + Gear[read[i]];
                // Because && binds tighter than ||, this skips while size < Min, then cuts when
                // the masked hash is zero or the buffer has reached Max; a region that never gives
                // a zero mask is cut at exactly 1,048,576 bytes.
                if (size < Min || (hash & Mask) != 0 && size != Max) continue;
                yield return (offset, buffer[..size]);
                offset += size;
                size = 0;
                hash = 0;
            }
        // Leftover bytes form a final chunk that may be shorter than Min; an empty file yields no
        // chunks.
        if (size > 0) yield return (offset, buffer[..size]);
    }
}
