/*
 * End-to-end updater tests. Each starts a Lab, publishes signed releases into its site and runs
 * ClientUpdater against the lab's install folder. It then checks the installed bytes, the result,
 * progress reports or the UpdateException code. Several tests delete or damage site objects to
 * show which source the updater used, or which check refused the release.
 */
using IxteRio.Updater;

namespace IxteRio.Tests;

/// <summary>
/// The updater's jobs through ClientUpdater, as the example joins it, against the stand-in server.
/// </summary>
public class UpdaterJobsTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task U1_installs_a_signed_release(bool bootstrap)
    {
        await using var lab = await Lab.Start();
        var files = Lab.Client();
        // The bootstrap case publishes with 65,536-byte chunks.
        lab.Publish(1, files, bootstrap ? 65536 : null);
        // With a bootstrap package only the ZIP's chunks can supply the files.
        if (bootstrap) foreach (var file in files.Values) File.Delete(Path.Combine(lab.Site, "objects", Paths.Hash(file)));
        var result = await lab.Run();
        Assert.True(result.Ready);
        // ClientPath points at StartGame.exe under Root.
        Assert.Equal(lab.At("StartGame.exe"), result.ClientPath);
        lab.Matches(files);
    }

    [Fact]
    public async Task U2_updates_only_changed_files_then_reuses_the_cached_manifest()
    {
        await using var lab = await Lab.Start();
        lab.Publish(1, Lab.Client());
        await lab.Run();
        var untouched = File.GetLastWriteTimeUtc(lab.At("Data/world.bmd"));
        // Back-dating world.bmd by a day and finding the same time after the update shows the
        // unchanged file was not rewritten.
        File.SetLastWriteTimeUtc(lab.At("Data/world.bmd"), untouched.AddDays(-1));
        var hash = lab.Publish(2, Lab.Client("main 2"));
        Assert.Equal("1.2", (await lab.Run()).Version);
        lab.Matches(Lab.Client("main 2"));
        Assert.Equal(untouched.AddDays(-1), File.GetLastWriteTimeUtc(lab.At("Data/world.bmd")));
        // Unchanged, the manifest answers 304 and its signature is not fetched again.
        File.Delete(Path.Combine(lab.Site, $"manifest.json.{hash}.sig"));
        // The updater must still be ready with the signature file gone.
        Assert.True((await lab.Run()).Ready);
    }

    [Fact]
    public async Task U3_repair_refetches_damaged_and_missing_files()
    {
        await using var lab = await Lab.Start();
        var files = Lab.Client();
        lab.Publish(1, files);
        await lab.Run();
        // One file is damaged and another deleted; repair must restore both and report a
        // FinalVerification phase.
        File.WriteAllText(lab.At("Data/world.bmd"), "damaged");
        File.Delete(lab.At("Main.exe"));
        var reports = new Reports();
        Assert.True((await lab.Run(repair: true, reports)).Ready);
        lab.Matches(files);
        Assert.Contains(reports.Seen, r => r.Phase == "FinalVerification");
    }

    [Fact]
    public async Task U4_check_only_refuses_while_a_newer_release_waits()
    {
        await using var lab = await Lab.Start();
        lab.Publish(1, Lab.Client());
        await lab.Run();
        lab.Publish(2, Lab.Client("main 2"));
        // This is the mode HubWindow uses while a client runs. With release 2 waiting, it must
        // throw ClientInUse and leave release 1 installed.
        var checkOnly = new ClientUpdater(lab.Manifest, Signed.PublicPem, lab.Root) { RequireInstalledRelease = true };
        Assert.Equal("ClientInUse", (await Assert.ThrowsAsync<UpdateException>(() => checkOnly.RunAsync(null, CancellationToken.None))).Code);
        lab.Matches(Lab.Client());
    }

    [Fact]
    public async Task U5_compact_sequential_install_links_identical_files_from_the_pack()
    {
        await using var lab = await Lab.Start();
        var files = Lab.Client();
        // Two paths share identical content.
        files["Data/copy.bmd"] = files["Data/world.bmd"];
        lab.Publish(1, files, pack: true);
        // Removing every object leaves the pack as the only source.
        foreach (var file in files.Values) File.Delete(Path.Combine(lab.Site, "objects", Paths.Hash(file)));
        var compact = new ClientUpdater(lab.Manifest, Signed.PublicPem, lab.Root) { UseCompactInstall = true, UseSequentialInstall = true };
        Assert.True((await compact.RunAsync(null, CancellationToken.None)).Ready);
        lab.Matches(files);
        File.AppendAllText(lab.At("Data/copy.bmd"), "!");
        // Appending to copy.bmd also grows world.bmd, from 200,000 to 200,001 bytes, so the two
        // paths share one file.
        Assert.Equal(files["Data/world.bmd"].Length + 1, new FileInfo(lab.At("Data/world.bmd")).Length);
    }

    [Fact]
    public async Task U6_OpenInstalledLaunch_reopens_only_the_installed_release()
    {
        await using var lab = await Lab.Start();
        lab.Publish(1, Lab.Client());
        var installed = (await lab.Run()).LaunchEvidence!;
        // Reopening by the installed ManifestSha256 gives the same evidence; once release 2 is
        // installed, the old hash gives EvidenceMismatch.
        var opened = await ClientUpdater.OpenInstalledLaunch(lab.Root, Signed.PublicPem, installed.ManifestSha256, CancellationToken.None);
        Assert.Equal(installed, opened.LaunchEvidence);
        lab.Publish(2, Lab.Client("main 2"));
        await lab.Run();
        Assert.Equal("EvidenceMismatch", (await Assert.ThrowsAsync<UpdateException>(() =>
            ClientUpdater.OpenInstalledLaunch(lab.Root, Signed.PublicPem, installed.ManifestSha256, CancellationToken.None))).Code);
    }

    [Fact]
    public async Task A_tampered_object_is_refused()
    {
        await using var lab = await Lab.Start();
        var files = Lab.Client();
        lab.Publish(1, files);
        // The object for Main.exe gets different bytes. The run must fail with HashMismatch, and
        // StartGame.exe must never be written.
        File.WriteAllText(Path.Combine(lab.Site, "objects", Paths.Hash(files["Main.exe"])), "niam");
        Assert.Equal("HashMismatch", (await Assert.ThrowsAsync<UpdateException>(() => lab.Run())).Code);
        Assert.False(File.Exists(lab.At("StartGame.exe")));
    }

    [Fact]
    public async Task An_interrupted_download_resumes_with_Range()
    {
        await using var lab = await Lab.Start();
        var files = Lab.Client();
        lab.Publish(1, files);
        var world = files["Data/world.bmd"];
        var part = Path.Combine(lab.Root, ".ixterio-updater", "cache", Paths.Hash(world) + ".part");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        // A .part holding the first 150,000 bytes is placed in the cache. The files total 5 + 4 +
        // 200,000 + 12 = 200,021 bytes, so only 50,021 must be downloaded.
        File.WriteAllBytes(part, world[..150_000]);
        var reports = new Reports();
        await lab.Run(progress: reports);
        lab.Matches(files);
        Assert.Equal(files.Values.Sum(f => f.Length) - 150_000, reports.Seen[^1].DownloadedBytes);
    }

    [Fact]
    public async Task Older_or_reused_sequences_and_a_changed_trust_root_are_refused()
    {
        await using var lab = await Lab.Start();
        lab.Publish(2, Lab.Client());
        await lab.Run();
        // After sequence 2 is installed, a lower sequence and a re-used sequence with new content
        // are both refused as ReleaseRollback.
        lab.Publish(1, Lab.Client("older"));
        Assert.Equal("ReleaseRollback", (await Assert.ThrowsAsync<UpdateException>(() => lab.Run())).Code);
        lab.Publish(2, Lab.Client("reused"));
        Assert.Equal("ReleaseRollback", (await Assert.ThrowsAsync<UpdateException>(() => lab.Run())).Code);
        using var other = System.Security.Cryptography.RSA.Create(2048);
        // An updater trusting a different key is refused with TrustRootChanged.
        using var updater = lab.Updater(other.ExportSubjectPublicKeyInfoPem());
        Assert.Equal("TrustRootChanged", (await Assert.ThrowsAsync<UpdateException>(() => updater.RunAsync(null, CancellationToken.None))).Code);
        // An http manifest URL is refused when the updater is constructed.
        Assert.Equal("HttpsRequired", Assert.Throws<UpdateException>(() => new ClientUpdater(new Uri("http://updates.example/manifest.json"), Signed.PublicPem, lab.Root)).Code);
        // After all these refusals the install must still hold the first release's bytes.
        lab.Matches(Lab.Client());
    }

    [Fact]
    public async Task An_install_cancelled_midway_rolls_back_and_the_next_run_completes()
    {
        await using var lab = await Lab.Start();
        lab.Publish(1, Lab.Client());
        await lab.Run();
        var next = Lab.Client("main 2");
        // Reversing world.bmd makes a second file differ, so the install has more than one file to
        // replace.
        next["Data/world.bmd"] = [.. next["Data/world.bmd"].Reverse()];
        // Sequence 3 skips 2, which the updater accepts.
        lab.Publish(3, next);
        using var cancel = new CancellationTokenSource();
        // Reports calls back synchronously, so cancelling on the first completed install file
        // stops the run midway.
        var reports = new Reports(r => { if (r is { Phase: "Installing", CompletedFiles: 1 }) cancel.Cancel(); });
        using (var updater = lab.Updater())
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.RunAsync(reports, false, cancel.Token));
        lab.Matches(Lab.Client());
        // After rollback, no transaction.json remains, and the next run installs version 1.3.
        Assert.False(File.Exists(Path.Combine(lab.Root, ".ixterio-updater", "transaction.json")));
        Assert.Equal("1.3", (await lab.Run()).Version);
        lab.Matches(next);
    }
}
