/*
 * Installs selected files of a signed release into a root folder as a journaled transaction, and
 * undoes that transaction on failure or on a later start. Install verifies the signature, stores
 * the manifest and its signature under a new transaction folder, and plans one entry per file with
 * the hash of any file it will replace. It writes the intent cursor before the journal, then
 * handles each file in turn: it stages a payload temp, checks it, backs up and verifies the old
 * target, advances the cursor, and only then moves the temp over the target. Recover picks up a
 * leftover journal, re-verifies the stored manifest and hands it to Rollback, which undoes in
 * reverse order the entries the cursor counts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxteRio.Updater;

internal static class Installer
{
    /// <summary>
    /// Journals whose Id starts with this prefix record progress in the separate intent cursor
    /// file; other journals rely on each entry's own Intent flag, as Rollback shows.
    /// </summary>
    const string V2Prefix = "v2-";
    /// <summary>
    /// Strips the prefix and requires the rest to be a 32-hex-digit GUID in "N" form. For example,
    /// "v2-" plus 32 hex digits returns those digits with v2 set to true. A null or malformed id
    /// throws InvalidRecovery, so only hex digits reach the transaction paths built from the
    /// result.
    /// </summary>
    static string TransactionId(InstallJournal journal, out bool v2)
    {
        if (journal.Id is null) throw new UpdateException("InvalidRecovery", "Identificador de transacao ausente.");
        v2 = journal.Id.StartsWith(V2Prefix, StringComparison.Ordinal);
        var raw = v2 ? journal.Id[V2Prefix.Length..] : journal.Id;
        if (!Guid.TryParseExact(raw, "N", out _)) throw new UpdateException("InvalidRecovery", "Identificador de transacao invalido.");
        return raw;
    }
    /// <summary>
    /// Rejects a journal whose manifest or signature path is not exactly the one derived from its
    /// own id, so recovery reads only files inside that transaction's folder.
    /// </summary>
    static void ValidateHeader(string root, InstallJournal journal, string id)
    {
        var manifest = Meta(root, "transactions/" + id + "/manifest.json");
        if (journal.ManifestFile != manifest ||
            journal.SignatureFile != manifest + ".sig")
        {
            throw new UpdateException("InvalidRecovery", "Paths da transacao invalidos.");
        }
    }
    /// <summary>
    /// Accepts the cursor only when it names this transaction, its hash matches the journal
    /// re-serialized with the Wire.Json options that Install used, and its count does not exceed
    /// the number of entries. The hash check therefore depends on re-serializing the journal
    /// producing the same bytes Install hashed.
    /// </summary>
    static async Task<int> ReadIntentCount(string root, InstallJournal journal, string id,
        CancellationToken ct)
    {
        var cursorPath = Meta(root, "transactions/" + id + "/intent.json");
        var cursor = await File.ReadAllBytesAsync(cursorPath, ct);
        var evidence = Wire.Read<IntentCursor>(cursor);
        if (evidence.TransactionId != id ||
            evidence.JournalSha256 != Paths.Hash(JsonSerializer.SerializeToUtf8Bytes(journal, Wire.Json)) ||
            evidence.IntentCount > journal.Entries.Count)
        {
            throw new UpdateException("InvalidRecovery", "Intent cursor invalido.");
        }
        return evidence.IntentCount;
    }
    /// <summary>
    /// Resolves a metadata path under the .ixterio-updater folder inside root.
    /// </summary>
    static string Meta(string root, string value) { return Paths.At(root, ".ixterio-updater/" + value, true); }
    /// <summary>
    /// Each item in files must equal an item of release.Files, and no two may share a path,
    /// ignoring case. The progress callback receives a phase name, the count done, the total, and
    /// the current path or null.
    /// </summary>
    internal static async Task Install(
        string root,
        ReleaseManifest release,
        byte[] manifestBytes,
        byte[] signatureBytes,
        string publicKey,
        IReadOnlyList<ReleaseFile> files,
        CancellationToken ct,
        Action<string, int, int, string?>? progress = null,
        Func<ReleaseFile, CancellationToken, Task>? prepareFile = null,
        bool compact = false)
    {
        // The signature is checked before anything is written under root.
        Signature.Verify(manifestBytes, signatureBytes, publicKey);
        var id = Guid.NewGuid().ToString("N");
        var tx = "transactions/" + id + "/";
        var manifestPath = Meta(root, tx + "manifest.json");
        var signaturePath = Meta(root, tx + "manifest.json.sig");
        var journalPath = Meta(root, "transaction.json");
        // The manifest and signature are stored first, so Recover can re-verify them from the
        // paths the journal records.
        Paths.AtomicWrite(manifestPath, manifestBytes);
        Paths.AtomicWrite(signaturePath, signatureBytes);
        // Takes a snapshot so that files[i] and entries[i] stay paired through the install loop.
        files = files.ToArray();
        var signedFiles = new HashSet<ReleaseFile>(release.Files);
        var selectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<InstallEntry>();
        progress?.Invoke("PreparingInstall", 0, files.Count, null);
        foreach (var file in files)
        {
            // A repeated path, even one differing only in case, or a file absent from the signed
            // list aborts before any journal exists.
            if (!signedFiles.Contains(file) || !selectedNames.Add(file.Path))
                throw new UpdateException("InvalidInstall", "Arquivo nao pertence ao manifesto assinado.");
            var target = Paths.At(root, file.Path);
            // Backups are named by index; for example, the third entry gets backup/2.bin. Rollback
            // re-derives this name to validate the journal.
            var backup = tx + "backup/" + entries.Count + ".bin";
            // A null before-hash means there is nothing to back up: the file is a preference or
            // the target is absent. Rollback treats such targets as newly created.
            var before = !Preferences.Is(file) && File.Exists(target)
                ? await Paths.HashFile(target, ct)
                : null;
            entries.Add(new InstallEntry(file.Path, file.Sha256, before, backup, false));
            progress?.Invoke("PreparingInstall", entries.Count, files.Count, file.Path);
        }
        var journal = new InstallJournal(V2Prefix + id, manifestPath, signaturePath, entries);
        var journalBytes = JsonSerializer.SerializeToUtf8Bytes(journal, Wire.Json);
        var cursorPath = Meta(root, tx + "intent.json");
        // The cursor starts at 0 and carries the hash of the exact journal bytes. It is written
        // before the journal, so any journal Recover finds already has a cursor to check against.
        var cursor = new IntentCursor(id, Paths.Hash(journalBytes), 0);
        Paths.WriteJson(cursorPath, cursor);
        Paths.AtomicWrite(journalPath, journalBytes);
        // reusable maps a content hash to a target already installed with that hash in compact
        // mode. occurrences counts how many selected files share each hash, which decides whether
        // the cached blob may be moved or must be copied.
        var reusable = new Dictionary<string, string>(StringComparer.Ordinal);
        var occurrences = files.GroupBy(f => f.Sha256).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        bool compressedStorage = NtfsStorage.Supported(root);
        try
        {
            progress?.Invoke("Installing", 0, files.Count, null);
            for (var i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                var entry = entries[i];
                var target = Paths.At(root, file.Path);
                var source = ClientUpdater.Blob(root, file.Sha256);
                var backup = Meta(root, entry.Backup);
                var output = Meta(root, tx + "payload/" + i + ".tmp");
                // An existing preference keeps the user's value and gets no payload; Rollback
                // never touches preference entries either.
                if (Preferences.Is(file) && File.Exists(target))
                {
                    progress?.Invoke("Installing", i + 1, files.Count, file.Path);
                    continue;
                }
                Paths.MakeParent(output);
                // In compact mode, a content file first tries to link to a sibling installed
                // earlier in this run with the same hash; when that succeeds, no bytes are copied.
                var linked = compact && file.Kind == "content" &&
                    reusable.TryGetValue(file.Sha256, out var sibling) &&
                    await CompactFiles.LinkVerified(sibling, output, file, ct);
                if (!linked)
                {
                    // A content file installed earlier took the blob of its hash, so a later file of
                    // that hash copies from the installed file.
                    var installed = reusable.GetValueOrDefault(file.Sha256);
                    // The prepareFile callback runs only when the bytes must come from the blob
                    // cache, not from an installed sibling.
                    if (prepareFile != null && installed == null) await prepareFile(file, ct);
                    // Moving consumes the blob, so it is allowed only for content files (later
                    // ones copy from the installed sibling) or for hashes that occur once. For
                    // example, two non-content files with one hash both copy, leaving the blob in
                    // place for the second.
                    if (compact && installed == null && (file.Kind == "content" || occurrences[file.Sha256] == 1))
                    {
                        Paths.CheckAncestry(source);
                        File.Move(source, output, false);
                        using var move = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.Read);
                        // The moved blob was not checked on the way, so its size and hash are
                        // verified in place.
                        if (move.Length != file.Size ||
                            Convert.ToHexStringLower(SHA256.HashData(move)) != file.Sha256)
                        {
                            throw new UpdateException("CacheCorrupt", "Objeto não confere antes da instalação.");
                        }
                    }
                    else
                    {
                    // CreateNew throws if a payload temp already exists, rather than writing over
                    // it. Flush(true) pushes the data to disk before the target can be replaced.
                    await using var outputStream = new FileStream(output, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 128 * 1024, FileOptions.Asynchronous);
                    await CopyChecked(installed ?? source, outputStream, file.Size, file.Sha256, ct);
                    await outputStream.FlushAsync(ct);
                    outputStream.Flush(true);
                    }
                }
                // Linked payloads are not compressed. CompressVerified re-checks size and hash
                // after compressing.
                if (!linked && compressedStorage && file.NtfsAllocationBytes.HasValue)
                {
                    await NtfsStorage.CompressVerified(output, file, ct);
                }
                // The target is re-hashed to confirm it is still the file planned for replacement.
                // It is then copied to the backup, flushed to disk, and the backup's hash is
                // verified before the cursor moves.
                if (entry.BeforeSha256 is not null)
                {
                    if (await Paths.HashFile(target, ct) != entry.BeforeSha256)
                        throw new UpdateException("TargetChanged", "Arquivo local mudou durante a atualizacao.");
                    Paths.MakeParent(backup);
                    File.Copy(target, backup, false);
                    using (var flush = new FileStream(backup, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                        flush.Flush(true);
                    }
                    if (await Paths.HashFile(backup, ct) != entry.BeforeSha256)
                        throw new UpdateException("BackupCorrupt", "Backup nao confere.");
                }
                else if (!Preferences.Is(file) && File.Exists(target))
                {
                    throw new UpdateException("TargetChanged", "Novo arquivo apareceu no destino.");
                }
                // The cursor counts this entry only once its backup is durable and before the
                // target changes. For example, a failure at i = 4 after this line leaves
                // IntentCount at 5, so Rollback considers entries 4 down to 0.
                Paths.WriteJson(cursorPath, cursor with { IntentCount = i + 1 });
                ct.ThrowIfCancellationRequested();
                Paths.MakeParent(target);
                Paths.CheckAncestry(output);
                // Preferences use a non-overwriting move. If the move fails because the file now
                // exists, that value is kept. The existence check afterward throws when neither
                // the seed nor a user file ended up in place.
                if (Preferences.Is(file))
                {
                    try { File.Move(output, target, false); }
                    catch (IOException) when (File.Exists(Paths.At(root, file.Path)))
                    {
                        // Protected preference already exists; keep user's value.
                    }
                    if (!File.Exists(Paths.At(root, file.Path)))
                        throw new UpdateException("InstallCorrupt", "Preferencia desapareceu apos seed.");
                }
                else
                {
                    File.Move(output, target, true);
                }
                // Only installed content files become sources for later files with the same hash.
                if (compact && file.Kind == "content") reusable[file.Sha256] = target;
                progress?.Invoke("Installing", i + 1, files.Count, file.Path);
            }
            // Deleting the journal is the commit point; a cancellation detected before it still
            // leads to a rollback.
            ct.ThrowIfCancellationRequested();
            Paths.CheckAncestry(journalPath);
            File.Delete(journalPath);
        }
        catch
        {
            // Rollback runs with CancellationToken.None so a cancelled install is still fully
            // undone; the original exception is then rethrown.
            await Rollback(root, journal, release, CancellationToken.None);
            throw;
        }
        // Cleanup after the commit is best effort, because TryRemove ignores removal errors.
        foreach (var entry in entries) TryRemove(Meta(root, entry.Backup));
        for (var i = 0; i < entries.Count; i++) TryRemove(Meta(root, tx + "payload/" + i + ".tmp"));
        TryRemove(cursorPath); TryRemove(manifestPath); TryRemove(signaturePath);
    }
    /// <summary>
    /// Streams source into target while hashing it. It throws CacheCorrupt if the length differs up
    /// front, if more bytes than size arrive, or if the final count or the lowercase hex SHA-256
    /// differs. The target may already hold bytes when it throws.
    /// </summary>
    internal static async Task CopyChecked(
        string source,
        Stream target,
        long size,
        string sha256,
        CancellationToken ct)
    {
        Paths.CheckAncestry(source);
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
        if (input.Length != size) throw new UpdateException("CacheCorrupt", "Objeto em cache esta incompleto.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long copied = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) != 0)
        {
            // checked makes an overflowing total throw instead of wrapping around.
            checked { copied += read; }
            // Catches a source that grows after the length check, before the extra bytes reach the
            // target.
            if (copied > size) throw new UpdateException("CacheCorrupt", "Objeto em cache excede o tamanho esperado.");
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        if (copied != size || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != sha256)
            throw new UpdateException("CacheCorrupt", "Objeto em cache foi alterado.");
    }
    /// <summary>
    /// Returns quietly when no journal exists. Otherwise the id and paths are validated before any
    /// manifest is read, and the signature is re-verified with publicKey, so Rollback compares the
    /// entries against the signed file list.
    /// </summary>
    internal static async Task Recover(string root, string publicKey, CancellationToken ct)
    {
        var journalPath = Meta(root, "transaction.json");
        if (!File.Exists(journalPath)) return;
        var bytes = await File.ReadAllBytesAsync(journalPath, ct);
        var journal = Wire.Read<InstallJournal>(bytes);
        var id = TransactionId(journal, out bool v2);
        ValidateHeader(root, journal, id);
        var manifest = journal.ManifestFile;
        var signaturePath = journal.SignatureFile;
        var manifestBytes = await File.ReadAllBytesAsync(manifest, ct);
        bytes = await File.ReadAllBytesAsync(signaturePath, ct);
        var release = Signature.Verify(manifestBytes, bytes, publicKey);
        await Rollback(root, journal, release, ct);
    }

    /// <summary>
    /// Every entry is checked against the signed manifest before anything changes: known path,
    /// matching hash, unique path ignoring case, backup name matching its index, well-formed
    /// before-hash, no before-hash on preferences, and no Intent flag in v2 journals. Entries are
    /// then undone from last to first.
    /// </summary>
    static async Task Rollback(string root, InstallJournal journal, ReleaseManifest release,
        CancellationToken ct)
    {
        var id = TransactionId(journal, out bool v2);
        ValidateHeader(root, journal, id);
        if (journal.Entries is null || journal.Entries.Count > release.Files.Count)
            throw new UpdateException("InvalidRecovery", "Quantidade de entradas invalida.");
        var signedFiles = release.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < journal.Entries.Count; i++)
        {
            var entry = journal.Entries[i];
            if (!signedFiles.TryGetValue(entry.Path, out var signed) ||
                signed.Sha256 != entry.Sha256 ||
                !paths.Add(entry.Path) ||
                entry.Backup != "transactions/" + id + "/backup/" + i + ".bin" ||
                entry.BeforeSha256 is not null && !Paths.IsHash(entry.BeforeSha256) ||
                (Preferences.Is(signed) && entry.BeforeSha256 is not null) || (v2 && entry.Intent))
                throw new UpdateException("InvalidRecovery",
                    "Entrada de recovery nao pertence ao plano/manifesto.");
            Paths.At(root, entry.Path); // validate target path without touching it
        }
        // A v2 journal takes its progress from the cursor file, and an unreadable or mismatched
        // cursor throws. Older journals use each entry's Intent flag instead.
        int intentCount = v2 ? await ReadIntentCount(root, journal, id, ct) : 0;
        for (var index = journal.Entries.Count - 1; index >= 0; index--)
        {
            var entry = journal.Entries[index];
            // Preferences are never undone. For v2, a cursor count of 3 undoes entries 2, 1 and 0,
            // in that order.
            if (!Preferences.Is(signedFiles[entry.Path]) && (v2 ? index < intentCount : entry.Intent))
            {
                var target = Paths.At(root, entry.Path);
                var after = File.Exists(target) ? await Paths.HashFile(target, ct) : null;
                // A target that holds neither the new nor the original content was changed by
                // something else, so recovery stops and leaves it as it is.
                if (after is not null && after != entry.Sha256 && after != entry.BeforeSha256)
                    throw new UpdateException("RecoveryConflict", "Arquivo mudou fora da transacao; preservado para revisao.");
                // A target that did not exist before is deleted only if it still holds the new
                // content; a missing target needs nothing.
                if (entry.BeforeSha256 is null)
                {
                    if (after == entry.Sha256)
                    {
                        Paths.CheckAncestry(target);
                        File.Delete(target);
                    }
                }
                else
                {
                    var backup = Meta(root, entry.Backup);
                    if (await Paths.HashFile(backup, ct) != entry.BeforeSha256)
                        throw new UpdateException("RecoveryConflict", "Backup original nao confere.");
                    // The restore goes through a staging copy, so the backup stays intact and the
                    // target is replaced by a single move. The result is then hashed again.
                    var staging = Meta(root, "transactions/" + id + "/restore-" + index + ".tmp");
                    Paths.MakeParent(staging);
                    File.Copy(backup, staging, true);
                    Paths.MakeParent(target);
                    File.Move(staging, target, true);
                    if (await Paths.HashFile(target, ct) != entry.BeforeSha256)
                        throw new UpdateException("RecoveryConflict", "Restauracao nao confere.");
                }
            }
        }
        // The journal is deleted only after every counted entry is restored. Any throw above
        // leaves it in place for a later Recover.
        var journalPath = Meta(root, "transaction.json");
        Paths.CheckAncestry(journalPath); File.Delete(journalPath);
    }

    /// <summary>
    /// Every signed file must exist. Non-preference files must also match in size and hash; the
    /// size is checked first, so a length mismatch skips hashing. Finally, the client executable
    /// must exist.
    /// </summary>
    internal static async Task VerifyAll(string root, ReleaseManifest release, CancellationToken ct,
        Action<int, int, string?>? progress = null)
    {
        var done = 0;
        progress?.Invoke(0, release.Files.Count, null);
        foreach (var f in release.Files)
        {
            var target = Paths.At(root, f.Path);
            if (!File.Exists(target) ||
                (!Preferences.Is(f) &&
                 (new FileInfo(target).Length != f.Size || await Paths.HashFile(target, ct) != f.Sha256)))
                throw new UpdateException("NotReady", "Instalacao ainda nao esta completa: " + f.Path);
            progress?.Invoke(++done, release.Files.Count, f.Path);
        }
        if (!File.Exists(Paths.At(root, release.ClientExe)))
            throw new UpdateException("NotReady", "StartGame.exe ausente.");
    }
    /// <summary>
    /// Ignores IO, access and UpdateException failures, so one leftover file does not fail the
    /// caller.
    /// </summary>
    static void TryRemove(string p)
    {
        try
        {
            Paths.CheckAncestry(p);
            if (File.Exists(p)) File.Delete(p);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateException) { }
    }

    /// <summary>
    /// Records the release sequence, the version and the given manifest hash in state.json; Install
    /// does not call this itself.
    /// </summary>
    internal static void CommitState(string root, ReleaseManifest release, string manifestHash)
    {
        Paths.WriteJson(Meta(root, "state.json"), new InstalledState(
            release.Sequence, release.Version, manifestHash));
    }

    /// <summary>
    /// JsonRequired makes a cursor without IntentCount fail to deserialize instead of silently
    /// reading as 0.
    /// </summary>
    sealed record IntentCursor(
        string TransactionId,
        string JournalSha256,
        [property: JsonRequired] int IntentCount);
}
