/*
 * Exercises launcher classes that need no window. Each test builds its inputs in memory or in
 * temporary folders, calls the class directly, and checks return values, written bytes or the
 * exception type. A private in-memory Registry implements INativeClientRegistry, so a settings
 * write can be made to fail and its rollback observed. The pipe test runs both ends of the
 * presence protocol in one process.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxteRio.Launcher;
using Jaldemex;
using Microsoft.Win32;

namespace IxteRio.Tests;

/// <summary>
/// The launcher's logic that runs without WinForms, through its own classes.
/// </summary>
public class LauncherTests
{
    [Fact]
    public void Built_in_suites_that_hold_here_pass()
    {
        var root = Signed.TempRoot();
        // Each built-in suite must return a positive number; the async delta suite is waited
        // synchronously.
        Assert.True(LanguageTests.Run() > 0);
        Assert.True(LauncherUiOnlyTests.Contract() > 0);
        Assert.True(PortableBundleTests.Run(Path.Combine(root, "portable")) > 0);
        Assert.True(LauncherDeltaTests.Run(Path.Combine(root, "delta")).GetAwaiter().GetResult() > 0);
    }

    [Fact]
    public void L13_publishes_the_five_launcher_files_as_chunks_and_files_json()
    {
        string release = Signed.TempRoot(), output = Signed.TempRoot();
        string[] names = ["NEW GAMES MU.exe", "Animations/ixterio-action.mp4", "Animations/titan-action.mp4", "Animations/ixterio-FullHD.gif", "Animations/titan-FullHD.gif"];
        // A fixed seed keeps the random bytes the same on every run.
        var random = new Random(13);
        foreach (var name in names)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(release, name))!);
            // The 3,000,000-byte exe must split into more than one chunk, which is checked at the
            // end; the animations are 40,000 bytes each.
            var bytes = new byte[name.EndsWith(".exe") ? 3_000_000 : 40_000];
            random.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(release, name), bytes);
        }
        // Build must return 0, and files.json must list the files in the order of names.
        Assert.Equal(0, LauncherChunkPublisher.Build(release, output));
        var files = JsonSerializer.Deserialize<List<LauncherFile>>(File.ReadAllBytes(Path.Combine(output, "files.json")), LauncherUpdates.Json)!;
        Assert.Equal(names, files.Select(f => f.Path));
        foreach (var file in files)
        {
            var original = File.ReadAllBytes(Path.Combine(release, file.Path));
            Assert.Equal(LauncherUpdates.Hash(original), file.Sha256);
            // Chunks are stored by their SHA-256 name under chunks. Joined in listed order, they
            // must give back the original bytes.
            var joined = file.Chunks!.SelectMany(c => File.ReadAllBytes(Path.Combine(output, "chunks", c.Sha256))).ToArray();
            Assert.Equal(original, joined);
        }
        Assert.True(files[0].Chunks!.Count > 1);
    }

    [Fact]
    public async Task L10_presence_handshakes_and_sets_the_activity_over_a_local_pipe()
    {
        // A unique pipe name keeps parallel runs from colliding.
        var name = "IXTERIO-Test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // One 15-second token bounds every wait on both pipe ends.
        using var timeout = new CancellationTokenSource(15000);
        string? details = null;
        // The server side expects an opcode 0 handshake carrying the application id, answers with
        // a READY dispatch on opcode 1, reads one SET_ACTIVITY command and echoes its nonce.
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync(timeout.Token);
            using var peer = new DiscordPresenceRpc(server);
            var hello = await peer.Read(timeout.Token);
            Assert.Equal(0, hello.opcode);
            Assert.Equal(DiscordGamePresence.ApplicationId, JsonDocument.Parse(hello.body).RootElement.GetProperty("client_id").GetString());
            await peer.Write(1, Encoding.UTF8.GetBytes("{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}"), timeout.Token);
            var command = await peer.Read(timeout.Token);
            var request = JsonDocument.Parse(command.body).RootElement;
            Assert.Equal("SET_ACTIVITY", request.GetProperty("cmd").GetString());
            details = request.GetProperty("args").GetProperty("activity").GetProperty("details").GetString();
            await peer.Write(1, JsonSerializer.SerializeToUtf8Bytes(new { cmd = "SET_ACTIVITY", nonce = request.GetProperty("nonce").GetString() }), timeout.Token);
        });
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(timeout.Token);
        // The client side is disposed before serving is awaited, so both ends finish.
        using (var live = new DiscordPresenceRpc(client))
        {
            await live.Handshake();
            await live.SetActivity(DiscordGamePresence.Activity([new PresenceGame("legend", 1, 100)]));
        }
        await serving;
        // The activity for game "legend" carries "Legend" as its details.
        Assert.Equal("Legend", details);
    }

    [Fact]
    public void L8_counts_clients_and_starters_against_the_slot_limit()
    {
        // Ids 1 to 4 are clients and ids 5 to 9 are starters.
        var four = Enumerable.Range(1, 4).Select(id => GameInstancesTests.Pid(id)).ToList();
        var starters = Enumerable.Range(5, 5).Select(id => GameInstancesTests.Pid(id, "StartGame"));
        var (clients, starting) = GameInstances.CountProcesses(Path.GetTempPath(), "ixterio", [.. four, .. starters], GameInstancesTests.IsKnown);
        // Four clients plus five starters must give a visible count of 5.
        Assert.Equal(5, GameInstances.VisibleCount(clients, starting));
        // Slot 4 is accepted for ixterio, and slot 5 throws IOException.
        Assert.Equal(4, GameInstances.ValidateSlot(4, "ixterio"));
        Assert.Throws<IOException>(() => GameInstances.ValidateSlot(5, "ixterio"));
        // No client runs from the temp path, so the real count is 0.
        Assert.Equal(0, GameInstances.Count(Path.GetTempPath(), "ixterio"));
    }

    [Fact]
    public void L17_verifies_the_signed_feed_and_keeps_a_newer_installed_index()
    {
        // Builds a release that differs only in sequence, with one file of 5 bytes hashed from
        // "12345".
        LauncherRelease Release(long sequence) => new(1, LauncherUpdates.Product, "1.3.15", sequence, [new(LauncherUpdates.Exe, 5, LauncherUpdates.Hash("12345"u8.ToArray()))]);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Release(7), LauncherUpdates.Json);
        Assert.Equal(7, LauncherUpdates.Verify(bytes, Signed.Sign(bytes), Signed.PublicPem).Sequence);
        var other = JsonSerializer.SerializeToUtf8Bytes(Release(8), LauncherUpdates.Json);
        // A signature made over release 7's bytes must not verify release 8's bytes.
        Assert.Throws<InvalidDataException>(() => LauncherUpdates.Verify(other, Signed.Sign(bytes), Signed.PublicPem));
        // A first sequence below the second gives true and one above gives false. Equal sequences
        // give false with the flag true and throw IOException with it false.
        Assert.True(LauncherUpdates.KeepInstalled(Release(6), Release(7), false));
        Assert.False(LauncherUpdates.KeepInstalled(Release(8), Release(7), false));
        Assert.False(LauncherUpdates.KeepInstalled(Release(7), Release(7), true));
        Assert.Throws<IOException>(() => LauncherUpdates.KeepInstalled(Release(7), Release(7), false));
    }

    /// <summary>
    /// Write records the new resolution before it may throw, so only a Restore by the store can
    /// make it absent again. Inside this class the name shadows Microsoft.Win32.Registry.
    /// </summary>
    sealed class Registry(bool fail) : INativeClientRegistry
    {
        static readonly NativeRegistryValue Absent = new(false, RegistryValueKind.None, null);
        internal NativeRegistrySnapshot Current = new(Absent, Absent, Absent);
        public NativeRegistrySnapshot Read() => Current;
        public void Write(ClientVideoSettings settings)
        {
            Current = new(new(true, RegistryValueKind.DWord, settings.Resolution), Absent, Absent);
            if (fail) throw new UnauthorizedAccessException("denied");
        }
        public void Restore(NativeRegistrySnapshot snapshot) => Current = snapshot;
    }

    [Fact]
    public void ClientSettingsStore_keeps_unknown_options_and_restores_a_failed_write()
    {
        var root = Signed.TempRoot();
        Directory.CreateDirectory(Path.Combine(root, "Data", "Sound"));
        string options = Path.Combine(root, "LauncherOption.if"), sound = Path.Combine(root, "Data", "Sound", "Option.ini");
        // Preserve:42 is a key the store does not know; it must survive a save.
        File.WriteAllText(options, "DevModeIndex:5\r\nWindowMode:1\r\nLanguage:0\r\nPreserve:42\r\n");
        File.WriteAllText(sound, "{\"MasterMute\":false,\"MasterVolume\":1,\"ChannelMutes\":[false,false,false]}");
        // The third argument reports the client as not running.
        var store = new ClientSettingsStore(root, Path.Combine(root, "Backup"), new Registry(false), () => false, _ => true);
        store.Save(store.Load(true), new ClientVideoSettings(11, 0, 0, false, true));
        Assert.Contains("Preserve:42", File.ReadAllText(options));
        Assert.Equal(new ClientVideoSettings(11, 0, 0, false, true), store.Load(true).Settings);
        Assert.Contains("\"MasterVolume\":1", File.ReadAllText(sound));

        byte[] optionsBefore = File.ReadAllBytes(options), soundBefore = File.ReadAllBytes(sound);
        var failing = new Registry(true);
        var broken = new ClientSettingsStore(root, Path.Combine(root, "Backup"), failing, () => false, _ => true);
        // After the failing write, both files are byte-for-byte unchanged and the resolution value
        // is absent again.
        Assert.Throws<UnauthorizedAccessException>(() => broken.Save(broken.Load(true), new ClientVideoSettings(3, 1, 0, true, false)));
        Assert.Equal(optionsBefore, File.ReadAllBytes(options));
        Assert.Equal(soundBefore, File.ReadAllBytes(sound));
        Assert.False(failing.Current.Resolution.Exists);
        var running = new ClientSettingsStore(root, Path.Combine(root, "Backup"), new Registry(false), () => true, _ => true);
        // When the client reports as running, the save throws IOException and leaves the files
        // alone.
        Assert.Throws<IOException>(() => running.Save(running.Load(true), new ClientVideoSettings(3, 1, 0, true, false)));
        Assert.Equal(optionsBefore, File.ReadAllBytes(options));
    }

    [Fact]
    public void Titan_settings_keep_unknown_keys_and_zip_entries_stay_in_their_folder()
    {
        // The input has an unknown key and MusicVolume=4 in [Options], a Latin-1 é in [Other], and
        // no [Language] section.
        var original = Encoding.Latin1.GetBytes("[Options]\r\nUnknown=keep\r\nMusicVolume=4\r\n[Other]\r\nName=caf\u00e9\r\n");
        // Arguments follow the GamePreferences constructor order, so volume 8 must replace
        // MusicVolume=4.
        var written = Encoding.Latin1.GetString(Titan.Launcher.GameSettings.Configure(original, new(1920, 1080, 2, "ENG", 2, 3, 8, 6, true, false, true, true)));
        Assert.Contains("Unknown=keep", written);
        Assert.Contains("Name=caf\u00e9", written);
        Assert.Contains("MusicVolume=8", written);
        // The missing [Language] section is appended with its key right after the header.
        Assert.Contains("[Language]\r\nSelected=ENG", written);
        var root = Signed.TempRoot();
        File.WriteAllText(Titan.Launcher.GameSettings.SettingsFile(root), written, Encoding.Latin1);
        // Reading the written file back must give equal preferences.
        Assert.Equal(new Titan.Launcher.GamePreferences(1920, 1080, 2, "ENG", 2, 3, 8, 6, true, false, true, true), Titan.Launcher.GameSettings.Read(root, new()));

        // A valid entry loses its prefix and comes back as a relative path.
        Assert.Equal("Data/main.exe", Titan.Launcher.Installer.ValidateEntry("IXTERIO HARD/Data/main.exe", "IXTERIO HARD/"));
        // Refused entries are parent traversal, a drive path, a wrong prefix, backslash traversal
        // and the bare prefix.
        foreach (var entry in new[] { "IXTERIO HARD/../escape.exe", "IXTERIO HARD/C:/escape.exe", "other/main.exe", "IXTERIO HARD/a\\..\\b", "IXTERIO HARD/" })
            Assert.Throws<InvalidDataException>(() => Titan.Launcher.Installer.ValidateEntry(entry, "IXTERIO HARD/"));
    }

    [Fact]
    public void Only_a_proven_exit_lets_an_update_replace_files()
    {
        var root = Signed.TempRoot();
        // A live process with no readable image blocks the update; an exited one does not.
        Assert.True(InstallationUseGuard.BlocksUpdate(root, new(false, null, true)));
        Assert.False(InstallationUseGuard.BlocksUpdate(root, new(true, null, true)));
        // For the test's own process, ReadImagePath must equal Environment.ProcessPath.
        Assert.Equal(Environment.ProcessPath, InstallationUseGuard.ReadImagePath(Environment.ProcessId));
    }
}
