/*
 * Stores a release's signed manifest under its content hash and reads back the installed one,
 * checking its hash, signature, sequence and version against the installed state. If the stored
 * copy is unusable, Read falls back to manifests kept in transaction folders and otherwise asks
 * for repair.
 */
namespace IxteRio.Updater;

internal static class InstalledIndex
{
    /// <summary>
    /// Naming both files by the manifest hash lets Read find them from
    /// InstalledState.ManifestSha256.
    /// </summary>
    internal static void Write(string root, byte[] manifest, byte[] signature)
    {
        string hash = Paths.Hash(manifest);
        Paths.AtomicWrite(Paths.At(root, ".ixterio-updater/releases/" + hash + ".json", true), manifest);
        Paths.AtomicWrite(Paths.At(root, ".ixterio-updater/releases/" + hash + ".sig", true), signature);
    }
    internal static async Task<ReleaseManifest> Read(string root, InstalledState state, string key, CancellationToken ct)
    {
        // Returns null when a file is missing, oversized or hashes differently, so the caller can
        // try the next location. A signed manifest whose sequence or version disagrees with state
        // throws instead.
        async Task<ReleaseManifest?> TryRead(string manifest, string signature)
        {
            if (!File.Exists(manifest) || !File.Exists(signature)) return null;
            // The noncurrent index is untrusted; cap it before loading.
            // Legitimate indices are far below these bounds.
            if (new FileInfo(manifest).Length > 16L * 1024 * 1024 ||
                new FileInfo(signature).Length > 16 * 1024) return null;
            byte[] mb = await File.ReadAllBytesAsync(manifest, ct);
            if (Paths.Hash(mb) != state.ManifestSha256) return null;
            byte[] sg = await File.ReadAllBytesAsync(signature, ct);
            ReleaseManifest m = Signature.Verify(mb, sg, key);
            if (m.Sequence != state.Sequence || m.Version != state.Version)
                throw new UpdateException("RepairRequired", "Versao do indice instalado divergente; use Reparar.");
            return m;
        }
        // The hash format is checked before it is used in a path.
        if (!Paths.IsHash(state.ManifestSha256)) throw new UpdateException("RepairRequired", "Indice instalado invalido; use Reparar.");
        string release = Paths.At(root, ".ixterio-updater/releases/" + state.ManifestSha256 + ".json", true);
        ReleaseManifest? current = await TryRead(release, Paths.At(root, ".ixterio-updater/releases/" + state.ManifestSha256 + ".sig", true));
        if (current is not null) return current;
        // At most 1024 subfolders are scanned, and only those whose name is a 32-digit GUID.
        string tx = Paths.At(root, ".ixterio-updater/transactions", true);
        if (Directory.Exists(tx))
        {
            int inspected = 0;
            foreach (string path in Directory.EnumerateDirectories(tx))
            {
                ct.ThrowIfCancellationRequested();
                if (++inspected > 1024) break;
                string id = Path.GetFileName(path);
                if (!Guid.TryParseExact(id, "N", out _)) continue;
                string manifest = Paths.At(root, ".ixterio-updater/transactions/" + id + "/manifest.json", true);
                string sig = Paths.At(root, ".ixterio-updater/transactions/" + id + "/manifest.json.sig", true);
                ReleaseManifest? old = await TryRead(manifest, sig);
                if (old is not null) return old;
            }
        }
        throw new UpdateException("RepairRequired", "Indice instalado indisponivel. Clique em Reparar uma vez para recria-lo.");
    }
}
