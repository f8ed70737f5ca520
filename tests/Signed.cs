/*
 * Shared signing helpers for tests. One 2048-bit RSA key per run signs data with SHA-256 and PSS
 * padding, and its public PEM is what updaters are told to trust. File builds a manifest entry
 * addressed by content hash under objects/, and TempRoot returns a new temporary folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IxteRio.Updater;

namespace IxteRio.Tests;

/// <summary>
/// Makes signed manifests with a key of the test's own, as the publisher would.
/// </summary>
static class Signed
{
    internal static readonly RSA Key = RSA.Create(2048);
    internal static readonly string PublicPem = Key.ExportSubjectPublicKeyInfoPem();
    internal static ReleaseFile File(string path, byte[] bytes, string kind = "content")
    {
        var hash = Paths.Hash(bytes);
        return new(path, bytes.Length, hash, "objects/" + hash, kind);
    }
    internal static ReleaseManifest Release(long sequence, params ReleaseFile[] files) =>
        new(1, "1." + sequence, sequence, "StartGame.exe", null!, files.ToList());
    internal static byte[] Bytes(ReleaseManifest release) => JsonSerializer.SerializeToUtf8Bytes(release, Wire.Json);
    internal static byte[] Sign(byte[] bytes) => Key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    internal static string TempRoot() => Directory.CreateTempSubdirectory("ixterio-").FullName;
}
