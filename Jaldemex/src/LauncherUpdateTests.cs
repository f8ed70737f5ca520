/*
 * Runs a self-contained series of checks against the launcher's update, install-rollback,
 * recovery, instance-limit and file-replacement code, using a throwaway RSA key and files written
 * under the given root directory. Later steps reuse earlier ones: the signed manifest built first
 * drives the install, pinning and verification checks, and the executable written there stays on
 * disk for them. Any failed condition throws an exception carrying its message; otherwise the
 * method returns the number of checks passed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaldemex;

internal static class LauncherUpdateTests
{
    internal static async Task<int> Run(string root)
    {
        int checks = 0;
        using RSA rsa = RSA.Create(2048); string key = rsa.ExportSubjectPublicKeyInfoPem();
        byte[] old = "old-launcher"u8.ToArray(), next = "new-launcher"u8.ToArray(), art = "new-art"u8.ToArray();
        // Each entry records the length and hash of the bytes later staged for it, so staged
        // content can be matched to the manifest.
        List<LauncherFile> files = [new("NEW GAMES MU.exe", next.LongLength, LauncherUpdates.Hash(next)), new("Animations/ixterio-action.mp4", art.LongLength, LauncherUpdates.Hash(art))];
        LauncherRelease release = new(1, "garlevan-mu-launcher", "1.2.1", 1_002_001L, files);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(release, LauncherUpdates.Json);
        // The signature covers these exact serialized bytes with SHA-256 and PSS padding, and
        // Verify is handed the same bytes rather than a re-serialization.
        byte[] sig = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        Check(LauncherUpdates.Verify(bytes, sig, key).Version == "1.2.1", "Signed release not accepted", ref checks);
        // Flipping the low bit of the second-to-last byte changes the manifest but keeps the old
        // signature; working on a copy leaves the original bytes valid for the installs below.
        byte[] alteredManifest = bytes.ToArray(); alteredManifest[^2] ^= 1; bool rejected = false;
        try { LauncherUpdates.Verify(alteredManifest, sig, key); } catch { rejected = true; }
        Check(rejected, "Altered manifest accepted", ref checks);
        // This manifest gets its own valid signature, so rejection can only come from the relative
        // path that leaves the package root.
        byte[] escaping = JsonSerializer.SerializeToUtf8Bytes(release with { Files = [new("../main.exe", 1, new string('a', 64))] }, LauncherUpdates.Json);
        rejected = false;
        try { LauncherUpdates.Verify(escaping, rsa.SignData(escaping, HashAlgorithmName.SHA256, RSASignaturePadding.Pss), key); } catch { rejected = true; }
        Check(rejected, "Package escape accepted", ref checks);

        string exe = Path.Combine(root, "NEW GAMES MU.exe"), stage = Path.Combine(root, "stage"); Directory.CreateDirectory(stage);
        await File.WriteAllBytesAsync(exe, old);
        // Staged blobs are named by their content hash plus ".blob", the same hash stored in the
        // matching manifest entry.
        foreach ((LauncherFile file, byte[] content) in new[] { (files[0], next), (files[1], art) }) await File.WriteAllBytesAsync(Path.Combine(stage, file.Sha256 + ".blob"), content);
        // The plan records the executable's current hash and null for the artwork, which did not
        // exist before; rollback must restore the first and delete the second.
        LauncherPlan plan = new(Guid.NewGuid().ToString("N"), root, exe, 0, 0, [new(files[0].Path, LauncherUpdates.Hash(old)), new(files[1].Path, null)]);
        bool failed = false;
        // The hook throws when it is called with 2, interrupting the install partway so that
        // rollback is exercised.
        try { await LauncherUpdates.Install(plan, release, stage, bytes, sig, afterWrite: n => { if (n == 2) throw new IOException("Injected installation failure"); }, testKey: key); }
        catch (IOException) { failed = true; }
        Check(failed && File.ReadAllBytes(exe).SequenceEqual(old), "Rollback did not restore launcher", ref checks);
        Check(!File.Exists(Path.Combine(root, files[1].Path)), "Rollback left newly created artwork", ref checks);
        // A new Id keeps the second attempt separate from the failed transaction.
        plan = plan with { Id = Guid.NewGuid().ToString("N") };
        await LauncherUpdates.Install(plan, release, stage, bytes, sig, testKey: key);
        Check(File.ReadAllBytes(exe).SequenceEqual(next) && File.ReadAllBytes(Path.Combine(root, files[1].Path)).SequenceEqual(art), "Committed package mismatch", ref checks);
        // With no active transaction left, the recovery call that follows must not change the
        // committed executable.
        Check(!File.Exists(Path.Combine(root, ".garlevan-updates/active.json")), "Active transaction left after commit", ref checks);
        await LauncherUpdates.Recover(root, exe, key);
        Check(File.ReadAllBytes(exe).SequenceEqual(next), "Repeated recovery changed committed version", ref checks);

        Check(GameInstances.InRoot(root, exe) && !GameInstances.InRoot(root, Path.Combine(root + "-other", "main.exe")), "Client path isolation/limit failed", ref checks);
        // In every case asserted here the expected count equals the larger argument, so a starter
        // and a client are not added together.
        Check(GameInstances.VisibleCount(1,1) == 1 && GameInstances.VisibleCount(3,3) == 3 && GameInstances.VisibleCount(0,2) == 2, "Starter and client double counted", ref checks);
        Check(GameInstances.MaximumFor("ixterio") == 5 && GameInstances.MaximumFor("titan") == 3, "Per-game limits changed another product", ref checks);
        // Slots are zero-based. With a maximum of 5 for "ixterio", indices 3 and 4 are the fourth
        // and fifth windows, and index 5 must fail.
        Check(GameInstances.ValidateSlot(3,"ixterio") == 3 && GameInstances.ValidateSlot(4,"ixterio") == 4, "Fourth or fifth LEGEND slot rejected", ref checks);
        // Slot 5 is one past the maximum of 5 and must raise IOException; any other exception type
        // would escape and end the run.
        bool fifthRejected = false; try { GameInstances.ValidateSlot(5, "ixterio"); } catch (IOException) { fifthRejected = true; }
        Check(fifthRejected, "Sixth LEGEND launch was not rejected", ref checks);
        Check(GameInstances.ValidateSlot(2, "titan") == 2, "Third TITAN slot changed", ref checks);
        bool titanRejected = false; try { GameInstances.ValidateSlot(3, "titan"); } catch (IOException) { titanRejected = true; }
        Check(titanRejected, "Existing TITAN limit changed", ref checks);
        Check(GameInstances.VisibleCount(4,4) == 4 && GameInstances.VisibleCount(4,5) == 5, "Five-window starters were double counted", ref checks);
        // An all-zero digest with the same name and size is checked next and must fail, so
        // matching depends on the hash, not the name or size alone.
        Check(GameInstances.IsLegendImage("main", 32_235_344L, "ec9d150ab9f87a152e6e50a2d6b59b16df10f62a0575c3b9ebc40cd50c7e64b7"), "Official Legend image not recognized across folders", ref checks);
        Check(!GameInstances.IsLegendImage("main", 32_235_344L, new string('0', 64)), "Unrelated MU counted as Legend", ref checks);
        Check(GameInstances.IsLegendImage("StartGame", 339_496L, "9c5e2ab23bbf9a2dc2e5f012c8e605390c3cd626865036b04b96a3f5b9032905"), "Official Legend starter not recognized", ref checks);

        // pinned differs from release only in its version and a higher sequence.
        var pinned = release with { Version = LauncherEdition.Version, Sequence = 1_003_003L };
        Check(LauncherUpdates.KeepInstalled(release, pinned, false), "An older signed feed should retain the installed version", ref checks);
        Check(!LauncherUpdates.KeepInstalled(pinned, pinned, true), "Matching signed metadata should use the current-version path", ref checks);
        rejected = false; try { LauncherUpdates.KeepInstalled(pinned, pinned, false); } catch (IOException) { rejected = true; }
        Check(rejected, "A conflicting same-sequence manifest must remain rejected", ref checks);
        // The executable still holds the committed content, so verification must pass; after it is
        // overwritten the same call must throw IOException.
        await LauncherUpdates.VerifyInstalled(pinned, root, exe);
        Check(File.ReadAllBytes(exe).SequenceEqual(next), "Valid pinned files should be accepted without downgrade", ref checks);
        File.WriteAllText(exe, "tampered");
        rejected = false; try { await LauncherUpdates.VerifyInstalled(pinned, root, exe); } catch (IOException) { rejected = true; }
        Check(rejected, "A stale feed must not allow a damaged local executable", ref checks);
        // Restores the committed bytes so that later steps start from a valid executable.
        await File.WriteAllBytesAsync(exe, next);

        // An UnauthorizedAccessException counts as retryable, while a plain IOException with an
        // unrelated message does not.
        Check(LauncherUpdates.RetryableReplace(new UnauthorizedAccessException()) && !LauncherUpdates.RetryableReplace(new IOException("unrelated failure")),
            "Only Windows access/sharing locks may be retried", ref checks);
        string locked = Path.Combine(root, "locked-target.exe"), waiting = locked + ".pending";
        await File.WriteAllBytesAsync(locked, old); await File.WriteAllBytesAsync(waiting, next);
        using FileStream held = new(locked, FileMode.Open, FileAccess.Read, FileShare.Read);
        Task replace = LauncherUpdates.ReplacePending(waiting, locked, LauncherUpdates.Hash(next), TimeSpan.FromSeconds(3));
        // After 350 ms of a three-second allowance, the replacement must still be waiting while
        // the target is unchanged.
        await Task.Delay(350);
        Check(!replace.IsCompleted && File.ReadAllBytes(locked).SequenceEqual(old), "Locked launcher was not preserved while waiting", ref checks);
        // Releasing the handle lets the waiting replacement complete.
        held.Dispose(); await replace;
        Check(File.ReadAllBytes(locked).SequenceEqual(next) && !File.Exists(waiting), "Replacement did not finish after releasing a real Windows file lock", ref checks);

        await File.WriteAllBytesAsync(waiting, old);
        bool lockTimedOut = false;
        // Holding the lock past a 250 ms timeout must make the replacement fail, keep the target's
        // content, and delete only the pending file.
        using (FileStream persistent = new(locked, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            try { await LauncherUpdates.ReplacePending(waiting, locked, LauncherUpdates.Hash(old), TimeSpan.FromMilliseconds(250)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { lockTimedOut = true; }
        }
        Check(lockTimedOut && File.ReadAllBytes(locked).SequenceEqual(next) && !File.Exists(waiting), "A persistent lock must preserve the original and remove only its own pending file", ref checks);
        return checks;
    }
    /// <summary>
    /// The counter grows only after the condition holds, so the returned number counts passed
    /// checks.
    /// </summary>
    private static void Check(bool condition, string message, ref int checks) { if (!condition) throw new Exception(message); checks++; }
}
