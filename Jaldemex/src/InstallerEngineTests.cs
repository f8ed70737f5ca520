#if INSTALLER_TEST
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaldemex;

internal static class InstallerEngineTests
{
    internal static async Task<int> Run(string source, string output)
    {
        Directory.CreateDirectory(output);
        int checks = 0;
        bool refused = false;
        try { InstallerEngine.ValidateRoot(Path.GetPathRoot(Path.GetFullPath(output))); }
        catch (IOException) { refused = true; }
        Assert(refused, "Drive root must be refused", ref checks);
        string target = Path.Combine(output, "installed"), desktop = Path.Combine(output, "desktop"), menu = Path.Combine(output, "menu");
        Directory.CreateDirectory(target); File.WriteAllText(Path.Combine(target, "game-do-not-touch.txt"), "preserved");
        var progress = new Progress<SetupProgress>();
        var first = await InstallerEngine.Install(source, target, true, progress, CancellationToken.None, desktop, menu);
        Assert(File.Exists(first.Executable) && first.Shortcuts == 2, "Launcher and both shortcuts must be installed", ref checks);
        Assert(File.ReadAllText(Path.Combine(target, "game-do-not-touch.txt")) == "preserved", "Existing files must be preserved", ref checks);
        var release = LauncherUpdates.Verify(File.ReadAllBytes(Path.Combine(source, "launcher.manifest.json")),
            File.ReadAllBytes(Path.Combine(source, "launcher.manifest.sig")), null);
        foreach (var file in release.Files)
        {
            var installed = File.ReadAllBytes(Path.Combine(target, file.Path));
            var expected = File.ReadAllBytes(Path.Combine(source, file.Path));
            Assert(installed.SequenceEqual(expected), "Installed file differs: " + file.Path, ref checks);
        }
        Assert(File.Exists(Path.Combine(desktop, "IXTERIO.lnk")) && File.Exists(Path.Combine(menu, "IXTERIO.lnk")), "Per-user shortcuts are missing", ref checks);
        var old = System.Text.Encoding.UTF8.GetBytes("previous-version-test");
        await File.WriteAllBytesAsync(first.Executable, old);
        bool failed = false;
        try { await InstallerEngine.Install(source, target, false, progress, CancellationToken.None, null, null, copy =>
        {
            if (copy == 2) throw new IOException("Injected copy failure");
        }); }
        catch (IOException) { failed = true; }
        Assert(failed && File.ReadAllBytes(first.Executable).SequenceEqual(old), "Failed reinstall must restore the previous executable", ref checks);
        Assert(File.ReadAllText(Path.Combine(target, "game-do-not-touch.txt")) == "preserved", "Rollback touched another file", ref checks);
        await InstallerEngine.Install(source, target, false, progress, CancellationToken.None);
        Assert(File.ReadAllBytes(first.Executable).SequenceEqual(File.ReadAllBytes(Path.Combine(source, "NEW GAMES MU.exe"))), "Reinstall did not recover", ref checks);
        File.WriteAllText(Path.Combine(output, "installer-tests.json"), JsonSerializer.Serialize(new
        {
            passed = true, checks, version = release.Version, shortcuts = 2, existingFilesPreserved = true,
            rollbackVerified = true, realGameStarted = false, realDesktopModified = false
        }, HubFiles.Json));
        return 0;
    }

    private static void Assert(bool value, string name, ref int checks)
    {
        if (!value) throw new Exception(name);
        checks++;
    }
}
#endif
