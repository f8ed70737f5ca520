/*
 * Detects a portable full-client bundle extracted in a folder, verifies it, and derives launcher
 * preferences from it. Resolve reads a marker file and a state file that names a manifest by its
 * SHA-256. It checks that manifest's hash and its RSA-PSS signature against a PEM public key, then
 * hashes four start-up files against their manifest entries. Each explicit check throws
 * IOException with a message for the user. File reads go through Read, which first walks the path
 * for reparse points and caps the size. PortableBundleTests builds such a bundle in a scratch
 * folder and exercises resolution, relocation, preference migration and tampering.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaldemex;

/// <summary>
/// Root is the bundle folder and GameRoot its LEGEND subfolder. Preferences is the bundle-local
/// preferences file path, which need not exist yet.
/// </summary>
internal sealed record PortableContext(string Root,string GameRoot,string Preferences);

internal static class PortableBundle
{
    /// <summary>
    /// Lazy runs resolution at most once per process and caches the result, or the exception it
    /// threw. It looks for the bundle in the launcher's own base directory.
    /// </summary>
    private static readonly Lazy<PortableContext?> current=new Lazy<PortableContext?>(()=>Resolve(AppContext.BaseDirectory,HubFiles.Resource("ixterio.pem")));
    /// <summary>
    /// Editions without "ixterio" get null without touching the disk.
    /// </summary>
    internal static PortableContext? Current=>LauncherEdition.Allows("ixterio")?current.Value:null;

    /// <summary>
    /// Reads a whole file after the reparse-point walk and refuses files longer than maximum bytes.
    /// Because every maximum passed is far below int.MaxValue, the checked cast cannot overflow.
    /// </summary>
    private static byte[] Read(string path,int maximum)
    {
        Safe(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(stream.Length>maximum)throw new IOException("Arquivo do pacote completo inválido.");var data=new byte[checked((int)stream.Length)];stream.ReadExactly(data);return data;
    }
    /// <summary>
    /// Walks from the full path up to the drive root and throws if any existing component is a
    /// reparse point, such as a symbolic link or junction. Components that do not exist are
    /// skipped, so a file still to be created can be checked.
    /// </summary>
    private static void Safe(string path)
    {
        for(string? current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))
        if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Extraia o pacote em uma pasta local, sem redirecionamento.");
    }

    internal static PortableContext? Resolve(string folder,string publicKey)
    {
        string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // Without the marker this is a normal install and null is returned before any other check.
        // Only folders that hold a marker can fail the checks below.
        if(!File.Exists(Path.Combine(root,".ixterio-bundle.json")))return null;
        // Paths that are not fully qualified, and UNC paths starting with two backslashes, are
        // refused.
        if(!Path.IsPathFullyQualified(root)||root.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException("Extraia o pacote em um disco local.");
        // The marker is capped at 4 KB and must name schema 1, the full-client product and the
        // LEGEND game directory.
        using(var marker=JsonDocument.Parse(Read(Path.Combine(root,".ixterio-bundle.json"),4096)))if(marker.RootElement.GetProperty("schema").GetInt32()!=1||marker.RootElement.GetProperty("product").GetString()!="ixterio-full-client"||marker.RootElement.GetProperty("gameDirectory").GetString()!="LEGEND")throw new IOException("Pacote completo inválido. Extraia novamente o ZIP oficial.");
        string game=Path.Combine(root,"LEGEND"),updater=Path.Combine(game,".ixterio-updater");
        using(var state=JsonDocument.Parse(Read(Path.Combine(updater,"state.json"),4096)))
        {
            string digest=state.RootElement.GetProperty("manifestSha256").GetString()??"";
            // The digest must be exactly 64 lowercase hex characters. It becomes part of file
            // names below, so anything else, path separators included, is refused before use.
            if(digest.Length!=64||!digest.All(c=>(c is>='0'and<='9')||(c is>='a'and<='f')))throw new IOException("Índice do pacote inválido.");
            // The manifest is capped at 16 MiB and the signature at 1 KB. Both are found by the
            // digest taken from state.json.
            var manifestBytes=Read(Path.Combine(updater,"releases",digest+".json"),16*1024*1024);var signature=Read(Path.Combine(updater,"releases",digest+".sig"),1024);
            // The lowercase hex SHA-256 of the manifest bytes must equal the digest, which ties
            // state.json to exactly this manifest.
            if(Convert.ToHexStringLower(SHA256.HashData(manifestBytes))!=digest)throw new IOException("Índice do pacote incompleto.");
            // The key must be at least 2048 bits. The signature is RSA-PSS over SHA-256 of the raw
            // manifest bytes and is verified before the manifest is parsed.
            using(var key=RSA.Create()){key.ImportFromPem(publicKey);if(key.KeySize<2048||!key.VerifyData(manifestBytes,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new IOException("Assinatura do pacote completo não confere.");}
            using(var manifest=JsonDocument.Parse(manifestBytes))
            {
                var manifestRoot=manifest.RootElement;
                // sequence and version must match between the signed manifest and state.json, so
                // state.json cannot report a version other than the one signed.
                if(manifestRoot.GetProperty("schema").GetInt32()!=1||manifestRoot.GetProperty("sequence").GetInt64()!=state.RootElement.GetProperty("sequence").GetInt64()||manifestRoot.GetProperty("version").GetString()!=state.RootElement.GetProperty("version").GetString()||manifestRoot.GetProperty("clientExe").GetString()!="StartGame.exe")throw new IOException("Versão do pacote completo divergente.");
                foreach(string required in new string[]{"StartGame.exe","Main.exe","Main.dll","main.devs"})
                {
                    // Each required path must appear exactly once in files; a missing or
                    // duplicated entry fails.
                    var entry=manifestRoot.GetProperty("files").EnumerateArray().Where(f=>f.GetProperty("path").GetString()==required).ToArray();
                    if(entry.Length!=1)throw new IOException("Pacote completo sem os arquivos de início.");
                    string path=Path.Combine(game,required);Safe(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
                    // Size is compared first, then the open stream is hashed. A file changed after
                    // extraction fails here.
                    if(stream.Length!=entry[0].GetProperty("size").GetInt64()||Convert.ToHexStringLower(SHA256.HashData(stream))!=entry[0].GetProperty("sha256").GetString())throw new IOException("Extraia todos os arquivos do cliente antes de abrir o launcher.");
                }
            }
        }
        // The preferences file sits in the bundle root and is checked for reparse points even
        // before it exists.
        string preferences=Path.Combine(root,".ixterio-bundle-preferences.json");Safe(preferences);
        return new PortableContext(root,game,preferences);
    }

    internal static HubPreferences Preferences(PortableContext bundle)
    {
        // A missing file, or JSON null, yields default preferences. The file is capped at 64 KB.
        var saved=File.Exists(bundle.Preferences)?JsonSerializer.Deserialize<HubPreferences>(Read(bundle.Preferences,64*1024),HubFiles.Json)??new():new();
        // A stored root that differs from the current LEGEND folder, as after moving the bundle,
        // clears IxteRioConfigured while other saved settings are kept.
        if(!string.Equals(Path.GetFullPath(saved.IxteRioRoot),bundle.GameRoot,StringComparison.OrdinalIgnoreCase))saved.IxteRioConfigured=false;
        // Root and selection are always forced to this bundle's game, whatever was saved.
        saved.IxteRioRoot=bundle.GameRoot;saved.Selected="ixterio";return saved;
    }
}

internal static class PortableBundleTests
{
    /// <summary>
    /// Runs against a scratch folder, created if missing, and returns the number of passed checks.
    /// It throws on the first failure and moves the folder away and back during the run.
    /// </summary>
    internal static int Run(string root)
    {
        int checks=0;void Check(bool ok){if(!ok)throw new Exception("Pacote completo: teste essencial falhou.");checks++;}
        Directory.CreateDirectory(root);
        using(var rsa=RSA.Create(2048))
        {
            // Before the marker is written, Resolve must return null.
            string publicPem=rsa.ExportSubjectPublicKeyInfoPem();Check(PortableBundle.Resolve(root,publicPem)==null);
            File.WriteAllText(Path.Combine(root,".ixterio-bundle.json"),"{\"schema\":1,\"product\":\"ixterio-full-client\",\"gameDirectory\":\"LEGEND\"}");
            string game=Path.Combine(root,"LEGEND"),updater=Path.Combine(game,".ixterio-updater");Directory.CreateDirectory(Path.Combine(updater,"releases"));
            var files=new List<object>();
            // Each start-up file gets distinct content and a manifest entry with its real size and
            // lowercase SHA-256, the values Resolve recomputes.
            foreach(string name in new[]{"StartGame.exe","Main.exe","Main.dll","main.devs"}){var content=System.Text.Encoding.UTF8.GetBytes("controlled fixture "+name);File.WriteAllBytes(Path.Combine(game,name),content);files.Add(new{path=name,size=content.Length,sha256=Convert.ToHexStringLower(SHA256.HashData(content))});}
            var manifestBytes=JsonSerializer.SerializeToUtf8Bytes(new{schema=1,version="fixture23",sequence=27,clientExe="StartGame.exe",files});
            string digest=Convert.ToHexStringLower(SHA256.HashData(manifestBytes));File.WriteAllBytes(Path.Combine(updater,"releases",digest+".json"),manifestBytes);
            // Signed with the same 2048-bit key and PSS padding that Resolve verifies.
            File.WriteAllBytes(Path.Combine(updater,"releases",digest+".sig"),rsa.SignData(manifestBytes,HashAlgorithmName.SHA256,RSASignaturePadding.Pss));
            // state.json repeats the manifest's sequence 27 and version fixture23, so the
            // divergence check passes.
            File.WriteAllText(Path.Combine(updater,"state.json"),JsonSerializer.Serialize(new{sequence=27,version="fixture23",manifestSha256=digest}));
            var first=PortableBundle.Resolve(root,publicPem)!;Check(first.GameRoot==game);
            var preferences=PortableBundle.Preferences(first);Check(preferences.IxteRioRoot==game&&!preferences.IxteRioConfigured&&preferences.Selected=="ixterio");
            Check(first.Preferences.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));
            // Movimento do pacote inteiro: a resolução pertence ao app atual; a caixa segue o movimento.
            string moved=root+"-moved";Directory.Move(root,moved);var second=PortableBundle.Resolve(moved,publicPem)!;Check(second.GameRoot==Path.Combine(moved,"LEGEND"));
            // Preferences saved with the pre-move root and IxteRioConfigured true must come back
            // unconfigured and pointing at the new root, with TitanRoot untouched.
            var migrated=new HubPreferences{IxteRioRoot=game,IxteRioConfigured=true,TitanRoot="preserve-other-game"};File.WriteAllText(second.Preferences,JsonSerializer.Serialize(migrated,HubFiles.Json));
            preferences=PortableBundle.Preferences(second);Check(preferences.IxteRioRoot==second.GameRoot&&!preferences.IxteRioConfigured&&preferences.TitanRoot=="preserve-other-game");
            // Corrupção derruba a confiança; restauração volta a ser válida.
            string target=Path.Combine(second.GameRoot,"main.devs");var original=File.ReadAllBytes(target);File.WriteAllText(target,"changed");bool rejected=false;
            try{PortableBundle.Resolve(moved,publicPem);}catch(IOException){rejected=true;}Check(rejected);File.WriteAllBytes(target,original);
            // Flipping the lowest bit of the first signature byte is enough to make verification
            // fail.
            string signature=Path.Combine(second.GameRoot,".ixterio-updater","releases",digest+".sig");var good=File.ReadAllBytes(signature);var bad=(byte[])good.Clone();bad[0]^=1;File.WriteAllBytes(signature,bad);
            rejected=false;try{PortableBundle.Resolve(moved,publicPem);}catch(IOException){rejected=true;}Check(rejected);File.WriteAllBytes(signature,good);
            // Moving the folder back restores the caller's root path. A failed check throws before
            // this point and leaves the folder under the moved name.
            Directory.Move(moved,root);return checks;
        }
    }
}
