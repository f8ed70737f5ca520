// Stand-in for the IXTERIO update server, which can't be had here. It publishes a signed release
// from a folder of client files and serves the published site on loopback through ASP.NET Core's
// static files (Range, If-Range, ETag/If-None-Match, Last-Modified, HEAD).
//   publish <client folder> <private key PEM> <site folder> <sequence> <version> [--helper <path>] [--bootstrap [chunk bytes]] [--pack]
//   serve <site folder> <url>
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using IxteRio.Updater;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace UpdateServer;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args is ["publish", var client, var key, var site, var sequence, var version, ..])
        {
            var options = args[6..];
            int at = Array.IndexOf(options, "--helper"), zip = Array.IndexOf(options, "--bootstrap");
            int? chunk = zip < 0 ? null : zip + 1 < options.Length && int.TryParse(options[zip + 1], out var size) ? size : 1 << 20;
            var hash = Publisher.Publish(client, File.ReadAllText(key), site, long.Parse(sequence), version,
                at < 0 ? null : options[at + 1], chunk, options.Contains("--pack"));
            Console.WriteLine($"published {version} (sequence {sequence}) manifest {hash}");
            return 0;
        }
        if (args is ["serve", var root, var url])
        {
            var app = Publisher.Serve(root, url);
            Console.WriteLine($"serving {Path.GetFullPath(root)} at {url}manifest.json");
            app.Run();
            return 0;
        }
        Console.Error.WriteLine("usage: publish <client> <key.pem> <site> <sequence> <version> [--helper path] [--bootstrap [chunk]] [--pack] | serve <site> <url>");
        return 2;
    }
}

public static class Publisher
{
    /// <summary>
    /// Writes objects/&lt;sha256&gt;, the camelCase manifest.json and manifest.json.&lt;hash&gt;.sig, and
    /// when asked the bootstrap ZIP (as an object, with its chunk list) and install/&lt;hash&gt;.pack.
    /// Returns the manifest's hash.
    /// </summary>
    public static string Publish(string client, string privateKeyPem, string site, long sequence, string version,
        string? helper = null, int? chunkBytes = null, bool pack = false)
    {
        client = Path.GetFullPath(client);
        Directory.CreateDirectory(Path.Combine(site, "objects"));
        var files = new List<ReleaseFile>();
        foreach (var full in Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var path = Path.GetRelativePath(client, full).Replace('\\', '/');
            var kind = path == "StartGame.exe" ? "client" : path == helper ? "helper" : Preferences.Allowed(path) ? "preferences" : "content";
            files.Add(Store(site, File.ReadAllBytes(full), path, kind));
        }
        BootstrapPackage? package = null;
        if (chunkBytes is { } size)
        {
            var inZip = files.Where(ClientUpdater.InBootstrap).ToList();
            using var buffer = new MemoryStream();
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (var file in inZip)
                    using (var entry = archive.CreateEntry(file.Path).Open())
                        entry.Write(File.ReadAllBytes(Path.Combine(client, file.Path)));
            var bytes = buffer.ToArray();
            var chunks = new List<BootstrapChunk>();
            for (var offset = 0; offset < bytes.Length; offset += size)
            {
                var length = Math.Min(size, bytes.Length - offset);
                chunks.Add(new(offset, length, Paths.Hash(bytes.AsSpan(offset, length).ToArray())));
            }
            var stored = Store(site, bytes, "", "content");
            package = new("zip", bytes.Length, stored.Sha256, stored.Object, inZip.Sum(f => f.Size), inZip.Count, chunks);
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new ReleaseManifest(1, version, sequence, "StartGame.exe", helper!, files, package), Wire.Json);
        var hash = Paths.Hash(manifest);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        File.WriteAllBytes(Path.Combine(site, $"manifest.json.{hash}.sig"), rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        File.WriteAllBytes(Path.Combine(site, "manifest.json"), manifest);
        if (pack)
        {
            Directory.CreateDirectory(Path.Combine(site, "install"));
            using var output = File.Create(Path.Combine(site, "install", hash + ".pack"));
            foreach (var file in CompactFiles.InstallOrder(files).DistinctBy(f => f.Sha256))
                output.Write(File.ReadAllBytes(Path.Combine(site, file.Object)));
        }
        return hash;
    }

    static ReleaseFile Store(string site, byte[] bytes, string path, string kind)
    {
        var hash = Paths.Hash(bytes);
        File.WriteAllBytes(Path.Combine(site, "objects", hash), bytes);
        return new(path, bytes.Length, hash, "objects/" + hash, kind);
    }

    public static WebApplication Serve(string site, string url)
    {
        var app = WebApplication.Create();
        app.Urls.Add(url);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(site)),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        });
        return app;
    }
}
