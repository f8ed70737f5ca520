/*
 * Test fixture that runs the update publisher's server on a loopback port. Each test gets a fresh
 * site folder and client install folder. Start brings the server up and records the manifest URL,
 * and Publish signs a file set into the site. Run drives a ClientUpdater against Root, and Matches
 * compares installed bytes. Reports collects progress for assertions.
 */
using IxteRio.Updater;
using Microsoft.AspNetCore.Builder;
using UpdateServer;

namespace IxteRio.Tests;

/// <summary>
/// A published site served by the stand-in update server on a free loopback port, and an install
/// folder for the client.
/// </summary>
sealed class Lab : IAsyncDisposable
{
    /// <summary>
    /// Site and Root sit in separate new temp folders; the client subfolder itself is not created
    /// here.
    /// </summary>
    internal readonly string Site = Signed.TempRoot(), Root = Path.Combine(Signed.TempRoot(), "client");
    WebApplication? server;
    int published;
    internal Uri Manifest { get; private set; } = null!;

    internal static async Task<Lab> Start()
    {
        var lab = new Lab();
        // Port 0 lets the system choose a free port; the real URL is read from server.Urls only
        // after StartAsync.
        lab.server = Publisher.Serve(lab.Site, "http://127.0.0.1:0");
        await lab.server.StartAsync();
        lab.Manifest = new Uri(lab.server.Urls.First() + "/manifest.json");
        return lab;
    }
    /// <summary>
    /// World.bmd is 200,000 bytes of a repeating pattern, large enough to span chunks and to leave
    /// a remainder after a partial download.
    /// </summary>
    internal static Dictionary<string, byte[]> Client(string main = "main") => new()
    {
        ["StartGame.exe"] = "start"u8.ToArray(),
        ["Main.exe"] = System.Text.Encoding.UTF8.GetBytes(main),
        ["Data/world.bmd"] = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray(),
        ["LauncherOption.if"] = "Resolution:1"u8.ToArray(),
    };
    internal string Publish(long sequence, Dictionary<string, byte[]> files, int? chunkBytes = null, bool pack = false)
    {
        var folder = Signed.TempRoot();
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllBytes(Path.Combine(folder, path), bytes);
        }
        // Version text is "1." plus the sequence. The returned hash names the manifest's signature
        // file, which U2 deletes.
        var hash = Publisher.Publish(folder, Signed.Key.ExportPkcs8PrivateKeyPem(), Site, sequence, "1." + sequence, null, chunkBytes, pack);
        // Static files' validators count whole seconds: each publish here gets a later one.
        File.SetLastWriteTimeUtc(Path.Combine(Site, "manifest.json"), DateTime.UtcNow.AddMinutes(++published));
        return hash;
    }
    /// <summary>
    /// Each call builds a new updater against the same manifest URL and Root, trusting the shared
    /// test key unless another PEM is given.
    /// </summary>
    internal ClientUpdater Updater(string? publicKey = null) => new(Manifest, publicKey ?? Signed.PublicPem, Root);
    internal async Task<UpdateResult> Run(bool repair = false, IProgress<UpdateProgress>? progress = null)
    {
        using var updater = Updater();
        return await updater.RunAsync(progress, repair, CancellationToken.None);
    }
    internal string At(string path) => Path.Combine(Root, path);
    internal void Matches(Dictionary<string, byte[]> files)
    {
        foreach (var (path, bytes) in files) Assert.Equal(bytes, File.ReadAllBytes(At(path)));
    }
    public async ValueTask DisposeAsync() { if (server != null) await server.DisposeAsync(); }
}

/// <summary>
/// Calls back on the reporting thread, in order.
/// </summary>
sealed class Reports(Action<UpdateProgress>? then = null) : IProgress<UpdateProgress>
{
    internal readonly List<UpdateProgress> Seen = [];
    /// <summary>
    /// The lock guards Seen. The callback then runs synchronously on the reporting thread, so it
    /// can act before the updater continues.
    /// </summary>
    public void Report(UpdateProgress value) { lock (Seen) Seen.Add(value); then?.Invoke(value); }
}
