/*
 * Verifies a release manifest's RSA-PSS SHA-256 signature and only then parses and checks its
 * structure. The checks cover a unique, valid path and hash for each file, the entrypoint and
 * helper, the storage profiles, the bootstrap zip and its contiguous chunk index, and the
 * retired-file list. Every failure throws UpdateException. KeyHash gives a lowercase SHA-256
 * fingerprint of the key's public SubjectPublicKeyInfo encoding.
 */
using System.Security.Cryptography;

namespace IxteRio.Updater;

internal static class Signature {
    /// <summary>
    /// Returns the parsed manifest only when the signature verifies and every structural rule
    /// passes.
    /// </summary>
    internal static ReleaseManifest Verify(byte[] bytes, byte[] signature, string publicKeyPem) {
        // A key containing "PRIVATE KEY" is refused, so only public key material is accepted here.
        if (bytes.Length > 16777216 || signature.Length > 16384 || publicKeyPem.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new UpdateException("InvalidManifest", "Manifesto/chave invalido.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // Keys under 2048 bits fail even when the signature itself verifies.
        if (rsa.KeySize < 2048 || !rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new UpdateException("InvalidSignature", "Assinatura do pacote nao confere.");
        // The JSON is parsed only after the signature check, so unsigned bytes never reach the
        // deserializer.
        var release = Wire.Read<ReleaseManifest>(bytes);
        if (release.Schema != 1 || string.IsNullOrWhiteSpace(release.Version) || release.Version.Length > 100 || release.Sequence < 1 || release.Files is null || release.Files.Count is < 1 or > 100000)
            throw new UpdateException("InvalidManifest", "Cabecalho do manifesto invalido.");
        Paths.ValidateRelative(release.ClientExe);
        if (!release.ClientExe.Equals("StartGame.exe", StringComparison.Ordinal))
            throw new UpdateException("InvalidEntrypoint", "A entrada do cliente deve ser StartGame.exe na raiz.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0; var storageProfiles = new Dictionary<string, long?>();
        foreach (var file in release.Files) {
            Paths.ValidateRelative(file.Path);
            // Paths are unique case-insensitively. Size is capped at 64 GiB, and the object name
            // must be "objects/" followed by the file's own hash.
            if (!seen.Add(file.Path) || !Paths.IsHash(file.Sha256) || file.Size is < 0 or > 64L << 30 || file.Object != "objects/" + file.Sha256 ||
                file.Kind is not ("content" or "client" or "launcher" or "helper" or "preferences"))
                throw new UpdateException("InvalidManifest", "Entrada do manifesto invalida.");
            // Preferences kind is limited to the allowed paths, and those paths may never carry an
            // executable kind.
            if ((file.Kind == "preferences" && !Preferences.Allowed(file.Path)) || (Preferences.Allowed(file.Path) && file.Kind is "client" or "launcher" or "helper"))
                throw new UpdateException("InvalidManifest", "Preferences e restrito aos tres paths de configuracao e nunca pode ser codigo.");
            // checked turns an overflow of the running total into an exception instead of a wrap.
            total = checked(total + file.Size);
            if (file.NtfsAllocationBytes is { } allocation) {
                // The allocation must be a positive multiple of 4096 below the size rounded up to
                // 4096. For a 10000-byte file the rounded size is 12288, so only 4096 or 8192
                // pass.
                if (!NtfsStorage.Eligible(file) || allocation < 4096 || allocation % 4096 != 0 || allocation >= ((file.Size + 4095) / 4096) * 4096)
                    throw new UpdateException("InvalidManifest", "Perfil de armazenamento inválido.");
            }
            // Entries that share a hash must share one storage profile; null counts as its own
            // value.
            if (storageProfiles.TryGetValue(file.Sha256, out var existingAllocation) && existingAllocation != file.NtfsAllocationBytes)
                throw new UpdateException("InvalidManifest", "Conteúdo idêntico possui perfis diferentes.");
            storageProfiles[file.Sha256] = file.NtfsAllocationBytes;
        }
        // The total is capped at 1 TiB, and the client entrypoint must appear as a "client" entry.
        if (total > 1L << 40 || !release.Files.Any(f => f.Path == release.ClientExe && f.Kind == "client")) throw new UpdateException("InvalidManifest", "Entrada/tamanho de cliente invalido.");
        if (release.Files.Count(f => f.Kind == "launcher") > 1) throw new UpdateException("InvalidManifest", "Somente um launcher e permitido.");
        if (release.HelperExe is not null && !release.Files.Any(f => f.Path == release.HelperExe && f.Kind == "helper"))
            throw new UpdateException("InvalidManifest", "Helper nao esta no manifesto assinado.");
        if (release.BootstrapPackage is { } package) {
            // The zip must be at least 22 bytes, and its expanded size and file count must equal
            // the sum over the entries that InBootstrap selects.
            if (package.Format != "zip" || !Paths.IsHash(package.Sha256) ||
                package.Size is < 22 or > 64L << 30 || package.Object != "objects/" + package.Sha256 ||
                package.ExpandedSize != release.Files.Where(ClientUpdater.InBootstrap).Sum(f => f.Size) ||
                package.FileCount != release.Files.Count(ClientUpdater.InBootstrap))
                throw new UpdateException("InvalidManifest", "Pacote inicial nao corresponde ao manifesto assinado.");
        }
        if (release.BootstrapPackage is { } chunked) {
            // Chunks must start at 0, follow each other without gaps, be 1 byte to 64 MiB each,
            // and sum to the package size. For a 100-byte package, chunks at offsets 0 and 60 with
            // sizes 60 and 40 pass.
            if (chunked.Chunks is not { Count: > 0 and <= 2048 }) throw new UpdateException("InvalidManifest", "Indice de retomada do pacote invalido.");
            long next = 0;
            foreach (var chunk in chunked.Chunks) {
                if (chunk.Offset != next || chunk.Size is < 1 or > 64L << 20 || !Paths.IsHash(chunk.Sha256))
                    throw new UpdateException("InvalidManifest", "Intervalo do pacote invalido.");
                next = checked(next + chunk.Size);
            }
            if (next != chunked.Size) throw new UpdateException("InvalidManifest", "Intervalos nao cobrem o pacote completo.");
        }
        if (release.RetiredFiles is { } retired) {
            if (retired.Count > 1024) throw new UpdateException("InvalidManifest", "Lista de arquivos antigos inválida.");
            var seenRetired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in retired) {
                if (file is null) throw new UpdateException("InvalidManifest", "Arquivo antigo inválido.");
                Paths.ValidateRelative(file.Path);
                // A retired path may not also be a current file, appear twice, or be a preferences
                // path, and it must list between 1 and 32 versions.
                if (seen.Contains(file.Path) || !seenRetired.Add(file.Path) || Preferences.Allowed(file.Path) || file.Versions is not { Count: > 0 and <= 32 })
                    throw new UpdateException("InvalidManifest", "Arquivo antigo conflita com o pacote atual.");
                var versions = new HashSet<string>(StringComparer.Ordinal);
                foreach (var version in file.Versions)
                    if (version is null || version.Sha256 is null || !Paths.IsHash(version.Sha256) || !versions.Add(version.Sha256) || version.Size is < 0 or > 64L << 30)
                        throw new UpdateException("InvalidManifest", "Versão do arquivo antigo inválida.");
            }
        }
        return release;
    }
    internal static string KeyHash(string publicKeyPem) { using var rsa = RSA.Create(); rsa.ImportFromPem(publicKeyPem); return Paths.Hash(rsa.ExportSubjectPublicKeyInfo()); }
}
