/*
 * Runs on Windows only. It checks a self-update plan, waits for the launcher process to exit, then
 * installs the pending release files and starts the launcher again. The plan's paths, trust root,
 * signed manifest, this helper's own executable and the parent process are checked first. Next
 * come the pending payload blobs and the other changed files, with progress written to
 * preparing.json and then an acknowledgement to armed.json. After the parent exits, installation
 * goes ahead only when an "activated" marker holds the plan hash, and the work runs under an
 * exclusive update.lock. A background monitor cancels the shared token when a "cancelled" marker
 * appears, and most failures and cancellations are recorded in outcome.json.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using IxteRio.Updater;

class Program
{
    static async Task<int> Main(string[] args)
    {
        // Exit codes: 2 on non-Windows, 1 on failure, 0 on success, on cancellation and when
        // installation is skipped.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Helper Windows somente.");
            return 2;
        }
        // These are declared outside the try so the catch and finally blocks can reach them;
        // outcome stays null until the plan paths pass, so failures before then write no outcome
        // file.
        CancellationTokenSource? operation = null, monitorStop = null;
        string? outcome = null;
        Task? monitor = null;
        try
        {
            if (args.Length != 2 || args[0] != "--arm") throw new UpdateException("InvalidArguments", "Plano de selfupdate ausente.");
            var planFile = Path.GetFullPath(args[1]);
            Paths.CheckAncestry(planFile);
            var plan = Wire.Read<HelperPlan>(await System.IO.File.ReadAllBytesAsync(planFile));
            // The "N" format requires 32 hex digits without hyphens, so the id forms a single
            // directory name in rel.
            if (!Guid.TryParseExact(plan.Id, "N", out _) )
                throw new UpdateException("InvalidPlan", "Identificador invalido.");
            var root = Paths.Root(plan.InstallationRoot);
            var rel = ".ixterio-updater/self-update/" + plan.Id + "/";
            string File(string name) => Paths.At(root, rel + name, true);
            // These are exact ordinal string comparisons of full paths, so a plan stored anywhere
            // else, or one naming other manifest or signature files, is rejected.
            if (planFile != File("plan.json") || plan.ManifestFile != File("manifest.json") ||
                plan.SignatureFile != File("manifest.json.sig")) throw new UpdateException("InvalidPlan", "Paths do plano invalidos.");
            outcome = File("outcome.json");
            operation = new(); monitorStop = new();
            var ct = operation.Token;
            // Polls every 50 ms for the "cancelled" marker and cancels operation, which every ct
            // check observes. Task.Delay throws once monitorStop is cancelled, and that exception
            // is swallowed only in that case.
            async Task CancelMarkerMonitor()
            {
                try
                {
                    while (!monitorStop.IsCancellationRequested)
                    {
                        if (System.IO.File.Exists(File("cancelled"))) { operation.Cancel(); return; }
                        await Task.Delay(50, monitorStop.Token);
                    }
                }
                catch (OperationCanceledException) when (monitorStop.IsCancellationRequested) { }
            }
            monitor = Task.Run(CancelMarkerMonitor);
            // This synchronous check cancels before any work if the marker is already present,
            // without waiting for the monitor's first poll.
            if (System.IO.File.Exists(File("cancelled"))) operation.Cancel();
            ct.ThrowIfCancellationRequested();
            var trustFile = Paths.At(root, ".ixterio-updater/trust-root.pem", true);
            var trustPem = await System.IO.File.ReadAllTextAsync(trustFile, ct);
            // Pins the trust root to the hash recorded in the plan, so a replaced PEM fails here
            // even if it could verify some manifest.
            if (Signature.KeyHash(trustPem) != plan.TrustRootSha256)
                throw new UpdateException("TrustRootChanged", "Trustroot nao corresponde.");
            var manifestBytes = await System.IO.File.ReadAllBytesAsync(plan.ManifestFile, ct);
            var signature = await System.IO.File.ReadAllBytesAsync(plan.SignatureFile, ct);
            if (Paths.Hash(manifestBytes) != plan.ManifestSha256)
                throw new UpdateException("InvalidPlan", "Manifesto nao corresponde ao plano.");
            // Every later file list comes from the release returned by verifying the signed
            // manifest, not from the plan.
            var release = Signature.Verify(manifestBytes, signature, trustPem);
            ct.ThrowIfCancellationRequested();
            // Single throws when no entry or several entries match; the generic catch reports that
            // under the exception type name.
            var launcher = release.Files.Single(f => f.Path == plan.LauncherPath && f.Kind == "launcher");
            var helper = release.Files.Single(f => f.Path == release.HelperExe && f.Kind == "helper");
            var parentPath = Paths.At(root, launcher.Path, false);
            var current = Path.GetFullPath(Environment.ProcessPath!);
            // The running executable must be runner/<helper file name> in the plan directory and
            // hash to the signed helper hash, and the plan's parent path must equal the launcher's
            // install path; path comparisons ignore case.
            if (!string.Equals(current, File("runner/" + Path.GetFileName(helper.Path)), StringComparison.OrdinalIgnoreCase) ||
                await Paths.HashFile(current, ct) != helper.Sha256 ||
                !string.Equals(plan.ParentPath, parentPath, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("InvalidIdentity", "Helper/launcher nao corresponde a instalacao assinada.");
            var parent = Process.GetProcessById(plan.ParentPid);
            try
            {
                // Start time and main module path guard against the process id now belonging to a
                // different process.
                if (parent.StartTime.ToUniversalTime().Ticks != plan.ParentStartTicks ||
                    !string.Equals(parent.MainModule?.FileName, parentPath, StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException("InvalidIdentity", "PID/criacao/caminho do pai nao corresponde.");
                // Every pending path must name a manifest entry; an empty list, or paths that
                // repeat when case is ignored, are rejected.
                var pending = plan.PendingFiles.Select(path => release.Files.SingleOrDefault(f => f.Path == path) ??
                    throw new UpdateException("InvalidPlan", "Payload nao pertence ao manifesto assinado.")).ToList();
                if (pending.Count == 0 || pending.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != pending.Count)
                    throw new UpdateException("InvalidPlan", "Lista pendente invalida.");
                // planHash ties preparing.json, armed.json and the activated marker to this exact
                // plan content.
                var planHash = await Paths.HashFile(planFile, ct);
                List<ReleaseFile> otherFiles;
                // With full verification every non-pending file is checked. Otherwise only entries
                // missing from, or unequal to, the previously installed index are checked, and
                // with no state.json or a null index every non-pending file is checked.
                if (plan.FullVerification)
                    otherFiles = release.Files.Where(f => !pending.Contains(f)).ToList();
                else
                {
                    var old = new Dictionary<string, ReleaseFile>(StringComparer.Ordinal);
                    var statePath = Paths.At(root, ".ixterio-updater/state.json", true);
                    if (System.IO.File.Exists(statePath))
                    {
                        var installed = Wire.Read<InstalledState>(await System.IO.File.ReadAllBytesAsync(statePath, ct));
                        var previous = await InstalledIndex.Read(root, installed, trustPem, ct);
                        old = previous?.Files.ToDictionary(f => f.Path, StringComparer.Ordinal) ?? old;
                    }
                    otherFiles = release.Files.Where(f => !pending.Contains(f) &&
                        (!old.TryGetValue(f.Path, out var previousFile) || previousFile != f)).ToList();
                }
                var checkedFiles = 0;
                // Progress reads checkedFiles through the closure; the total is pending plus
                // otherFiles.
                void Progress(string? path)
                {
                    Paths.WriteJson(File("preparing.json"), new HelperPreparing(planHash, checkedFiles, pending.Count + otherFiles.Count, path));
                }
                Progress(null);
                foreach (var item in pending)
                {
                    ct.ThrowIfCancellationRequested();
                    // The cached blob is skipped only when Preferences.Is holds and the target
                    // file already exists.
                    var needs = !Preferences.Is(item) || !System.IO.File.Exists(Paths.At(root, item.Path, false));
                    if (needs)
                    {
                        var source = ClientUpdater.Blob(root, item.Sha256);
                        // The size is compared first, so blobs of the wrong length are never
                        // hashed.
                        if (new FileInfo(source).Length != item.Size || await Paths.HashFile(source, ct) != item.Sha256)
                            throw new UpdateException("CacheCorrupt", "Payload pendente nao confere.");
                    }
                    checkedFiles++;
                    Progress(item.Path);
                }
                foreach (var item in otherFiles)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = Paths.At(root, item.Path, false);
                    // Items where Preferences.Is holds only need to exist; others must match both
                    // size and hash.
                    if (!System.IO.File.Exists(path) ||
                        !Preferences.Is(item) && (new FileInfo(path).Length != item.Size || await Paths.HashFile(path, ct) != item.Sha256))
                        throw new UpdateException("NotArmed", "Outros arquivos ainda nao estao prontos.");
                    checkedFiles++;
                    // Limits progress writes; with 300 files in total they happen at 128, 256 and
                    // 300.
                    if (checkedFiles % 128 == 0 || checkedFiles == pending.Count + otherFiles.Count)
                        Progress(item.Path);
                }
                ct.ThrowIfCancellationRequested();
                // If the launcher has already exited before the acknowledgement, the helper exits
                // 0 without installing.
                if (parent.HasExited) return 0;
                using var self = Process.GetCurrentProcess();
                // armed.json carries this process's id and start ticks so it can be identified the
                // same way the parent was.
                Paths.WriteJson(File("armed.json"), new HelperAck(planHash, self.Id, self.StartTime.ToUniversalTime().Ticks));
                while (!parent.HasExited) { ct.ThrowIfCancellationRequested(); await Task.Delay(100, ct); }
                ct.ThrowIfCancellationRequested();
                // Any missing marker or a text mismatch ends with exit 0 and no outcome file.
                if (!System.IO.File.Exists(File("activated")) ||
                    await System.IO.File.ReadAllTextAsync(File("activated"), ct) != planHash) return 0;
                var lockPath = Paths.At(root, ".ixterio-updater/update.lock", true);
                // FileShare.None makes the lock exclusive; if another process holds it, opening
                // fails and is reported through the generic catch.
                using (var updateLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    ct.ThrowIfCancellationRequested();
                    // Re-reads the trust root and plan after the wait to catch changes made while
                    // the launcher was running.
                    if (Signature.KeyHash(await System.IO.File.ReadAllTextAsync(trustFile, ct)) != plan.TrustRootSha256 ||
                        await Paths.HashFile(planFile, ct) != planHash)
                        throw new UpdateException("PlanChanged", "Plano/trustroot mudou apos preparo.");
                    var storedManifest = await System.IO.File.ReadAllBytesAsync(plan.ManifestFile, ct);
                    var storedSignature = await System.IO.File.ReadAllBytesAsync(plan.SignatureFile, ct);
                    // Re-verifies the stored manifest files against the trust PEM read at startup;
                    // only a throw matters, so the result is discarded.
                    Signature.Verify(storedManifest, storedSignature, trustPem);
                    // Recover runs before Install.
                    await Installer.Recover(root, trustPem, ct);
                    await Installer.Install(root, release, manifestBytes, signature, trustPem, pending, ct);
                    if (plan.FullVerification)
                        await Installer.VerifyAll(root, release, ct);
                    else foreach (var item in otherFiles)
                    {
                        var path = Paths.At(root, item.Path, false);
                        if (!System.IO.File.Exists(path) || !Preferences.Is(item) &&
                            (new FileInfo(path).Length != item.Size || await Paths.HashFile(path, ct) != item.Sha256))
                            throw new UpdateException("NotReady", "Arquivo alterado nao confere.");
                    }
                    ct.ThrowIfCancellationRequested();
                    // The index, state and cache cleanup all run inside the lock, and success is
                    // written only after each of them completes.
                    InstalledIndex.Write(root, manifestBytes, signature);
                    Installer.CommitState(root, release, plan.ManifestSha256);
                    CommittedCache.Clean(root, release);
                    Paths.WriteJson(outcome, new { success = true, parentIdentityChecked = true, signatureReverified = true, arbitraryProcessKilled = false });
                }
                // Started after the lock is released, with the installation root as working
                // directory.
                Process.Start(new ProcessStartInfo(parentPath) { UseShellExecute = false, WorkingDirectory = root, });
            }
            finally { parent.Dispose(); }
            return 0;
        }
        catch (OperationCanceledException) when (operation?.IsCancellationRequested == true)
        {
            // Errors while writing the outcome are ignored, and the exit code stays 0.
            if (outcome != null) try { Paths.WriteJson(outcome, new { success = false, cancelled = true, installAuthorizedByCancellation = false, arbitraryProcessKilled = false }); } catch {}
            return 0;
        }
        catch (Exception exception)
        {
            if (outcome != null) try { Paths.WriteJson(outcome, new { success = false, code = exception is UpdateException u ? u.Code : exception.GetType().Name }); } catch { }
            Console.Error.WriteLine("Helper: " + exception.Message);
            return 1;
        }
        finally
        {
            // The monitor is stopped and awaited before the token sources are disposed, so it
            // never touches a disposed source.
            monitorStop?.Cancel();
            if (monitor != null) await monitor;
            monitorStop?.Dispose(); operation?.Dispose();
        }
    }
}
