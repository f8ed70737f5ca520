/*
 * Brings a client installation up to a signed remote release. A run first takes an exclusive lock
 * file and pins the public key on first use. It then fetches and verifies the manifest (reusing a
 * cached copy when the server reports no change) and refuses rollbacks. Next it works out which
 * files are missing or stale and gathers their bytes into a cache of blobs named by SHA-256, using
 * a ZIP bootstrap, a streamed pack or per-file ranged downloads. Installer installs them, or a
 * helper process is armed when the running launcher itself must change. State is committed last.
 * All HTTP goes through SendNetwork and ReadNetwork, whose idle timeouts and transient errors
 * become NetworkInterrupted and are retried by WaitRetry. The counters _downloaded, _total,
 * _complete and _files are shared across parallel tasks and feed each Report.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Net;
using System.Text.Json;

namespace IxteRio.Updater;

/// <summary>
/// An instance owns its HttpClient and semaphore until Dispose. Runs on one instance are serialized
/// through _gate, and every run resets the progress counters and the prepared set before it does
/// any work.
/// </summary>
public sealed class ClientUpdater : IDisposable
{
    /// <summary>
    /// Besides the manifest itself, this URI is the base for file object URIs, the signature URL
    /// and the sequential install pack.
    /// </summary>
    private readonly Uri _manifestUri;
    /// <summary>
    /// PEM text of the release key. It verifies every manifest and is pinned against the
    /// trust-root.pem kept in the metadata folder.
    /// </summary>
    private readonly string _publicKey;
    private readonly string _root;
    private readonly HttpClient _http;
    /// <summary>
    /// Admits one RunAsync at a time per instance; a second caller waits, and can cancel while
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1,1);
    /// <summary>
    /// Serializes calls into the caller's IProgress so snapshots from parallel download tasks and
    /// from the helper poll loop are reported one at a time.
    /// </summary>
    private readonly object _progressGate = new();
    /// <summary>
    /// Hashes whose blobs are known good in this run; the byte values carry no meaning.
    /// BootstrapArchive and the pre-download scan fill it so the parallel download loop can skip
    /// those hashes.
    /// </summary>
    private readonly ConcurrentDictionary<string,byte> _prepared=new();
    /// <summary>
    /// _downloaded counts bytes received. _total counts bytes still expected and grows when a
    /// partial file has to be discarded. _complete and _files are done and total file counts.
    /// Parallel tasks update them with Interlocked; sequential phases assign them directly.
    /// </summary>
    private IProgress<UpdateProgress>? _progress; private long _downloaded,_total; private int _complete,_files,_activeDownloads;
    /// <summary>
    /// WaitRetry throws once an operation fails on its sixth attempt, so each network operation
    /// gets at most six tries.
    /// </summary>
    private const int MaximumNetworkAttempts=6;
    /// <summary>
    /// Applies to each send and to each individual read, not to a whole transfer; a slow but steady
    /// download never hits it.
    /// </summary>
    private static readonly TimeSpan NetworkIdleLimit=TimeSpan.FromSeconds(30);
    /// <summary>
    /// Check-only mode: the run refuses to install anything and throws ClientInUse when an update
    /// or an unfinished transaction exists. It also skips Installer.Recover.
    /// </summary>
    public bool RequireInstalledRelease { get; init; }
    /// <summary>
    /// On a fresh install, lets existing files be accepted by hash, and lets CompactInstall take
    /// over when the volume supports it.
    /// </summary>
    public bool UseCompactInstall { get; init; }
    /// <summary>
    /// Within CompactInstall, first tries to stream blobs from one pack file and falls back to
    /// per-file downloads.
    /// </summary>
    public bool UseSequentialInstall { get; init; }
    internal int ActiveDownloads => Volatile.Read(ref _activeDownloads);
    /// <summary>
    /// These three kinds are the ones carried inside the bootstrap ZIP; launcher and helper files
    /// are always fetched separately.
    /// </summary>
    internal static bool InBootstrap(ReleaseFile file)=>file.Kind is "content" or "client" or "preferences";
    /// <summary>
    /// Fresh-install path. It downloads the whole client as one ZIP, fetching the ZIP's chunks in
    /// parallel and assembling them into one blob. ExtractBootstrap then turns the needed entries
    /// into individual blobs.
    /// </summary>
    private async Task BootstrapArchive(ReleaseManifest release,IReadOnlyList<ReleaseFile> needed,CancellationToken ct){
        var package=release.BootstrapPackage!;
        var archiveFile=new ReleaseFile("IXTERIO-Client.zip",package.Size,package.Sha256,package.Object,"content");
        var blob=Blob(_root,package.Sha256);
        var part=Meta("cache/"+package.Sha256+".part");
        // Counts as present only when the archive blob already has the exact package length;
        // otherwise space for chunks plus the assembled copy must be reserved.
        var localArchive=File.Exists(blob)&&new FileInfo(blob).Length==package.Size?package.Size:0;
        // Sums sizes once per distinct hash whose blob is absent or the wrong length; checked
        // makes an overflowing total throw instead of wrapping.
        long requiredTransient=0;foreach(var file in needed.DistinctBy(f=>f.Sha256)){var blobFile=Blob(_root,file.Sha256);if(!File.Exists(blobFile)||new FileInfo(blobFile).Length!=file.Size)requiredTransient=checked(requiredTransient+file.Size);}
        long installedWeight=needed.Sum(f=>f.Size);
        // Worst case for replacement: the current size of every existing non-preference file that
        // will be overwritten.
        long replacementWorst=needed.Where(f=>!Preferences.Is(f)&&File.Exists(Paths.At(_root,f.Path))).Sum(f=>new FileInfo(Paths.At(_root,f.Path)).Length);
        // Example: a 1 GB package not yet local reserves 2 GB for chunks plus the assembled
        // archive. Missing extracted blobs, the installed size, the replaced files and a 64 MiB
        // margin are added on top.
        long required=checked((localArchive==0?2L*package.Size:0)+requiredTransient+installedWeight+
            replacementWorst+64L*1024*1024);
        // When the drive reports not ready, the space check is skipped rather than failing.
        var volume=new DriveInfo(Path.GetPathRoot(_root)!);if(volume.IsReady&&volume.AvailableFreeSpace<required)throw new UpdateException("NotEnoughSpace","Espaco insuficiente para baixar, extrair e instalar o cliente completo.");
        _total=0;
        if(localArchive==0){
            // Chunks sharing a hash are fetched once, but assembly below walks every chunk in
            // order, so a repeated chunk is copied at each of its positions.
            var uniqueChunks=package.Chunks.DistinctBy(c=>c.Sha256).ToArray();
            foreach(var chunk in uniqueChunks){
                var chunkBlob=Blob(_root,chunk.Sha256);
                var chunkPart=Meta("cache/"+chunk.Sha256+".part");
                // Only bytes still missing count: chunk size minus any partial length, capped at
                // the chunk size. An 8 MB chunk with a 3 MB .part adds 5 MB.
                if(!File.Exists(chunkBlob)||new FileInfo(chunkBlob).Length!=chunk.Size)
                    _total=checked(_total+chunk.Size-(File.Exists(chunkPart)?Math.Min(new FileInfo(chunkPart).Length,chunk.Size):0));
            }
            Report("DownloadingPackage",archiveFile.Path);
            // Four chunks at a time. Each call passes the chunk's offset within the package and
            // the package size, so Download requests exactly that byte span of package.Object and
            // stores it under the chunk's hash.
            await Parallel.ForEachAsync(uniqueChunks,new ParallelOptions{MaxDegreeOfParallelism=4,CancellationToken=ct},async(chunk,token)=>{
                Interlocked.Increment(ref _activeDownloads);
                // The file name here is only what progress reports show; the blob location comes
                // from the chunk hash.
                try{var chunkFile=new ReleaseFile("IXTERIO-Client.zip",chunk.Size,chunk.Sha256,package.Object,"content");await Download(chunkFile,token,"DownloadingPackage","VerifyingPackage",chunk.Offset,package.Size);}
                finally{Interlocked.Decrement(ref _activeDownloads);}
            });
            // Skips assembly when a full-length archive blob already exists, for example after an
            // interrupted earlier run.
            if(!File.Exists(blob)||new FileInfo(blob).Length!=package.Size){
                // Each chunk blob is copied through Installer.CopyChecked with its expected size
                // and hash and flushed to disk before the next, so the .part holds verified data
                // in package order.
                Paths.MakeParent(part);await using(var target=new FileStream(part,FileMode.Create,FileAccess.Write,FileShare.None,131072,FileOptions.Asynchronous))
                    foreach(var chunk in package.Chunks){ct.ThrowIfCancellationRequested();await Installer.CopyChecked(Blob(_root,chunk.Sha256),target,chunk.Size,chunk.Sha256,ct);await target.FlushAsync(ct);target.Flush(true);}
                // A length mismatch here means the chunk sizes do not add up to the package size.
                if(new FileInfo(part).Length!=package.Size)throw new UpdateException("ArchiveCorrupt","O pacote montado esta incompleto.");
                // The assembled file replaces any stale archive blob of the same hash.
                Paths.CheckAncestry(blob);File.Move(part,blob,true);
            }
        }
        // Hands the chunk hashes to CommittedCache.RemoveHashes once the archive exists. The
        // package's own hash is filtered out because extraction still reads that blob.
        CommittedCache.RemoveHashes(_root,package.Chunks.Select(c=>c.Sha256).Where(h=>h!=package.Sha256));
        Report("ExtractingPackage",archiveFile.Path);
        // Files that were not needed already count as done, so progress reads alreadyPresent plus
        // the number extracted so far.
        int alreadyPresent=release.Files.Count-needed.Count;
        await ExtractBootstrap(_root,release,needed,(count,path)=>{
            _complete=alreadyPresent+count;Report("ExtractingPackage",path);
        },ct);
        // Only bootstrap kinds are marked; launcher and helper files in needed still go through
        // the regular download loop.
        foreach(var file in needed.Where(InBootstrap))_prepared.TryAdd(file.Sha256,0);
        // Resets the count because the download loop in RunCore adds each group's file count
        // again, including hashes marked prepared here.
        _complete=alreadyPresent;
    }
    /// <summary>
    /// Works in two passes. The first checks every ZIP entry against the manifest without
    /// extracting anything. The second extracts only the requested entries, each into a verified
    /// blob. Any ZIP decoding error surfaces as InvalidArchive.
    /// </summary>
    internal static async Task ExtractBootstrap(string root,ReleaseManifest release,IReadOnlyList<ReleaseFile> needed,
        Action<int,string>? progress,CancellationToken ct){
        var package=release.BootstrapPackage??throw new UpdateException("InvalidArchive","Pacote inicial ausente.");
        var blob=Blob(root,package.Sha256);
        Paths.CheckAncestry(blob);
        await using var archiveStream=new FileStream(blob,FileMode.Open,FileAccess.Read,FileShare.Read,131072,FileOptions.SequentialScan|FileOptions.Asynchronous);
        // The archive blob is only length-checked here; each extracted file is hash-checked below.
        if(archiveStream.Length!=package.Size)throw new UpdateException("ArchiveCorrupt","O pacote completo esta incompleto.");
        try{
            // leaveOpen is true because the FileStream has its own using and is disposed after the
            // ZipArchive.
            using var zip=new ZipArchive(archiveStream,ZipArchiveMode.Read,true);
            // Keys use ordinal comparison, while seen is case-insensitive, so two entries
            // differing only in letter case count as a duplicate and are rejected.
            var expected=release.Files.Where(InBootstrap).ToDictionary(f=>f.Path,StringComparer.Ordinal);
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The entry count must match exactly, so an extra entry is rejected even when it would
            // never be requested.
            if(zip.Entries.Count!=package.FileCount)throw new UpdateException("InvalidArchive","Quantidade de arquivos do pacote divergente.");
            long total=0;
            foreach(var entry in zip.Entries){
                ct.ThrowIfCancellationRequested();Paths.ValidateRelative(entry.FullName);
                // For archives made on Unix, the high 16 bits hold the file mode; the 0xF000 mask
                // isolates the type, 0x8000 is a regular file and 0 means no type was recorded.
                var unixType=(entry.ExternalAttributes>>16)&0xF000;
                // An entry must be new, listed in the manifest, have the exact listed size and a
                // compressed size within the package. Bits 0x10 and 0x400 are the Windows
                // directory and reparse-point attributes, which are refused.
                if(!seen.Add(entry.FullName)||!expected.TryGetValue(entry.FullName,out var file)||entry.Length!=file.Size||
                   entry.CompressedLength<0||entry.CompressedLength>package.Size||
                   (unixType!=0&&unixType!=0x8000)||
                   (entry.ExternalAttributes&0x410)!=0)throw new UpdateException("InvalidArchive","Entrada do pacote nao corresponde ao manifesto.");
                // checked makes an overflowing sum throw instead of wrapping.
                total=checked(total+entry.Length);
            }
            // seen holds only manifest paths, so equal counts mean every expected file appeared
            // exactly once.
            if(total!=package.ExpandedSize||seen.Count!=expected.Count)throw new UpdateException("InvalidArchive","Tamanho extraido do pacote divergente.");
            var requested=needed.Where(InBootstrap).Select(f=>f.Path).ToHashSet(StringComparer.Ordinal);
            int complete=0;
            foreach(var entry in zip.Entries){
                ct.ThrowIfCancellationRequested();
                if(!requested.Contains(entry.FullName))continue;
                var file=expected[entry.FullName];var blobFile=Blob(root,file.Sha256);
                // A blob already present with the right size and hash is not extracted again but
                // still advances progress.
                if(File.Exists(blobFile)&&new FileInfo(blobFile).Length==file.Size&&await Paths.HashFile(blobFile,ct)==file.Sha256){
                    progress?.Invoke(++complete,file.Path);continue;
                }
                // A fresh GUID per entry keeps concurrent or leftover temp files from colliding;
                // CreateNew below relies on that.
                var temp=Paths.At(root,".ixterio-updater/cache/extract-"+Guid.NewGuid().ToString("N")+".tmp",true);
                Paths.MakeParent(temp);
                try{
                    using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                    {await using var source=entry.Open();await using var target=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072,FileOptions.Asynchronous);
                        var buffer=new byte[128*1024];long size=0;int read;
                        // Size is enforced while streaming, so an entry that decompresses larger
                        // than declared stops at the first excess byte.
                        while((read=await source.ReadAsync(buffer,ct))!=0){size+=read;if(size>file.Size)throw new UpdateException("ArchiveCorrupt","Arquivo extraido maior que o esperado.");hash.AppendData(buffer,0,read);await target.WriteAsync(buffer.AsMemory(0,read),ct);}
                        // Flush(true) pushes the data to disk before the rename makes it visible
                        // as a blob.
                        await target.FlushAsync(ct);target.Flush(true);
                        // Hashes are compared as lowercase hex, the same form the manifest uses
                        // elsewhere in this code.
                        if(size!=file.Size||Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()!=file.Sha256)throw new UpdateException("ArchiveCorrupt","Arquivo extraido nao passou na verificacao.");
                    }
                    // Cancellation is checked once more so a cancelled run does not publish a blob
                    // after its final check.
                    ct.ThrowIfCancellationRequested();Paths.CheckAncestry(blobFile);File.Move(temp,blobFile,true);
                }
                finally{Paths.CheckAncestry(temp);if(File.Exists(temp))File.Delete(temp);}
                progress?.Invoke(++complete,file.Path);
            }
        }catch(InvalidDataException error){throw new UpdateException("InvalidArchive","Pacote ZIP invalido ou incompleto.",error);}
    }
    /// <summary>
    /// Best-effort removal of the archive's and each chunk's cached .blob, .part and .etag files.
    /// IO, access and UpdateException errors are swallowed so cleanup never fails a committed
    /// update.
    /// </summary>
    private void TryCleanArchive(BootstrapPackage package){
        foreach(var hash in package.Chunks.Select(c=>c.Sha256).Append(package.Sha256).Distinct())
            foreach(var name in new[]{".blob",".part",".etag"})
                try{
                    var cached=Meta("cache/"+hash+name);
                    Paths.CheckAncestry(cached);
                    if(File.Exists(cached))File.Delete(cached);
                }catch(Exception error) when(error is IOException or UnauthorizedAccessException or UpdateException){}
    }
    /// <summary>
    /// The manifest URI must be absolute, with no user info, query or fragment. It must use https,
    /// or plain http only for a loopback host.
    /// </summary>
    public ClientUpdater(Uri manifestUri,string publicKeyPem,string installationRoot)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);
        if(!manifestUri.IsAbsoluteUri||
           manifestUri.UserInfo.Length!=0||manifestUri.Query.Length!=0||manifestUri.Fragment.Length!=0||
           (manifestUri.Scheme!="https"&&!(manifestUri.Scheme=="http"&&manifestUri.IsLoopback)))
            throw new UpdateException("HttpsRequired","Use HTTPS em producao; HTTP e permitido somente em loopback de laboratorio.");
        _manifestUri=manifestUri;
        // A PEM containing a private-key label is refused outright, so only public key material is
        // kept in memory and written to trust-root.pem.
        if(publicKeyPem.Contains("PRIVATE KEY",StringComparison.Ordinal))
            throw new UpdateException("PrivateKeyRejected","Somente a chave publica pode ser fornecida ao cliente.");
        _publicKey=publicKeyPem;Signature.KeyHash(publicKeyPem);_root=Paths.Root(installationRoot);
        // With redirects off, each request goes only to the URI it was built for. With
        // decompression off, received bytes are the raw object bytes that Content-Length,
        // Content-Range and hashes refer to. The 30-minute timeout bounds a whole request; idle
        // stalls are handled separately.
        _http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None}){Timeout=TimeSpan.FromMinutes(30)};
    }
    public void Dispose(){_http.Dispose();_gate.Dispose();}
    /// <summary>
    /// Takes a snapshot of all counters under the lock; when no progress sink was given, nothing
    /// happens.
    /// </summary>
    private void Report(string phase,string? file=null)
    {
        lock(_progressGate)
        {
            var progress=_progress;if(progress==null)return;
            progress.Report(new(phase,Interlocked.Read(ref _downloaded),
                Interlocked.Read(ref _total),Volatile.Read(ref _complete),_files,file));
        }
    }
    /// <summary>
    /// All updater metadata and cache files live under .ixterio-updater inside the installation
    /// root.
    /// </summary>
    private string Meta(string relative)=>Paths.At(_root,".ixterio-updater/"+relative,true);
    /// <summary>
    /// Blobs are content-addressed: the file name is the SHA-256 hex of its contents, so identical
    /// files share one blob.
    /// </summary>
    internal static string Blob(string root,string hash)=>Paths.At(root,".ixterio-updater/cache/"+hash+".blob",true);
    /// <summary>
    /// A normal update run, as opposed to a repair.
    /// </summary>
    public Task<UpdateResult> RunAsync(IProgress<UpdateProgress>? progress,CancellationToken cancellationToken)=>
        RunAsync(progress,false,cancellationToken);
    public async Task<UpdateResult> RunAsync(IProgress<UpdateProgress>? progress,bool repair,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        // A caller's cancellation and UpdateException pass through unchanged. Anything else,
        // including a cancellation not requested by the caller, is wrapped as UpdateFailed. The
        // gate is released in every case.
        try{return await RunCore(progress,repair,cancellationToken);}
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}
        catch(UpdateException){throw;}
        catch(Exception error){
            throw new UpdateException("UpdateFailed","Atualizacao nao concluida; consulte o erro e tente reparar. Nenhum jogo foi iniciado.",error);
        }
        finally{_gate.Release();}
    }

    /// <summary>
    /// The whole update in order: lock, trust check, recovery, manifest, rollback check, diff,
    /// fetch, install or self-update handoff, then commit and cleanup.
    /// </summary>
    private async Task<UpdateResult> RunCore(IProgress<UpdateProgress>? progress,bool repair,
        CancellationToken cancellationToken)
    {
        // Per-run state is reset first because the instance can be reused.
        _prepared.Clear();
        _progress=progress;_downloaded=_total=_complete=0;_files=0;
        var lockPath=Meta("update.lock");Paths.MakeParent(lockPath);
        // FileShare.None makes this an inter-process lock held until the method returns; a second
        // updater on the same root fails to open it.
        await using var startupLock=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        cancellationToken.ThrowIfCancellationRequested();
        // Trust on first use: the first run stores the key, and any later run whose key hash
        // differs is refused.
        var trustPath=Meta("trust-root.pem");
        if(File.Exists(trustPath)){
            if(Signature.KeyHash(await File.ReadAllTextAsync(trustPath,cancellationToken))!=Signature.KeyHash(_publicKey))
                throw new UpdateException("TrustRootChanged","Chave publica da instalacao mudou; exige revisao do operador.");
        }else Paths.AtomicWrite(trustPath,System.Text.Encoding.UTF8.GetBytes(_publicKey));
        // A transaction file marks an unfinished install; check-only mode refuses, while normal
        // mode lets Installer.Recover resolve it first.
        if(RequireInstalledRelease&&File.Exists(Meta("transaction.json")))
            throw new UpdateException("ClientInUse","Feche os clientes deste MU para concluir a atualização pendente.");
        if(!RequireInstalledRelease)await Installer.Recover(_root,_publicKey,cancellationToken);
        // Repair never uses the cached manifest, so it always reflects what the server serves now.
        Report("CheckingManifest");var (bytes,signature)=await FetchManifest(!repair,cancellationToken);
        // The manifest hash is taken over the exact signed bytes and identifies the release in
        // state, index and cache names.
        ReleaseManifest target=Signature.Verify(bytes,signature,_publicKey);var manifestHash=Paths.Hash(bytes);
        var sequencePath=Meta("state.json");bool installed=File.Exists(sequencePath);InstalledState? sequenceState=null;
        if(installed){
            sequenceState=Wire.Read<InstalledState>(await File.ReadAllBytesAsync(sequencePath,cancellationToken));
            // Rollback guard: a lower sequence is refused, and so is the same sequence with
            // different bytes. Installed sequence 7 with hash A rejects a served sequence 7 with
            // hash B.
            if(target.Sequence<sequenceState.Sequence||
               (target.Sequence==sequenceState.Sequence&&manifestHash!=sequenceState.ManifestSha256))
                throw new UpdateException("ReleaseRollback","Release antigo ou sequencia reutilizada foi recusado.");
        }
        _files=target.Files.Count;
        // Same release already installed and not repairing: only housekeeping runs, and files on
        // disk are not checked.
        if(installed&&!repair&&sequenceState!.ManifestSha256==manifestHash){
            await RetiredFiles.Clean(_root,target,manifestHash,!RequireInstalledRelease,cancellationToken);
            IndexRetention.Clean(_root,target,manifestHash,_publicKey,cancellationToken);
            var sameResult=ReadyResult(target,manifestHash);_complete=_files;Report("Ready");return sameResult;
        }
        if(RequireInstalledRelease)
            throw new UpdateException("ClientInUse",
                "Há atualização disponível. Feche os clientes deste MU para atualizar.");
        // The old index is read only for incremental updates; a fresh install or a repair has
        // none, so every file is examined.
        var oldRelease=installed&&!repair?
            await InstalledIndex.Read(_root,sequenceState!,_publicKey,cancellationToken):null;
        var previousFiles=oldRelease?.Files.ToDictionary(f=>f.Path,StringComparer.Ordinal);
        var needed=new List<ReleaseFile>();
        Report(repair?"CheckingFiles":"CheckingUpdate");
        foreach(var file in target.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An entry equal to its counterpart in the previous index counts as complete with no
            // disk access.
            if(previousFiles!=null&&previousFiles.TryGetValue(file.Path,out var previous)&&previous==file){_complete++;continue;}
            var local=Paths.At(_root,file.Path);bool ready=File.Exists(local);
            // Existing preference files are always kept. Other existing files are accepted only
            // after a size and hash check, and only when repairing, on a fresh compact install, or
            // for launcher and helper kinds; otherwise they are fetched again.
            if(ready&&!Preferences.Is(file))ready=(repair||(!installed&&UseCompactInstall)||file.Kind is "launcher" or "helper")&&new FileInfo(local).Length==file.Size&&
                await Paths.HashFile(local,cancellationToken)==file.Sha256;
            if(ready)_complete++;else needed.Add(file);
            if(repair)Report("CheckingFiles",file.Path);
        }
        // Compact install is used only when nothing needed is the running executable or a loaded
        // assembly. It installs everything itself, so needed is cleared and the later steps find
        // no work.
        if(!installed&&UseCompactInstall&&CompactFiles.Supported(_root)&&needed.Count!=0&&
           !needed.Any(IsLoadedTarget))
        {await CompactInstall(target,bytes,signature,needed,cancellationToken);needed.Clear();}
        // A fresh install with a bootstrap package gets its bulk content from the ZIP; what the
        // ZIP does not cover falls through to the per-hash loop.
        if(!installed&&target.BootstrapPackage!=null&&needed.Any(f=>f.Kind is "content" or "client" or "preferences"))
        {await BootstrapArchive(target,needed,cancellationToken);}
        // Files sharing a hash need one blob. This sequential scan marks blobs already valid and
        // adds the remaining byte count of the rest to _total before parallel work starts.
        foreach(var group in needed.GroupBy(f=>f.Sha256,StringComparer.Ordinal).ToList()){
            var blob=Blob(_root,group.Key);
            if(_prepared.ContainsKey(group.Key))continue;
            if(File.Exists(blob)&&new FileInfo(blob).Length==group.First().Size&&await Paths.HashFile(blob,cancellationToken)==group.Key){
                _prepared.TryAdd(group.Key,0);continue;
            }
            var part=Meta("cache/"+group.Key+".part");
            // Same rule as for chunks: a 10 MB file with a 4 MB .part adds 6 MB.
            _total+=group.First().Size-(File.Exists(part)?Math.Min(new FileInfo(part).Length,group.First().Size):0);
        }
        // Four hashes download at a time; each finished group adds its file count to _complete.
        await Parallel.ForEachAsync(needed.GroupBy(f=>f.Sha256,StringComparer.Ordinal).ToList(),
            new ParallelOptions{MaxDegreeOfParallelism=4,CancellationToken=cancellationToken},async (group,token)=>
        {
            Interlocked.Increment(ref _activeDownloads);
            try{if(!_prepared.ContainsKey(group.Key))await Download(group.First(),token);Interlocked.Add(ref _complete,group.Count());}
            finally{Interlocked.Decrement(ref _activeDownloads);}
        });
        // Finds the launcher entry whose installed path is the running executable; when running
        // from elsewhere, selfFile stays null and no handoff happens.
        string runningPath=Environment.ProcessPath is{} imagePath?Path.GetFullPath(imagePath):"";
        var selfFile=target.Files.SingleOrDefault(f=>f.Kind=="launcher"&&string.Equals(Paths.At(_root,f.Path),runningPath,StringComparison.OrdinalIgnoreCase));
        // Assemblies loaded from disk plus the executable itself are the files that cannot be
        // replaced while this process runs.
        var loaded=AppDomain.CurrentDomain.GetAssemblies().Where(a=>!a.IsDynamic&&a.Location.Length!=0)
            .Select(a=>Path.GetFullPath(a.Location)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        loaded.Add(runningPath);
        // When the running launcher must replace any loaded file, nothing is installed here; the
        // full needed list goes to the helper.
        bool deferSelf=selfFile!=null&&needed.Any(f=>loaded.Contains(Paths.At(_root,f.Path)));
        var localInstall=deferSelf?new List<ReleaseFile>():needed;
        // Installer reports its own counts, which replace the download-phase counters.
        if(localInstall.Count!=0){Report("Installing");await Installer.Install(_root,target,bytes,signature,_publicKey,localInstall,cancellationToken,
            (phase,done,total,path)=>{_complete=done;_files=total;Report(phase,path);}
            );}
        // Handoff order: arm the helper and wait for its acknowledgement, write the activation
        // marker, close the cancellation window, report. If the report throws, RevokeHandoff makes
        // DisposeAsync cancel and stop the helper. Any failure is rethrown with its original stack
        // after the helper is disposed.
        if(deferSelf)
        {Report("PreparingLauncherUpdate",selfFile!.Path);var helper=await ArmHelper(target,bytes,signature,selfFile,needed,repair,cancellationToken);Exception? handoffFailure=null;try{cancellationToken.ThrowIfCancellationRequested();helper.Activate(cancellationToken);helper.Handoff(cancellationToken);try{Report("LauncherRestartRequired",selfFile.Path);}
            catch{helper.RevokeHandoff();throw;}
            // false tells the caller not to start the client; the launcher must exit so the helper
            // can finish the install.
            return new UpdateResult(false,Paths.At(_root,target.ClientExe),target.Version);}
        catch(Exception error){handoffFailure=error;}finally{if(helper!=null)await helper.DisposeAsync();}
        if(handoffFailure!=null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(handoffFailure).Throw();}
        // Repair ends with a full verification pass over every file.
        if(repair)await Installer.VerifyAll(_root,target,cancellationToken,(done,count,path)=>{_complete=done;_files=count;Report("FinalVerification",path);});
        cancellationToken.ThrowIfCancellationRequested();
        // The signed index is written before state is committed, because OpenInstalledLaunch and
        // the cached-manifest path read state first and then expect that index.
        InstalledIndex.Write(_root,bytes,signature);
        Installer.CommitState(_root,target,manifestHash);await RetiredFiles.Clean(_root,target,manifestHash,!RequireInstalledRelease,cancellationToken);
        IndexRetention.Clean(_root,target,manifestHash,_publicKey,cancellationToken);
        // Archive leftovers are removed only after commit, so an interruption before this point
        // can still reuse them.
        if(target.BootstrapPackage!=null)TryCleanArchive(target.BootstrapPackage);
        CommittedCache.Clean(_root,target);
        _files=target.Files.Count;_complete=_files;Report("Ready");return ReadyResult(target,manifestHash);
    }
    /// <summary>
    /// Single throws unless exactly one client entry matches ClientExe. The evidence carries that
    /// file's expected size and hash for whoever starts it.
    /// </summary>
    private UpdateResult ReadyResult(ReleaseManifest release,string manifestHash)
    {
        var client=release.Files.Single(f=>f.Path==release.ClientExe&&f.Kind=="client");
        if(!File.Exists(Paths.At(_root,release.ClientExe)))
            throw new UpdateException("RepairRequired","Inicializador ausente; clique em Reparar.");
        return new(true,Paths.At(_root,release.ClientExe),release.Version)
        {LaunchEvidence=new(_root,release.Version,manifestHash,
            Paths.At(_root,release.ClientExe),client.Size,client.Sha256)};
    }
    /// <summary>
    /// A bounded GET used for signatures. Busy answers are retried with backoff, other non-200
    /// statuses fail at once, and oversized bodies are refused from Content-Length or while
    /// reading.
    /// </summary>
    private async Task<byte[]> GetLimited(Uri uri,int maximum,CancellationToken ct)
    {
        for(int attempt=0;attempt<MaximumNetworkAttempts;attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var request=new HttpRequestMessage(HttpMethod.Get,uri);
                using var response=await SendNetwork(request,ct);
                if(Busy(response.StatusCode))
                {
                    var retryAfter=response.Headers.RetryAfter;response.Dispose();
                    await WaitRetry(attempt,retryAfter,null,ct);continue;
                }
                if(response.StatusCode!=HttpStatusCode.OK)throw new UpdateException("HttpStatus",
                    "Falha HTTP ao obter manifesto/assinatura: "+(int)response.StatusCode);
                // A Content-Length above the limit is refused before any body bytes are read.
                if(response.Content.Headers.ContentLength is > 0 and var announced&&
                   announced>maximum)throw new UpdateException("TooLarge","Documento remoto excede o limite.");
                await using var stream=await response.Content.ReadAsStreamAsync(ct);
                using var output=new MemoryStream();var buffer=new byte[65536];int read;
                while((read=await ReadNetwork(stream,buffer,ct))!=0)
                {
                    if(output.Length+read>maximum)throw new UpdateException("TooLarge","Documento remoto excede o limite.");
                    output.Write(buffer,0,read);
                }
                // A body shorter or longer than announced is treated as an interrupted transfer
                // and retried.
                if(response.Content.Headers.ContentLength is {} indicated&&
                   output.Length!=indicated)throw new NetworkInterrupted(
                    new IOException("Documento remoto terminou antes do tamanho anunciado."));
                return output.ToArray();
            }
            catch(NetworkInterrupted error){await WaitRetry(attempt,null,null,ct,error);}
        }
        throw new UpdateException("NetworkRetryExhausted","Documento nao obtido dentro do limite de tentativas.");
    }
    /// <summary>
    /// Resumable download into a .part file, moved to the blob only after size and SHA-256 match.
    /// rangeStart and remoteSize let it fetch a byte span of a larger object, as the bootstrap
    /// chunks do.
    /// </summary>
    private async Task Download(ReleaseFile file,CancellationToken ct,
        string downloadPhase = "Downloading",string verifyPhase = "Verifying",
        long rangeStart=0,long? remoteSize=null)
    {
        var blob=Blob(_root,file.Sha256);var part=Meta("cache/"+file.Sha256+".part");var etagPath=Meta("cache/"+file.Sha256+".etag");
        Paths.MakeParent(part);
        // A blob that fails its check is deleted so the download starts fresh.
        if(File.Exists(blob)){
            bool ready=new FileInfo(blob).Length==file.Size&&await Paths.HashFile(blob,ct)==file.Sha256;
            if(ready)return;
            Paths.CheckAncestry(blob);File.Delete(blob);
        }
        // Each iteration resumes from whatever the .part holds. NetworkInterrupted keeps the
        // partial and waits through WaitRetry before the next attempt.
        for(int attempt=0;attempt<MaximumNetworkAttempts;attempt++)
        {
        ct.ThrowIfCancellationRequested();
        try{
        Paths.CheckAncestry(part);
        // The resume offset is simply the partial file's current length.
        var offset=File.Exists(part)?new FileInfo(part).Length:0L;
        // A partial longer than the file cannot be resumed. The pre-scan counted zero bytes for
        // it, so the full size goes back into _total.
        if(offset>file.Size){File.Delete(part);Interlocked.Add(ref _total,file.Size);offset=0;}
        // A full-length partial is hashed directly. A mismatch deletes it and fails at once rather
        // than retrying.
        if(offset==file.Size&&File.Exists(part)){
            if(await Paths.HashFile(part,ct)==file.Sha256){File.Move(part,blob,true);return;}
            File.Delete(part);throw new UpdateException("HashMismatch","SHA256 do parcial completo nao confere.");
        }
        using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(_manifestUri,file.Object));
        // Example of a whole-file resume: 4 MB of a 10 MB file gives Range bytes=4194304- with an
        // open end. A chunk at package offset 100 MB always gets a closed range ending at its last
        // byte.
        if(offset!=0||remoteSize is not null)
        {
            request.Headers.Range=new(rangeStart+offset,remoteSize==null?null:rangeStart+file.Size-1);
            // If-Range with a stored strong ETag makes the server send the full object (200)
            // instead of a mismatched tail when the object changed; weak tags cannot be used for
            // If-Range.
            if(File.Exists(etagPath)&&EntityTagHeaderValue.TryParse(await File.ReadAllTextAsync(etagPath,ct),out var etag)&&!etag.IsWeak)
                request.Headers.IfRange=new(etag);
        }
        Report(downloadPhase,file.Path);
        using var response=await SendNetwork(request,ct);
        if(Busy(response.StatusCode))
        {
            var retryAfter=response.Headers.RetryAfter;response.Dispose();
            await WaitRetry(attempt,retryAfter,file.Path,ct);continue;
        }
        // Number of body bytes this response must deliver; the whole file unless narrowed by
        // Content-Range.
        long responseBytes=file.Size;
        // A 200 is the whole object. That is not acceptable for a chunk of the package, and for a
        // whole-file resume it restarts from zero, so the skipped prefix goes back into _total.
        if(response.StatusCode==HttpStatusCode.OK)
        {
            if(remoteSize is not null)
                throw new UpdateException("InvalidRange","O servidor deve suportar retomada do pacote.");
            if(offset!=0){Interlocked.Add(ref _total,offset);offset=0;}
        }
        else if(response.StatusCode==HttpStatusCode.PartialContent)
        {
            // The 206 must start exactly at the requested byte, report the full object length and
            // end inside this file's span. Example: offset 4 MB of a 10 MB file with To 10 MB-1
            // gives responseBytes 6 MB.
            var content=response.Content.Headers.ContentRange;
            if(content?.Unit!="bytes"||content.From!=rangeStart+offset||content.Length!=(remoteSize??file.Size)||
                (content.To is {} to&&(to<rangeStart+offset||to>=rangeStart+file.Size)))
                throw new UpdateException("InvalidRange","Content-Range nao corresponde ao objeto esperado.");
            responseBytes=content.To.Value-rangeStart-offset+1;
        }
        else {
            // 416 and other statuses are not retried, because they are not NetworkInterrupted.
            if(response.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable)
                throw new UpdateException("InvalidRange","Servidor recusou retomada valida.");
            throw new UpdateException("HttpStatus","Falha HTTP no objeto: "+(int)response.StatusCode);
        }
        // Content-Length must agree with the computed span, so a shorter or padded body is caught
        // before streaming.
        if(response.Content.Headers.ContentLength is {} s&&s!=responseBytes)
            throw new UpdateException("InvalidLength","Content-Length nao corresponde ao intervalo esperado.");
        // Only strong ETags are kept, since If-Range accepts only those.
        if(response.Headers.ETag is { IsWeak:false } tag)
            Paths.AtomicWrite(etagPath,System.Text.Encoding.UTF8.GetBytes(tag.ToString()));
        using var receivedHash=System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // When resuming, the existing prefix is hashed first so the final hash covers the whole
        // file.
        if(offset>0)
        {
            await using var prefix=new FileStream(part,FileMode.Open,FileAccess.Read,FileShare.Read,131072,FileOptions.Asynchronous);
            var prefixBuffer=new byte[128*1024];int prefixRead;
            while((prefixRead=await prefix.ReadAsync(prefixBuffer,ct))!=0)
                receivedHash.AppendData(prefixBuffer,0,prefixRead);
        }
        await using var source=await response.Content.ReadAsStreamAsync(ct);
        // Create truncates for a fresh start; Open keeps the prefix, and writing begins at offset.
        await using(var target=new FileStream(part,offset==0?FileMode.Create:FileMode.Open,FileAccess.Write,
            FileShare.None,131072,FileOptions.Asynchronous))
        {
            target.Position=offset;
            var buffer=new byte[128*1024];int read;
            while((read=await ReadNetwork(source,buffer,ct))!=0)
            {
                // Stops at the first byte beyond the file size or beyond the span the server
                // promised.
                if(target.Position+read>file.Size||target.Position+read>offset+responseBytes)
                    throw new UpdateException("InvalidLength","Objeto maior que o manifesto/intervalo.");
                await target.WriteAsync(buffer.AsMemory(0,read),ct);
                receivedHash.AppendData(buffer,0,read);
                // Progress is reported once per buffer, and every report takes the shared lock.
                Interlocked.Add(ref _downloaded,read);Report(downloadPhase,file.Path);
            }
            await target.FlushAsync(ct);target.Flush(true);
            // A body that ends early keeps the partial and is retried with a Range from the new
            // length.
            if(target.Position<offset+responseBytes)
                throw new NetworkInterrupted(new IOException("Objeto interrompido; preservar parcial para Range."));
        }
        // The server sent a valid range that stopped before the end of the file. attempt becomes 0
        // after the loop increment, so progress resets the retry budget and the remainder is
        // requested next.
        if(new FileInfo(part).Length<file.Size){
            attempt=-1;continue;
        }
        // Compares the incremental hash, which covers both the prefix and the new bytes.
        if(new FileInfo(part).Length==file.Size&&
           Convert.ToHexString(receivedHash.GetHashAndReset()).ToLowerInvariant()==file.Sha256){Paths.CheckAncestry(blob);File.Move(part,blob,true);return;}
        // A full-length file with the wrong hash is discarded and the error is not retried.
        File.Delete(part);
        throw new UpdateException("HashMismatch","SHA256/tamanho do arquivo nao confere.");
        }
        catch(NetworkInterrupted error){await WaitRetry(attempt,null,file.Path,ct,error);}
        }
        throw new UpdateException("DownloadFailed","Download nao concluido.");
    }
    /// <summary>
    /// True when the file's installed path is the running executable or the location of a loaded,
    /// non-dynamic assembly, compared case-insensitively.
    /// </summary>
    private bool IsLoadedTarget(ReleaseFile file)
    {
        var path=Paths.At(_root,file.Path);
        return string.Equals(path,Environment.ProcessPath,StringComparison.OrdinalIgnoreCase)||
            AppDomain.CurrentDomain.GetAssemblies().Any(a=>!a.IsDynamic&&a.Location.Length!=0&&
                string.Equals(path,a.Location,StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Fresh-install path for volumes where CompactFiles is supported. Installer.Install drives the
    /// order and calls back for each file's bytes; the callback tries the sequential pack first and
    /// otherwise downloads normally.
    /// </summary>
    private async Task CompactInstall(ReleaseManifest release,byte[] bytes,byte[] signature,
        IReadOnlyList<ReleaseFile> needed,CancellationToken ct)
    {
        bool fast=CompactFiles.Supported(_root);needed=CompactFiles.InstallOrder(needed);
        long needsReplaceCopy=needed.Where(f=>!Preferences.Is(f)&&File.Exists(Paths.At(_root,f.Path))).Sum(f=>new FileInfo(Paths.At(_root,f.Path)).Length);
        // CompactFiles.RequiredBytes computes the space estimate from the install list, the
        // replaced bytes and NTFS details of the root.
        long required=CompactFiles.RequiredBytes(needed,fast,needsReplaceCopy,NtfsStorage.Supported(_root),NtfsStorage.ClusterBytes(_root));
        var volume=new DriveInfo(Path.GetPathRoot(_root)!);
        // The message shows decimal gigabytes: 5,368,709,120 bytes prints as 5.37, with the
        // current culture's decimal separator.
        if(volume.IsReady&&volume.AvailableFreeSpace<required)throw new UpdateException("NotEnoughSpace",$"São necessários {required/1e9:F2} GB livres nesta pasta.");
        // Each distinct hash is counted once, matching what is actually fetched.
        _total=needed.DistinctBy(f=>f.Sha256).Sum(f=>f.Size);int present=release.Files.Count-needed.Count;
        var pack=UseSequentialInstall?new SequentialInstall(this,release,Paths.Hash(bytes)):null;
        try{
        await Installer.Install(_root,release,bytes,signature,_publicKey,needed,ct,(phase,done,count,path)=>{
            // This fetch callback runs per file, and each running call counts as one active
            // download.
            _complete=present+done;Report(phase,path);},async(file,token)=>{
            Interlocked.Increment(ref _activeDownloads);
            try{
            // Prepare returns true only when it has produced the blob; in every other case
            // Download handles the file, resuming any .part left behind.
            if(pack!=null&&await pack.Prepare(file,token))return;
            await Download(file,token);
            }finally{Interlocked.Decrement(ref _activeDownloads);}
        },true);
        // Runs only after Installer.Install returns normally; the pack is closed in every case.
        CommittedCache.RemoveHashes(_root,needed.Select(f=>f.Sha256));
        }finally{pack?.Dispose();}
    }
    /// <summary>
    /// Launch without network or a running update. The installed state must exist, be at most 64
    /// KiB, have no pending transaction, and match the manifest hash from the caller's evidence.
    /// The client entry then comes from the signed local index.
    /// </summary>
    public static async Task<UpdateResult> OpenInstalledLaunch(string root,string publicKey,string manifestHash,
        CancellationToken ct)
    {
        // The hash format is checked before it is used to look anything up.
        root=Paths.Root(root);if(!Paths.IsHash(manifestHash))throw new UpdateException("InvalidEvidence","Índice inválido.");
        var statePath=Paths.At(root,".ixterio-updater/state.json",true);
        if(!File.Exists(statePath)||new FileInfo(statePath).Length>65536||File.Exists(Paths.At(root,".ixterio-updater/transaction.json",true)))
            throw new UpdateException("NotReady","Conclua a instalação antes de jogar.");
        var state=Wire.Read<InstalledState>(await File.ReadAllBytesAsync(statePath,ct));
        if(state.ManifestSha256!=manifestHash)
            throw new UpdateException("EvidenceMismatch","A instalação mudou; abra novamente pelo launcher.");
        var release=await InstalledIndex.Read(root,state,publicKey,ct);
        var client=release.Files.Single(f=>f.Path==release.ClientExe&&f.Kind=="client");
        string path=Paths.At(root,client.Path);
        return new(true,path,release.Version){LaunchEvidence=new(root,release.Version,manifestHash,
            path,client.Size,client.Sha256)};
    }
    /// <summary>
    /// Fetches the manifest and its signature. It revalidates a cached copy with the server when
    /// allowed: by ETag through If-None-Match, or by Last-Modified plus size through a HEAD
    /// request.
    /// </summary>
    private async Task<(byte[] Manifest,byte[] Signature)>FetchManifest(bool allowCached,CancellationToken ct)
    {
        var tagPath=Meta("manifest-http.json");
        var statePath=Meta("state.json");
        ManifestTag? saved=null;
        // The cache is used only if the tag matches the current URI and the installed manifest
        // hash, has a usable validator and both release files exist. Unreadable JSON just means a
        // full fetch.
        if(allowCached&&File.Exists(tagPath)&&File.Exists(statePath))
        {
            try{
                if(new FileInfo(tagPath).Length<=4096&&new FileInfo(statePath).Length<=4096)
                {
                    var stored=Wire.Read<ManifestTag>(await File.ReadAllBytesAsync(tagPath,ct));
                    var state=Wire.Read<InstalledState>(await File.ReadAllBytesAsync(statePath,ct));
                    if(stored.Uri==_manifestUri.AbsoluteUri&&Paths.IsHash(stored.Hash)&&stored.Hash==state.ManifestSha256&&
                       (EntityTagHeaderValue.TryParse(stored.ETag,out _)||(DateTimeOffset.TryParse(stored.Modified,out _)&&stored.Size>0))&&
                       File.Exists(Meta("releases/"+stored.Hash+".json"))&&File.Exists(Meta("releases/"+stored.Hash+".sig")))
                        saved=stored;
                }
            }catch(JsonException){}
        }
        for(int attempt=0;attempt<MaximumNetworkAttempts;attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // With no ETag, a HEAD whose length and Last-Modified, formatted in RFC 1123 form,
                // equal the stored values counts as unchanged; any difference drops the cache and
                // falls through to a full GET.
                if(saved is {ETag:null,Modified:not null,Size:not null})
                {
                    using var head=new HttpRequestMessage(HttpMethod.Head,_manifestUri);
                    using var check=await SendNetwork(head,ct);
                    if(check.StatusCode==HttpStatusCode.OK&&check.Content.Headers.ContentLength==saved.Size&&
                       check.Content.Headers.LastModified?.ToString("R")==saved.Modified)
                    {
                        return await GetCachedReleaseAsync(saved,ct);
                    }
                    saved=null;
                }
                using var request=new HttpRequestMessage(HttpMethod.Get,_manifestUri);
                if(saved?.ETag is {} tag)request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(tag));
                using var response=await SendNetwork(request,ct);
                if(Busy(response.StatusCode))
                {
                    var retryAfter=response.Headers.RetryAfter;response.Dispose();
                    await WaitRetry(attempt,retryAfter,null,ct);continue;
                }
                // A 304 without a cached tag matches neither branch and fails as an HTTP status
                // error below.
                if(response.StatusCode==HttpStatusCode.NotModified&&saved!=null)
                {
                    return await GetCachedReleaseAsync(saved,ct);
                }
                if(response.StatusCode!=HttpStatusCode.OK)
                    throw new UpdateException("HttpStatus","Falha ao consultar atualizacao: "+(int)response.StatusCode);
                // The 16 MiB limit is checked from Content-Length first and again while reading.
                if(response.Content.Headers.ContentLength is > 16*1024*1024)
                    throw new UpdateException("TooLarge","Manifesto excede o limite.");
                await using var stage=await response.Content.ReadAsStreamAsync(ct);
                using var staged=new MemoryStream();var staging=new byte[64*1024];int read;
                while((read=await ReadNetwork(stage,staging,ct))!=0)
                {
                    if(staged.Length+read>16*1024*1024)throw new UpdateException("TooLarge","Manifesto excede o limite.");
                    staged.Write(staging,0,read);
                }
                if(response.Content.Headers.ContentLength is {} indicated&&staged.Length!=indicated)
                    throw new NetworkInterrupted(new IOException("Manifesto interrompido."));
                var manifest=staged.ToArray();var manifestHash=Paths.Hash(manifest);
                // The signature URL is the manifest's absolute URI, a dot, the manifest hash and
                // .sig, fetched with a 16384-byte limit.
                var sig=await GetLimited(new($"{_manifestUri.AbsoluteUri}.{manifestHash}.sig"),16384,ct);
                // The tag is saved only after the signature verifies, so it never records an
                // unsigned manifest.
                Signature.Verify(manifest,sig,_publicKey);
                Paths.WriteJson(tagPath,new ManifestTag(_manifestUri.AbsoluteUri,manifestHash,
                    response.Headers.ETag?.ToString(),response.Content.Headers.LastModified?.ToString("R"),
                    manifest.Length));
                return (manifest,sig);
            }
            catch(NetworkInterrupted error){await WaitRetry(attempt,null,null,ct,error);}
        }
        throw new UpdateException("NetworkRetryExhausted","Consulta de atualizacao indisponivel.");
    }
    /// <summary>
    /// Returns the stored manifest only if its hash still matches the tag; the signature is not
    /// checked here but RunCore verifies the pair before use.
    /// </summary>
    private async Task<(byte[] Manifest,byte[] Signature)> GetCachedReleaseAsync(ManifestTag saved,CancellationToken ct)
    {
        var manifestPath=Meta("releases/"+saved.Hash+".json");
        var signaturePath=Meta("releases/"+saved.Hash+".sig");
        if(new FileInfo(manifestPath).Length>16*1024*1024||new FileInfo(signaturePath).Length>16384)
            throw new UpdateException("RepairRequired","Indice local invalido; use Reparar.");
        var manifest=await File.ReadAllBytesAsync(manifestPath,ct);
        if(Paths.Hash(manifest)!=saved.Hash)
            throw new UpdateException("RepairRequired","Indice local alterado; use Reparar.");
        var sig=await File.ReadAllBytesAsync(signaturePath,ct);
        return (manifest,sig);
    }
    /// <summary>
    /// Modified holds Last-Modified in RFC 1123 form and Size the body length; both are needed when
    /// there is no ETag.
    /// </summary>
    private sealed record ManifestTag(string Uri,string Hash,string? ETag,string? Modified=null,long? Size=null);
    /// <summary>
    /// Decides whether an HttpRequestException is worth retrying. Anything with an authentication,
    /// cryptographic or security exception in its tree is not. Name resolution, connection and
    /// ended-response errors are. A TLS error counts only when its inner error is a plain
    /// IOException or EndOfStreamException whose socket errors are all resets or aborts.
    /// </summary>
    private static bool Transient(HttpRequestException error)
    {
        if(ExceptionTree(error).Any(e=>e is System.Security.Authentication.AuthenticationException ||
                                        e is System.Security.Cryptography.CryptographicException ||
                                        e is System.Security.SecurityException))return false;
        if(error.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or
                                     HttpRequestError.ResponseEnded)
            return true;
        if(error.HttpRequestError!=HttpRequestError.SecureConnectionError||error.InnerException is not IOException io)
            return false;
        if(io.GetType()!=typeof(IOException)&&io.GetType()!=typeof(EndOfStreamException))return false;
        // All is true when the tree holds no SocketException, so a bare IOException under a TLS
        // error counts as transient.
        return ExceptionTree(io).OfType<System.Net.Sockets.SocketException>().All(
            socket=>socket.SocketErrorCode is System.Net.Sockets.SocketError.ConnectionReset or
                                             System.Net.Sockets.SocketError.ConnectionAborted);
    }
    /// <summary>
    /// Lazily walks the inner exceptions, including every member of an AggregateException, depth
    /// first; the reference-identity set stops cycles and repeats.
    /// </summary>
    private static IEnumerable<Exception> ExceptionTree(Exception error)
    {
        var pending=new Stack<Exception>();var seen=new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        pending.Push(error);
        while(pending.Count!=0)
        {
            var current=pending.Pop();
            if(!seen.Add(current))continue;
            yield return current;
            if(current.InnerException is {} inner)pending.Push(inner);
            if(current is AggregateException aggregate)foreach(var nested in aggregate.InnerExceptions)pending.Push(nested);
        }
    }
    /// <summary>
    /// Only 429 and 503 are treated as the server asking the client to back off.
    /// </summary>
    private static bool Busy(HttpStatusCode status)=>status is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable;
    /// <summary>
    /// Backoff of 0.5, 1, 2, 4, 8 and then 16 s, raised to any Retry-After delta or date, clamped
    /// to 0.5–30 s, with up to 25% jitter capped at 30 s. Attempt 2 with Retry-After 10 s waits
    /// 10–12.5 s.
    /// </summary>
    internal static TimeSpan RetryDelay(int attempt,RetryConditionHeaderValue? retryAfter,DateTimeOffset now)
    {
        double exponential=Math.Min(16,0.5*Math.Pow(2,Math.Clamp(attempt,0,5)));
        double suggested=retryAfter?.Delta?.TotalSeconds??(retryAfter?.Date is {} date?(date-now).TotalSeconds:0);
        double bounded=Math.Clamp(Math.Max(exponential,suggested),0.5,30);
        return TimeSpan.FromSeconds(Math.Min(30,bounded*(1+Random.Shared.NextDouble()*0.25)));
    }
    /// <summary>
    /// Throws instead of waiting when the failed attempt was the last one: ServerBusy when it was a
    /// busy status, NetworkRetryExhausted when a network error caused it.
    /// </summary>
    private async Task WaitRetry(int attempt,RetryConditionHeaderValue? retryAfter,string? file,CancellationToken ct,Exception? error=null)
    {
        ct.ThrowIfCancellationRequested();
        if(attempt+1>=MaximumNetworkAttempts)
            throw new UpdateException(error==null?"ServerBusy":"NetworkRetryExhausted",
                "Tentativas de rede esgotadas. Arquivos parciais foram preservados; tente novamente.",error);
        Report("WaitingForServer",file);
        await Task.Delay(RetryDelay(attempt,retryAfter,DateTimeOffset.UtcNow),ct);
        ct.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// Marks a failure as retryable; only the retry loops catch it, and everything else propagates.
    /// </summary>
    private sealed class NetworkInterrupted(Exception inner):Exception("Transferencia de rede interrompida.",inner);
    /// <summary>
    /// Completes once headers arrive, so the 30 s idle window covers connecting and headers only.
    /// Cancellations caused by that window, as opposed to the caller's token, and transient errors
    /// become NetworkInterrupted.
    /// </summary>
    private async Task<HttpResponseMessage> SendNetwork(HttpRequestMessage request,CancellationToken ct)
    {
        using var idle=CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(NetworkIdleLimit);
        try{
            return await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,idle.Token);
        }catch(OperationCanceledException network) when(!ct.IsCancellationRequested&&idle.IsCancellationRequested)
        {throw new NetworkInterrupted(network);}
        catch(HttpRequestException network) when(Transient(network)){throw new NetworkInterrupted(network);}
    }
    /// <summary>
    /// Each read gets its own 30 s window. IO errors not rooted in authentication or security
    /// failures also become NetworkInterrupted.
    /// </summary>
    private static async Task<int> ReadNetwork(Stream source,Memory<byte> buffer,CancellationToken ct)
    {
        using var idle=CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(NetworkIdleLimit);
        try{return await source.ReadAsync(buffer,idle.Token);}
        catch(OperationCanceledException network) when(!ct.IsCancellationRequested&&idle.IsCancellationRequested)
        {throw new NetworkInterrupted(network);}
        catch(IOException network) when(network.GetBaseException() is not
            System.Security.Authentication.AuthenticationException and not System.Security.SecurityException)
        {throw new NetworkInterrupted(network);}
        catch(HttpRequestException network) when(Transient(network)){throw new NetworkInterrupted(network);}
    }
    /// <summary>
    /// Stages a self-update under self-update/&lt;id&gt;. It writes the manifest, signature and a
    /// plan, copies verified helper files into runner/, starts the helper with --arm and polls for
    /// up to 120 s for an acknowledgement matching the plan hash and the helper's identity.
    /// </summary>
    private async Task<PreparedHelper> ArmHelper(ReleaseManifest release,byte[] bytes,byte[] signature,
        ReleaseFile launcher,List<ReleaseFile> pending,bool fullVerification,CancellationToken ct)
    {
        if(!OperatingSystem.IsWindows())
            throw new UpdateException("WindowsHelperRequired","Autoupdate de launcher em uso requer helper Windows.");
        if(release.HelperExe==null)throw new UpdateException("MissingHelper","Helper assinado ausente.");
        var helperFile=release.Files.Single(f=>f.Path==release.HelperExe&&f.Kind=="helper");
        string id=Guid.NewGuid().ToString("N");
        string rel=$"self-update/{id}/";
        string manifest=Meta(rel+"manifest.json"),sig=Meta(rel+"manifest.json.sig");
        string plan=Meta(rel+"plan.json"),armed=Meta(rel+"armed.json");
        string activated=Meta(rel+"activated");
        string cancelled=Meta(rel+"cancelled");
        Paths.AtomicWrite(manifest,bytes);Paths.AtomicWrite(sig,signature);
        using var current=Process.GetCurrentProcess();
        // The plan records this launcher's process id and start time so the helper can identify
        // the process it waits for.
        var helperPlan=new HelperPlan(id,_root,manifest,sig,Paths.Hash(bytes),Signature.KeyHash(_publicKey),current.Id,
            current.StartTime.ToUniversalTime().Ticks,Path.GetFullPath(Environment.ProcessPath!),launcher.Path,
            pending.Select(f=>f.Path).ToList(),fullVerification);
        Paths.WriteJson(plan,helperPlan);
        // The plan's hash ties together the progress file, the acknowledgement and the activation
        // marker.
        var plannedHash=await Paths.HashFile(plan,ct);
        // Companion names come from the helper's file stem and folder: a HelperExe of tools/Up.exe
        // also stages tools/Up.dll, tools/Up.deps.json and tools/Up.runtimeconfig.json.
        string helperDirectory=Path.GetDirectoryName(release.HelperExe)?.Replace('\\','/')??"";
        string helperStem=Path.GetFileNameWithoutExtension(release.HelperExe);
        string Helper(string name)=>helperDirectory.Length==0?name:helperDirectory+"/"+name;
        var helperFiles=new[]{release.HelperExe,Helper(helperStem+".dll"),Helper(helperStem+".deps.json"),
            Helper(helperStem+".runtimeconfig.json"),Helper("IxteRio.Updater.dll")}.Distinct(StringComparer.OrdinalIgnoreCase);
        foreach(var relative in helperFiles)
        {
            var item=release.Files.SingleOrDefault(f=>f.Path==relative);
            // Companions not in the manifest are skipped; only the helper executable itself is
            // mandatory.
            if(item==null)
            {
                if(relative==release.HelperExe)
                    throw new UpdateException("InvalidHelper","Helper assinado ausente.");
                continue;
            }
            var blob=Blob(_root,item.Sha256);
            // Prefers the cached blob when it hashes correctly, otherwise the installed file, and
            // hashes the chosen source again either way.
            string source=File.Exists(blob)&&await Paths.HashFile(blob,ct)==item.Sha256?blob:Paths.At(_root,item.Path);
            if(await Paths.HashFile(source,ct)!=item.Sha256)
                throw new UpdateException("InvalidHelper","Dependencia assinada do helper nao confere.");
            string destination=Meta(rel+"runner/"+Path.GetFileName(relative));
            // No overwrite is needed because the GUID folder is new for this run.
            Paths.MakeParent(destination);File.Copy(source,destination,false);
            if(await Paths.HashFile(destination,ct)!=item.Sha256)
                throw new UpdateException("InvalidHelper","Staging do helper nao confere.");
        }
        string runner=Meta(rel+"runner/"+Path.GetFileName(release.HelperExe));
        // 260 characters is the classic Windows MAX_PATH limit.
        if(runner.Length>=260)throw new UpdateException("HelperPathTooLong","Pasta muito longa para iniciar o helper Windows. Escolha uma pasta de cliente mais curta.");
        // Created before the process starts so every failure path below disposes it, which writes
        // the cancelled marker and stops the helper.
        var prepared=new PreparedHelper(cancelled,activated,plannedHash,runner,ct);
        bool handedOff=false;Exception? failure=null;
        try
        {
            var start=new ProcessStartInfo(runner)
            {
                UseShellExecute=false,WorkingDirectory=_root,CreateNoWindow=true
            };
            start.ArgumentList.Add("--arm");start.ArgumentList.Add(plan);
            ct.ThrowIfCancellationRequested();
            var started=Process.Start(start)??throw new UpdateException("HelperStartFailed","Nao foi possivel iniciar helper.");
            prepared.Bind(started);
            var startTicks=started.StartTime.ToUniversalTime().Ticks;
            var waited=Stopwatch.StartNew();
            while(waited.Elapsed<TimeSpan.FromSeconds(120))
            {
                ct.ThrowIfCancellationRequested();
                if(started.HasExited)throw new UpdateException("HelperNotArmed","Helper saiu antes de confirmar preparo.");
                var progressPath=Meta(rel+"preparing.json");
                if(File.Exists(progressPath))
                {
                    var progress=Wire.Read<HelperPreparing>(await File.ReadAllBytesAsync(progressPath,ct));
                    // Progress from the helper is relayed only when it refers to this plan and its
                    // counts are within plausible bounds.
                    if(progress.PlanSha256==plannedHash&&progress.FilesTotal>=pending.Count&&
                       progress.FilesTotal<=release.Files.Count&&progress.FilesChecked>=0&&
                       progress.FilesChecked<=progress.FilesTotal)
                        lock(_progressGate)_progress?.Report(new("PreparingLauncherUpdate",
                            Interlocked.Read(ref _downloaded),Interlocked.Read(ref _total),progress.FilesChecked,
                            progress.FilesTotal,progress.CurrentFile));
                }
                if(File.Exists(armed))
                {
                    var ack=Wire.Read<HelperAck>(await File.ReadAllBytesAsync(armed,ct));
                    // The acknowledgement must name this plan, this process id, its start time and
                    // the staged runner path, so a stale or foreign file is rejected.
                    if(ack.PlanSha256!=plannedHash||ack.Pid!=started.Id||ack.StartTicks!=startTicks||
                       !string.Equals(started.MainModule?.FileName,runner,StringComparison.OrdinalIgnoreCase))
                        throw new UpdateException("HelperNotArmed","ACK do helper nao corresponde a identidade/plano.");
                    ct.ThrowIfCancellationRequested();
                    handedOff=true;return prepared;
                }
                await Task.Delay(50,ct);
            }
            throw new UpdateException("HelperNotArmed","Tempo de preparo do helper excedido; launcher nao deve fechar.");
        }
        catch(Exception error){failure=error;}
        finally{if(!handedOff)await prepared.DisposeAsync();}
        // Rethrows the captured failure with its original stack after the helper has been cleaned
        // up.
        if(failure!=null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        throw null!;
    }
    /// <summary>
    /// Guards the armed helper. Until Handoff, a cancellation of the run's token writes the
    /// cancelled marker. Disposal without a handoff marks the plan cancelled and stops the helper
    /// process.
    /// </summary>
    private sealed class PreparedHelper(string cancelled,string activated,string planHash,string image,CancellationToken ct):IAsyncDisposable
    {
        private readonly CancellationTokenRegistration _registration=ct.Register(() =>
        {
            try{Paths.AtomicWrite(cancelled,"cancelled"u8.ToArray());}catch{}});
        private Process? _process;private long _startTicks;private bool _handedOff;
        internal void Bind(Process process)
        {_process=process;_ = process.Handle;_startTicks=process.StartTime.ToUniversalTime().Ticks;}
        private void MarkCancelled()=>Paths.AtomicWrite(cancelled,"cancelled"u8.ToArray());
        internal void Activate(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The activation marker holds the plan hash, binding it to this exact plan.
            Paths.AtomicWrite(activated,System.Text.Encoding.UTF8.GetBytes(planHash));
            ct.ThrowIfCancellationRequested();
        }
        internal void Handoff(CancellationToken ct)
        {
            // The registration is removed first, so a cancellation after this point cannot write
            // the marker. A marker already written is then detected.
            _registration.Dispose();
            ct.ThrowIfCancellationRequested();
            if(File.Exists(cancelled))throw new UpdateException("HelperCancelled","Plano foi cancelado antes da transferencia para a UI.");
            _handedOff=true;
        }
        /// <summary>
        /// Lets DisposeAsync treat the helper as not handed off again, so it is cancelled and
        /// stopped.
        /// </summary>
        internal void RevokeHandoff()=>_handedOff=false;
        public async ValueTask DisposeAsync()
        {
            _registration.Dispose();
            try
            {
                // After a successful handoff the helper keeps running and only the Process object
                // is released.
                if(_handedOff)return;
                Exception? markerError=null;
                try{MarkCancelled();}catch(Exception error){markerError=error;}
                // The helper gets 5 s to exit on its own after seeing the cancelled marker.
                if(_process!=null&&!_process.HasExited)
                {
                    using(var grace=new CancellationTokenSource(TimeSpan.FromSeconds(5))){
                        try{await _process.WaitForExitAsync(grace.Token);}
                        catch(OperationCanceledException) when(grace.IsCancellationRequested){
                            // Before killing, start time and image path are compared again so a
                            // reused process id is never killed; Kill(false) ends only the
                            // process, not its children.
                            if(_process.StartTime.ToUniversalTime().Ticks!=_startTicks||
                               !string.Equals(_process.MainModule?.FileName,image,StringComparison.OrdinalIgnoreCase))
                                throw new UpdateException("HelperCleanupIdentity","Helper mudou de identidade; nao finalizar processo alheio.");
                            _process.Kill(false);
                            using var killed=new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            await _process.WaitForExitAsync(killed.Token);
                        }
                    }
                }
                // Reported only after the helper has been handled, so a failed marker write does
                // not leave the process running.
                if(markerError!=null)throw new UpdateException("HelperCancelMarker","Falha ao persistir cancelamento; helper proprio foi encerrado antes da saida.",markerError);
            }
            finally{_process?.Dispose();}
        }
    }
    /// <summary>
    /// Streams blobs from install/&lt;manifestHash&gt;.pack, in which each distinct hash is stored
    /// once, back to back in install order. With sizes 3 and 5 the offsets are 0 and 3 and total is
    /// 8. One open ranged response is reused while requests arrive in layout order.
    /// </summary>
    private sealed class SequentialInstall:IDisposable
    {
        private readonly ClientUpdater owner;
        private readonly Uri uri;
        private readonly long total;
        private HttpResponseMessage? response;
        private Stream? stream;
        private long position;
        private bool unavailable;
        private readonly Dictionary<string,(long Offset,long Size)> layout=new(StringComparer.Ordinal);
        private readonly byte[] buffer=new byte[128*1024];
        internal SequentialInstall(ClientUpdater updater,ReleaseManifest release,string manifestHash)
        {
            owner=updater;
            foreach(var file in CompactFiles.InstallOrder(release.Files).DistinctBy(f=>f.Sha256))
            {
                layout.Add(file.Sha256,(total,file.Size));
                total=checked(total+file.Size);
            }
            uri=new Uri(owner._manifestUri,"install/"+manifestHash+".pack");
        }
        private void Close()
        {
            stream?.Dispose();response?.Dispose();
            stream=null;response=null;
        }
        public void Dispose()=>Close();
        /// <summary>
        /// Returns true when the blob was written. It returns false, so the caller downloads
        /// normally, once the pack is unavailable or when a blob or partial already exists.
        /// </summary>
        internal async Task<bool> Prepare(ReleaseFile file,CancellationToken ct)
        {
            if(unavailable)return false;
            var blob=Blob(owner._root,file.Sha256);
            var part=owner.Meta("cache/"+file.Sha256+".part");
            if(File.Exists(blob)||File.Exists(part))return false;
            var entry=layout[file.Sha256];
            // A 404, a busy status or an interrupted stream marks the pack unavailable for the
            // rest of the install, and Download takes over from any .part left behind.
            try
            {
                // A zero-length file needs no stream, and an out-of-order request reopens the
                // response with a Range starting at that file's offset.
                if(file.Size>0&&(stream==null||position!=entry.Offset))
                {
                    Close();
                    using var request=new HttpRequestMessage(HttpMethod.Get,uri);
                    request.Headers.Range=new(entry.Offset,total-1);
                    response=await owner.SendNetwork(request,ct);
                    if(response.StatusCode==HttpStatusCode.NotFound||Busy(response.StatusCode))
                    {unavailable=true;Close();return false;}
                    var range=response.Content.Headers.ContentRange;
                    // The response must be exactly the requested tail of the pack, with no content
                    // encoding, so byte offsets line up with the layout.
                    if(response.StatusCode!=HttpStatusCode.PartialContent||range?.Unit!="bytes"||range.From!=entry.Offset||
                       range.To!=total-1||range.Length!=total||response.Content.Headers.ContentLength!=total-entry.Offset||
                       response.Content.Headers.ContentEncoding.Count!=0)
                        throw new UpdateException("InvalidRange","O pacote de instalação não corresponde ao índice.");
                    stream=await response.Content.ReadAsStreamAsync(ct);
                    position=entry.Offset;
                }
                Paths.MakeParent(part);Paths.CheckAncestry(part);
                using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                await using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072,FileOptions.Asynchronous))
                {
                    long remaining=file.Size;
                    while(remaining>0)
                    {
                        // Reads are capped at the bytes left for this file so the next file's data
                        // stays in the stream.
                        int read=await ReadNetwork(stream!,buffer.AsMemory(0,(int)Math.Min(buffer.Length,remaining)),ct);
                        if(read==0)throw new NetworkInterrupted(new EndOfStreamException("Pacote interrompido."));
                        await output.WriteAsync(buffer.AsMemory(0,read),ct);
                        hash.AppendData(buffer,0,read);
                        position+=read;remaining-=read;
                        Interlocked.Add(ref owner._downloaded,read);
                        owner.Report("Downloading",file.Path);
                    }
                    await output.FlushAsync(ct);output.Flush(true);
                }
                if(Convert.ToHexStringLower(hash.GetHashAndReset())!=file.Sha256)
                {
                    File.Delete(part);
                    throw new UpdateException("HashMismatch","Download incompleto ou alterado.");
                }
                // The move refuses to overwrite; a blob appearing meanwhile makes it throw rather
                // than being replaced.
                Paths.CheckAncestry(blob);File.Move(part,blob,false);
                return true;
            }
            catch(NetworkInterrupted){Close();unavailable=true;return false;}
        }
    }
}
