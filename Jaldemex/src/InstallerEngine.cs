/*
 * Installs the launcher from a source folder into a local root, checking everything before it
 * writes. The release manifest's signature, version and per-file hashes are checked first, and an
 * install with a higher sequence is refused. Each overwrite is recorded in one per-run transaction
 * folder, with a backup of the file it replaces, so any failure can roll back. Files, the signed
 * manifest, an install record and optional shortcuts are each written to a temporary name and then
 * moved into place. Shortcuts are created and read through the Windows Script Host COM object.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using IxteRio.Launcher;
using IxteRio.Updater;

namespace Jaldemex;

internal sealed record SetupProgress(long Done, long Total);
internal sealed record SetupResult(string Executable, string Backup, int Shortcuts);

internal static class InstallerEngine
{
    /// <summary>
    /// Per-user install location, under the local application data folder.
    /// </summary>
    internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IXTERIO");

    /// <summary>
    /// Returns the normalized root without a trailing separator. It rejects relative and UNC paths,
    /// a bare drive root (for example "C:\" trims to "C:" and matches its own root), and any
    /// existing folder on the parent chain that is a reparse point.
    /// </summary>
    internal static string ValidateRoot(string root)
    {
        if (!Path.IsPathFullyQualified(root) || root.StartsWith("\\\\")) throw new IOException("Escolha uma pasta local.");
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (full.TrimEnd(Path.DirectorySeparatorChar) == Path.GetPathRoot(Path.GetFullPath(root))!.TrimEnd(Path.DirectorySeparatorChar)) throw new IOException("Escolha uma pasta para IXTERIO.");
        for (var parent = new DirectoryInfo(full); parent is not null; parent = parent.Parent)
            if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Escolha uma pasta sem redirecionamento.");
        return full;
    }

    /// <summary>
    /// Matches launcher processes by their image path, ignoring case, against the executable under
    /// this root. The current process is excluded, and each Process object is disposed.
    /// </summary>
    internal static bool IsRunning(string root)
    {
        var executable = Path.Combine(root, LauncherUpdates.Exe);
        foreach (var process in Process.GetProcessesByName(LauncherEdition.ProcessName))
            using (process) if (process.Id != Environment.ProcessId && string.Equals(InstallationUseGuard.ReadImagePath(process.Id), executable, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Lowercase hex SHA-256, compared by exact string equality with manifest hashes.
    /// </summary>
    private static string Hash(string file) { using var stream = File.OpenRead(file); return Convert.ToHexStringLower(SHA256.HashData(stream)); }

    /// <summary>
    /// Returns the installed executable, the transaction folder and the number of shortcuts
    /// written. afterWrite receives a 1-based count after each release file is moved into place.
    /// </summary>
    internal static async Task<SetupResult> Install(string source, string root, bool shortcuts, IProgress<SetupProgress> progress, CancellationToken ct, string? desktop = null, string? menu = null, Action<int>? afterWrite = null)
    {
        root = ValidateRoot(root);
        if (IsRunning(root)) throw new IOException("Feche o launcher para continuar.");
        var manifest = await File.ReadAllBytesAsync(Path.Combine(source, "launcher.manifest.json"), ct);
        var signature = await File.ReadAllBytesAsync(Path.Combine(source, "launcher.manifest.sig"), ct);
        var release = LauncherUpdates.Verify(manifest, signature);
        // The package must match the version this launcher build was compiled as.
        if (release.Version != LauncherEdition.Version) throw new IOException("Pacote incompleto.");
        // Every source file is checked for size and hash before anything under root is touched.
        foreach (var file in release.Files)
        {
            var path = LauncherUpdates.Target(source, file.Path, Path.Combine(source, LauncherUpdates.Exe));
            if (new FileInfo(path).Length != file.Size || Hash(path) != file.Sha256) throw new IOException("Pacote inválido. Baixe novamente.");
        }
        var oldManifest = Path.Combine(root, ".garlevan-updates/installed.json");
        // The downgrade check runs only when both the installed manifest and its signature are
        // present.
        if (File.Exists(oldManifest) && File.Exists(oldManifest + ".sig"))
        {
            var installed = await File.ReadAllBytesAsync(oldManifest, ct);
            var installedSignature = await File.ReadAllBytesAsync(oldManifest + ".sig", ct);
            if (LauncherUpdates.Verify(installed, installedSignature).Sequence > release.Sequence) throw new IOException("Uma versão mais nova já está instalada.");
        }
        Directory.CreateDirectory(root);
        // Each run gets its own folder, named by a 32-hex-digit GUID. That name is also the suffix
        // of every temporary file, so rollback can find them.
        var tx = Path.Combine(root, ".ixterio-setup", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tx);
        var changes = new List<(string Target, string? Backup, string Installed)>();
        // Records a target before it is overwritten, copying any existing file to a numbered
        // backup (000, 001, ...). It must be called before writing so rollback covers a write that
        // fails midway.
        void Change(string target, string hash)
        {
            string? backupPath = null;
            if (File.Exists(target))
            {
                backupPath = Path.Combine(tx, "backup", changes.Count.ToString("D3"));
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                File.Copy(target, backupPath);
            }
            changes.Add(new(target, backupPath, hash));
        }
        async Task Write(string path, byte[] bytes)
        {
            Change(path, LauncherUpdates.Hash(bytes));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".setup-" + Path.GetFileName(tx);
            await File.WriteAllBytesAsync(tmp, bytes, ct);
            File.Move(tmp, path, true);
        }
        // Progress is cumulative bytes across all files. For example, files of 100 and 50 bytes
        // give Total 150, and Done rises to 150.
        var total = release.Files.Sum(f => f.Size);
        long done = 0;
        var count = 0;
        try
        {
            foreach (var file in release.Files)
            {
                ct.ThrowIfCancellationRequested();
                var target = LauncherUpdates.Target(root, file.Path, Path.Combine(root, LauncherUpdates.Exe));
                Change(target, file.Sha256);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var tmp = target + ".setup-" + Path.GetFileName(tx);
                await using (var input = File.OpenRead(Path.Combine(source, file.Path)))
                await using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
                {
                    var buffer = new byte[128 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        done += read;
                        progress.Report(new(done, total));
                    }
                }
                // The copy is checked again before it replaces the target, so a bad write never
                // reaches its final name.
                if (Hash(tmp) != file.Sha256) throw new IOException("Falha ao copiar. Tente novamente.");
                File.Move(tmp, target, true);
                afterWrite?.Invoke(++count);
            }
            // The signed manifest is written only after all files succeed. It is the one a later
            // install reads for its downgrade check.
            await Write(oldManifest, manifest);
            await Write(oldManifest + ".sig", signature);
            await Write(Path.Combine(root, "ixterio-install.json"), JsonSerializer.SerializeToUtf8Bytes(new { product = "IXTERIO", version = release.Version, installedUtc = DateTimeOffset.UtcNow }, HubFiles.Json));
            var shorts = 0;
            if (shortcuts)
            {
                desktop ??= Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                menu ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "IXTERIO");
                foreach (var folder in new[] { desktop, menu })
                {
                    Directory.CreateDirectory(folder);
                    var link = Path.Combine(folder, "IXTERIO.lnk");
                    // An existing shortcut is replaced only if it points to a file named "NEW GAMES
                    // MU.exe". Shortcuts to anything else are kept and not counted.
                    if (!File.Exists(link) || string.Equals(Path.GetFileName(ShortcutTarget(link)), LauncherUpdates.Exe, StringComparison.OrdinalIgnoreCase))
                    {
                        var temp = Path.Combine(folder, "IXTERIO.setup-" + Path.GetFileName(tx) + ".lnk");
                        CreateShortcut(temp, Path.Combine(root, LauncherUpdates.Exe), root);
                        // The new shortcut's hash is recorded so rollback can tell whether the
                        // link still holds what this run wrote.
                        Change(link, Hash(temp));
                        File.Move(temp, link, true);
                        shorts++;
                    }
                }
            }
            // The receipt stays in the transaction folder next to the backups. That folder is
            // returned as Backup and is not removed here.
            File.WriteAllText(Path.Combine(tx, "receipt.json"), JsonSerializer.Serialize(new { completed = true, version = release.Version, root, files = release.Files.Select(f => f.Path), shortcuts = shorts }, HubFiles.Json));
            return new(Path.Combine(root, LauncherUpdates.Exe), tx, shorts);
        }
        catch
        {
            // Rollback runs in reverse order so the earliest backup of a path is restored last. A
            // file is touched only if it still hashes to what this install wrote; a file that
            // differs is left as it is. A temporary copy left by a failed or cancelled write is
            // deleted.
            foreach (var change in changes) File.Delete(change.Target + ".setup-" + Path.GetFileName(tx));
            // Where no backup was taken, the file did not exist before and is deleted.
            foreach (var change in changes.AsEnumerable().Reverse()) if (File.Exists(change.Target) && Hash(change.Target) == change.Installed) { if (change.Backup is null) File.Delete(change.Target); else File.Copy(change.Backup, change.Target, true); }
            // The original exception propagates after rollback.
            throw;
        }
    }

    /// <summary>
    /// Uses late-bound COM, so no interop assembly is needed. The icon is the executable's first
    /// icon (",0"). Both COM objects are released in finally even if Save fails.
    /// </summary>
    internal static void CreateShortcut(string path, string executable, string root)
    {
        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            shortcut = shell!.CreateShortcut(path);
            shortcut!.TargetPath = executable;
            shortcut.WorkingDirectory = root;
            shortcut.Description = "IXTERIO";
            shortcut.IconLocation = executable + ",0";
            shortcut.Save();
        }
        finally
        {
            if (shortcut is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// CreateShortcut on an existing path loads that link without saving it. Only its target path
    /// is read and returned.
    /// </summary>
    internal static string ShortcutTarget(string path)
    {
        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            shortcut = shell!.CreateShortcut(path);
            return (string)shortcut!.TargetPath;
        }
        finally
        {
            if (shortcut is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
}
