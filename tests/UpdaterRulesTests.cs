/*
 * xUnit tests for the updater's rules: manifest signature checks, relative path validation,
 * rollback of a failed install and compact installs. Releases are built with the Signed helpers,
 * serialized, signed with the test key and then verified or installed. Each failure is matched by
 * its UpdateException Code string.
 */
using IxteRio.Updater;

namespace IxteRio.Tests;

public class UpdaterRulesTests
{
    /// <summary>
    /// StartGame.exe passed with "client" as the third argument; nearly every release here includes
    /// it, and the entrypoint case changes ClientExe away from its path.
    /// </summary>
    static readonly ReleaseFile Start = Signed.File("StartGame.exe", "start"u8.ToArray(), "client");

    /// <summary>
    /// Returns the error code for a release that must be refused, and fails the test if
    /// verification succeeds.
    /// </summary>
    static string Refused(ReleaseManifest release, string? pem = null)
    {
        // The signature is made over these exact bytes, so any refusal comes from the manifest or
        // key and not from tampering.
        var bytes = Signed.Bytes(release);
        return Assert.Throws<UpdateException>(() => Signature.Verify(bytes, Signed.Sign(bytes), pem ?? Signed.PublicPem)).Code;
    }

    [Fact]
    public void Signature_accepts_a_correctly_signed_manifest()
    {
        var bytes = Signed.Bytes(Signed.Release(3, Start));
        var release = Signature.Verify(bytes, Signed.Sign(bytes), Signed.PublicPem);
        Assert.Equal(3, release.Sequence);
        Assert.Equal(Start, release.Files.Single());
    }

    [Fact]
    public void Signature_refuses_tampering_keys_and_inconsistent_manifests()
    {
        var bytes = Signed.Bytes(Signed.Release(1, Start));
        var tampered = Signed.Bytes(Signed.Release(2, Start));
        // The signature covers the sequence 1 bytes but the sequence 2 bytes are checked, so they
        // no longer match.
        Assert.Equal("InvalidSignature", Assert.Throws<UpdateException>(() => Signature.Verify(tampered, Signed.Sign(bytes), Signed.PublicPem)).Code);
        // Verifying with the private key PEM in place of the public key is expected to give
        // InvalidManifest.
        Assert.Equal("InvalidManifest", Refused(Signed.Release(1, Start), Signed.Key.ExportPkcs8PrivateKeyPem()));
        var data = Signed.File("Data/a.bmd", [1, 2]);
        // The two paths differ only in letter case and are expected to count as duplicates.
        Assert.Equal("InvalidManifest", Refused(Signed.Release(1, Start, data, data with { Path = "DATA/A.bmd" })));
        Assert.Equal("InvalidEntrypoint", Refused(Signed.Release(1, Start) with { ClientExe = "Main.exe" }));
        // The chunks span 0 to 10 and 12 to 22, leaving a two-byte gap.
        var chunks = new List<BootstrapChunk> { new(0, 10, Start.Sha256), new(12, 10, Start.Sha256) };
        var package = new BootstrapPackage("zip", 22, Start.Sha256, "objects/" + Start.Sha256, Start.Size, 1, chunks);
        Assert.Equal("InvalidManifest", Refused(Signed.Release(1, Start) with { BootstrapPackage = package }));
    }

    [Theory]
    [InlineData("Data/../StartGame.exe")]
    [InlineData("Data\\Main.exe")]
    [InlineData("Data/con.txt")]
    [InlineData("Com1.log")]
    [InlineData(".ixterio-updater/state.json")]
    public void Paths_refuse_escapes_reserved_names_and_metadata(string path)
    {
        // The cases cover climbing out with "..", a backslash, device names such as con and Com1
        // in any case or with an extension, and the updater's own metadata folder.
        Assert.Equal("InvalidPath", Assert.Throws<UpdateException>(() => Paths.ValidateRelative(path)).Code);
    }

    [Fact]
    public async Task Installer_rolls_back_a_failed_install()
    {
        var root = Paths.Root(Signed.TempRoot());
        byte[] before = "old"u8.ToArray(), after = "new"u8.ToArray(), added = "added"u8.ToArray();
        Directory.CreateDirectory(Path.Combine(root, "Data"));
        File.WriteAllBytes(Path.Combine(root, "Data", "a.txt"), before);
        ReleaseFile changed = Signed.File("Data/a.txt", after), broken = Signed.File("Data/b.txt", added);
        var release = Signed.Release(1, changed, broken, Start);
        var bytes = Signed.Bytes(release);
        Paths.AtomicWrite(ClientUpdater.Blob(root, changed.Sha256), after);
        // This blob's bytes don't match its hash, so the install fails with CacheCorrupt after
        // Data/a.txt may already be replaced.
        Paths.AtomicWrite(ClientUpdater.Blob(root, broken.Sha256), "damaged"u8.ToArray());
        var error = await Assert.ThrowsAsync<UpdateException>(() =>
            Installer.Install(root, release, bytes, Signed.Sign(bytes), Signed.PublicPem, release.Files, CancellationToken.None));
        Assert.Equal("CacheCorrupt", error.Code);
        // The rollback must restore the old bytes, remove the added file and delete the
        // transaction record.
        Assert.Equal(before, File.ReadAllBytes(Path.Combine(root, "Data", "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, "Data", "b.txt")));
        Assert.False(File.Exists(Path.Combine(root, ".ixterio-updater", "transaction.json")));
    }

    [Fact]
    public async Task Compact_install_copies_a_shared_hash_from_the_file_that_took_the_blob()
    {
        var root = Paths.Root(Signed.TempRoot());
        byte[] shared = "shared"u8.ToArray();
        ReleaseFile content = Signed.File("Data/a.bmd", shared), client = Signed.File("StartGame.exe", shared, "client");
        var release = Signed.Release(1, content, client);
        var bytes = Signed.Bytes(release);
        // Only one blob is seeded for the hash both files share. In compact mode StartGame.exe
        // must still get those bytes after Data/a.bmd took the blob.
        Paths.AtomicWrite(ClientUpdater.Blob(root, content.Sha256), shared);
        await Installer.Install(root, release, bytes, Signed.Sign(bytes), Signed.PublicPem, release.Files, CancellationToken.None, compact: true);
        Assert.Equal(shared, File.ReadAllBytes(Path.Combine(root, "StartGame.exe")));
    }
}
