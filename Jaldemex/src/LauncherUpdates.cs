/*
 * Updates the launcher from a signed release manifest. Prepare runs in the launcher: it downloads
 * and verifies the manifest, stages each changed file as a hash-named blob in a per-install cache
 * folder, and starts a copy of the new executable with a hashed plan. Apply runs in that helper:
 * it re-checks the plan, the staged blobs and its parent, then signals readiness with armed.json.
 * Once the parent writes activate and exits, Apply runs Install. Install keeps a journal and
 * backups, so Recover can roll back an interrupted install. Both processes coordinate only through
 * marker files in the stage folder.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxteRio.Launcher;
namespace Jaldemex;
/// <summary>
/// Allowed is an ordinal, case-sensitive allow-list of five relative paths: the executable entry
/// and four animation files. Hash and FileHash both return lowercase hex, because Verify accepts
/// only lowercase digests and every comparison here is a plain string equality.
/// </summary>
internal static class LauncherUpdates{internal const string Product="garlevan-mu-launcher";internal const string Feed="https://updates.example/launcher/garlevan-mu/stable/manifest.json";internal const string Exe="NEW GAMES MU.exe";internal static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true};private static readonly HashSet<string> Allowed=new(StringComparer.Ordinal){Exe,"Animations/ixterio-action.mp4","Animations/titan-action.mp4","Animations/ixterio-FullHD.gif","Animations/titan-FullHD.gif"};internal static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));static async Task<string> FileHash(string path,CancellationToken ct=default){await using var f=File.OpenRead(path);var b=await SHA256.HashDataAsync(f,ct).ConfigureAwait(false);return Convert.ToHexStringLower(b);}
/// <summary>
/// The IXTERIO client's signed release, which the hub installs, updates and repairs through ClientUpdater.
/// </summary>
internal const string IxteRioRelease="https://updates.example/ixterio/stable/manifest.json";
/// <summary>
/// Walks from the full path up through every ancestor to the drive root and throws if any existing
/// component is a reparse point, such as a symlink or junction. Components that do not exist yet
/// are skipped, so the check also works for paths about to be created.
/// </summary>
static void Safe(string path){var p=new FileInfo(Path.GetFullPath(path));while(p!=null){if((File.Exists(p.FullName)||Directory.Exists(p.FullName))&&(File.GetAttributes(p.FullName)&FileAttributes.ReparsePoint)!=0)throw new IOException("Pasta do launcher contém redirecionamento.");p=p.Directory==null?null:new FileInfo(p.Directory.FullName);}}
/// <summary>
/// The executable entry maps to the running executable's real path, whatever its name; other
/// entries resolve under root. The prefix check appends a backslash, so with root C:\L the path
/// C:\L2\x is rejected while C:\L\Animations\x passes.
/// </summary>
internal static string Target(string root,string relative,string executable){if(!Allowed.Contains(relative))throw new InvalidDataException("Arquivo fora do pacote do launcher.");var p=relative==Exe?Path.GetFullPath(executable):Path.GetFullPath(Path.Combine(root,relative));if(!p.StartsWith(Path.GetFullPath(root).TrimEnd('\\')+@"\",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Caminho fora do launcher.");Safe(p);return p;}
/// <summary>
/// Rejects a manifest over 1 MiB or a signature over 1024 bytes before any parsing. The key comes
/// from the embedded resource unless the caller passes one.
/// </summary>
internal static LauncherRelease Verify(byte[]bytes,byte[]signature,string key=null){if(bytes.Length>1048576||signature.Length>1024)throw new InvalidDataException("Índice do launcher inválido.");using var rsa=RSA.Create();rsa.ImportFromPem((key??HubFiles.Resource("launcher-update.pem")).AsSpan());
// Needs an RSA key of at least 2048 bits and a PSS/SHA-256 signature. It then requires schema 1,
// the matching product and a parseable version. It also needs a sequence of at least 1, one to
// five files with unique paths, and the executable among them. Each file must be allow-listed, at
// most 1 GiB, and have a 64-char lowercase hash. Chunk lists must have 1–32768 entries of 1 byte
// to 1 MiB each, summing exactly to the file size.
if(rsa.KeySize<2048||!rsa.VerifyData(bytes,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException("Assinatura da atualização do launcher não confere.");var r=JsonSerializer.Deserialize<LauncherRelease>(bytes,Json)??throw new InvalidDataException("Índice vazio.");if(r.Schema!=1||r.Product!=Product||!Version.TryParse(r.Version,out _)||r.Sequence<1||r.Files==null||r.Files.Count is<1 or>5||r.Files.Select(f=>f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=r.Files.Count||!r.Files.Any(f=>f.Path==Exe))throw new InvalidDataException("Pacote do launcher inválido.");foreach(var f in r.Files){if(!Allowed.Contains(f.Path)||f.Size<=0||f.Size>1073741824||f.Sha256.Length!=64||!f.Sha256.All(c=>c is>='0'and<='9'or>='a'and<='f'))throw new InvalidDataException("Arquivo do launcher inválido.");}foreach(var f in r.Files){var chunks=f.Chunks;if(chunks!=null){if(chunks.Count<1||chunks.Count>32768||chunks.Sum(c=>(long)c.Size)!=f.Size)throw new InvalidDataException("Blocos inválidos.");foreach(var c in chunks){if(c.Size<1||c.Size>1048576||c.Sha256.Length!=64||!c.Sha256.All(x=>x is>='0'and<='9'or>='a'and<='f'))throw new InvalidDataException("Bloco inválido.");}}}return r;}
/// <summary>
/// Writes to a uniquely named temp file beside the target, flushes it to disk, then moves it over
/// the target. Readers therefore see either the old or the complete new content, never a partial
/// write.
/// </summary>
static void Atomic(string path,byte[]bytes){Safe(path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes);f.Flush(true);}File.Move(temp,path,true);}
static void Write<T>(string path,T value)=>Atomic(path,JsonSerializer.SerializeToUtf8Bytes(value,Json));
/// <summary>
/// Area is the hidden update folder inside the install root. Active, while present, names the
/// transaction that Install has not finished.
/// </summary>
static string Area(string root)=>Path.Combine(root,".garlevan-updates");static string Active(string root)=>Path.Combine(Area(root),"active.json");
/// <summary>
/// Accepting only the 32-hex-digit GUID form means an id can never contain separators or "..", so
/// the folder stays directly under Area.
/// </summary>
static string Transaction(string root,string id){if(!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Transação inválida.");var p=Path.Combine(Area(root),id);Safe(p);return p;}
/// <summary>
/// Keys the stage cache by the first 16 hex digits of a hash of the upper-cased full executable
/// path. Paths differing only in case share a folder, and Apply recomputes this to prove the stage
/// belongs to the plan's executable.
/// </summary>
static string Cache(string executable)=>Path.Combine(HubFiles.Base,"SelfUpdate",Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(executable).ToUpperInvariant()))[..16]);
/// <summary>
/// Enforces max twice: once against Content-Length when the server sends it, and again while
/// streaming, since the header may be absent. Redirect and non-success responses throw.
/// </summary>
static async Task<byte[]>Limited(HttpClient http,Uri uri,int max,CancellationToken ct){using var request=new HttpRequestMessage(HttpMethod.Get,uri){Headers={CacheControl=new(){NoCache=true}}};using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>max)throw new IOException("Resposta de atualização muito grande.");await using var input=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);using var output=new MemoryStream();var buffer=new byte[16384];int n;while((n=await input.ReadAsync(buffer,ct).ConfigureAwait(false))>0){if(output.Length+n>max)throw new IOException("Resposta de atualização muito grande.");output.Write(buffer,0,n);}return output.ToArray();}
/// <summary>
/// An equal sequence with different bytes is a conflict and throws. Otherwise the result is true
/// only for an older incoming sequence. With installed 7: incoming 6 keeps the installed release,
/// while 7 with identical bytes or 8 returns false and falls through to the version check.
/// </summary>
internal static bool KeepInstalled(LauncherRelease incoming,LauncherRelease installed,bool sameManifest){if(incoming.Sequence==installed.Sequence&&!sameManifest)throw new IOException("Índices de atualização conflitantes.");return incoming.Sequence<installed.Sequence;}
/// <summary>
/// The installed record must describe this very build, and every listed file must exist with the
/// recorded size and hash.
/// </summary>
internal static async Task VerifyInstalled(LauncherRelease installed,string root,string executable,CancellationToken ct=default){if(installed.Version!=LauncherEdition.Version)throw new IOException("A versão instalada não corresponde ao launcher.");foreach(var file in installed.Files){var path=Target(root,file.Path,executable);if(!File.Exists(path)||new FileInfo(path).Length!=file.Size||await FileHash(path,ct).ConfigureAwait(false)!=file.Sha256)throw new IOException("Reinstale o launcher para reparar os arquivos.");}}
/// <summary>
/// Returns false when no update is needed. Returns true once the helper is armed and told to
/// activate, after which the helper waits for this process to exit.
/// </summary>
internal static async Task<bool> Prepare(IProgress<LauncherUpdateStatus> progress,CancellationToken ct){
string executable=Path.GetFullPath(Environment.ProcessPath!),root=Path.GetDirectoryName(executable)!;Safe(executable);progress.Report(new("checking","Verificando…",null,true));
// Redirects are disabled, so each manifest, signature, chunk and object request must be answered
// at its own address.
using var http=new HttpClient(new SocketsHttpHandler{AllowAutoRedirect=false,ConnectTimeout=TimeSpan.FromSeconds(10)}){Timeout=TimeSpan.FromSeconds(30)};
var bytes=await Limited(http,new Uri(Feed),1048576,ct).ConfigureAwait(false);
// The signature address embeds the hash of the downloaded manifest, so the fetched signature
// belongs to exactly these bytes.
var sigUri=new Uri("https://updates.example/launcher/garlevan-mu/stable/manifest.json."+Hash(bytes)+".sig");
var sig=await Limited(http,sigUri,1024,ct).ConfigureAwait(false);
var release=Verify(bytes,sig);
var installedPath=Path.Combine(Area(root),"installed.json");
var installedSig=installedPath+".sig";
// installed.json and its signature exist only after a completed Install, and they act as the
// rollback floor.
if(File.Exists(installedPath)&&File.Exists(installedSig)){
var priorBytes=await File.ReadAllBytesAsync(installedPath,ct).ConfigureAwait(false);
var prior=Verify(priorBytes,await File.ReadAllBytesAsync(installedSig,ct).ConfigureAwait(false));
// A feed older than what was installed is not applied; instead the installed files are checked
// against their own manifest.
if(KeepInstalled(release,prior,Hash(priorBytes)==Hash(bytes))){await VerifyInstalled(prior,root,executable,ct).ConfigureAwait(false);progress.Report(new("current","Pronto",100,false));return false;}
}
// Only a release version strictly above the running build proceeds to staging.
if(Version.Parse(release.Version)<=Version.Parse(LauncherEdition.Version)){progress.Report(new("current","Pronto",100,false));return false;}
var id=Guid.NewGuid().ToString("N");var stage=Path.Combine(Cache(executable),id);Safe(stage);Directory.CreateDirectory(stage);
// Files already matching in size and hash are skipped. Each pending entry records the current
// hash, or null when absent, which Install later requires to be unchanged. Delta plans run off the
// calling thread, and their download sizes sum into total for progress.
var pending=new List<LauncherPending>();var deltaPlans=new Dictionary<string,DeltaPlan>();long total=0,done=0;foreach(var file in release.Files){var path=Target(root,file.Path,executable);if(File.Exists(path)&&new FileInfo(path).Length==file.Size&&await FileHash(path,ct).ConfigureAwait(false)==file.Sha256)continue;pending.Add(new(file.Path,File.Exists(path)?await FileHash(path,ct).ConfigureAwait(false):null));var deltaPlan=await Task.Run(()=>LauncherDelta.Plan(file,File.Exists(path)?path:null),ct).ConfigureAwait(false);deltaPlans[file.Path]=deltaPlan;total+=deltaPlan.DownloadSize;}
// The stage keeps the exact manifest bytes and signature so the helper can verify them
// independently of this process.
Atomic(Path.Combine(stage,"manifest.json"),bytes);Atomic(Path.Combine(stage,"manifest.sig"),sig);
// Blobs are named by content hash, and the staging folder is new for each run.
foreach(var entry in pending){var file=release.Files.Single(f=>f.Path==entry.Path);var target=Path.Combine(stage,file.Sha256+".blob");progress.Report(new("downloading","Atualizando…",total>0?done*100.0/total:0,true));
// Files with the same bytes share one blob, which is fetched once.
if(File.Exists(target)){done+=deltaPlans[file.Path].DownloadSize;continue;}
// Chunked files are rebuilt by LauncherDelta.Assemble, and each chunk request is capped at that
// chunk's declared size. Whole files take the branch below, which bounds the stream to the
// manifest size and checks the final hash.
if(file.Chunks!=null&&file.Chunks.Count>0){await LauncherDelta.Assemble(deltaPlans[file.Path],target,async(hash,size,token)=>await Limited(http,new Uri(new Uri(Feed),"chunks/"+hash),size,token).ConfigureAwait(false),n=>{done+=n;progress.Report(new("downloading","Atualizando…",total>0?done*100.0/total:100,true));},ct).ConfigureAwait(false);}
else{using var response=await http.GetAsync(new Uri(new Uri(Feed),"objects/"+file.Sha256),HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is long length&&length!=file.Size)throw new IOException("Tamanho do pacote não confere.");await using(var input=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))await using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072,true)){var buffer=new byte[131072];long written=0;int n;while((n=await input.ReadAsync(buffer,ct).ConfigureAwait(false))>0){written+=n;if(written>file.Size)throw new IOException("Pacote maior que o anunciado.");await output.WriteAsync(buffer.AsMemory(0,n),ct).ConfigureAwait(false);done+=n;progress.Report(new("downloading","Atualizando…",done*100.0/total,true));}if(written!=file.Size)throw new IOException("Download incompleto.");await output.FlushAsync(ct).ConfigureAwait(false);}if(await FileHash(target,ct).ConfigureAwait(false)!=file.Sha256)throw new IOException("O arquivo baixado não passou na verificação.");}
}
// If the executable was not pending, the current executable already has the release hash, so it is
// copied in as the blob. The helper is always a verified copy of the release's executable.
var executableEntry=release.Files.Single(f=>f.Path==Exe);var helper=Path.Combine(stage,"LauncherUpdate.exe");var blob=Path.Combine(stage,executableEntry.Sha256+".blob");if(!File.Exists(blob))File.Copy(Target(root,Exe,executable),blob,false);if(await FileHash(blob,ct).ConfigureAwait(false)!=executableEntry.Sha256)throw new IOException("Atualizador inválido.");File.Copy(blob,helper,false);
// The parent's pid and start time are both recorded so the helper can tell this process apart from
// a later one that reuses the pid.
using var parent=Process.GetCurrentProcess();var plan=new LauncherPlan(id,root,executable,parent.Id,parent.StartTime.ToUniversalTime().Ticks,pending);var planPath=Path.Combine(stage,"plan.json");Write(planPath,plan);var planHash=await FileHash(planPath,ct).ConfigureAwait(false);
// The plan hash travels on the command line, so any edit to plan.json after this point is detected
// by Apply.
var start=new ProcessStartInfo(helper){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=stage};start.ArgumentList.Add("--apply-launcher-update");start.ArgumentList.Add(planPath);start.ArgumentList.Add(planHash);
// The helper's start time is taken here to compare with the value the helper writes into
// armed.json.
using var process=Process.Start(start)??throw new IOException("Não foi possível preparar o atualizador.");var ticks=process.StartTime.ToUniversalTime().Ticks;try{
// Polls every 100 ms for up to 30 seconds. A helper that exits before arming counts as a failure.
var watch=Stopwatch.StartNew();while(watch.Elapsed<TimeSpan.FromSeconds(30)){ct.ThrowIfCancellationRequested();if(process.HasExited)throw new IOException("O atualizador não confirmou o preparo.");var marker=Path.Combine(stage,"armed.json");if(File.Exists(marker)){
// The marker must echo the plan hash and the helper's own pid and start time, proving it came from
// this helper for this plan.
var json=await File.ReadAllBytesAsync(marker,ct).ConfigureAwait(false);using var doc=JsonDocument.Parse(json);if(doc.RootElement.GetProperty("hash").GetString()!=planHash||doc.RootElement.GetProperty("pid").GetInt32()!=process.Id||doc.RootElement.GetProperty("ticks").GetInt64()!=ticks)throw new IOException("Confirmação do atualizador inválida.");
// activate carries the plan hash, which Apply compares before it waits for this process to exit.
progress.Report(new("restarting","Abrindo…",100,true));await Task.Delay(500,ct).ConfigureAwait(false);Atomic(Path.Combine(stage,"activate"),Encoding.UTF8.GetBytes(planHash));return true;}
// Any failure or cancellation writes cancelled, which makes a waiting helper return 1, and then
// rethrows.
await Task.Delay(100,ct).ConfigureAwait(false);}throw new IOException("Tempo de preparo da atualização excedido.");}catch{Atomic(Path.Combine(stage,"cancelled"),[]);throw;}
}
/// <summary>
/// Runs inside the helper. It returns 0 after installing and relaunching, and 1 otherwise, writing
/// the exception to error.txt in the stage when it can.
/// </summary>
internal static async Task<int>Apply(string planPath,string expectedHash){string stage=Path.GetDirectoryName(Path.GetFullPath(planPath))!;try{
Safe(planPath);if(await FileHash(planPath).ConfigureAwait(false)!=expectedHash)throw new IOException("Plano alterado.");var plan=JsonSerializer.Deserialize<LauncherPlan>(await File.ReadAllBytesAsync(planPath).ConfigureAwait(false),Json)??throw new IOException("Plano vazio.");
// The plan must sit in the cache folder derived from its own executable and id. That executable
// must lie directly in the plan's root.
if(stage!=Path.Combine(Cache(plan.Executable),plan.Id)||Path.GetFileName(planPath)!="plan.json"||Path.GetDirectoryName(Path.GetFullPath(plan.Executable))!=Path.GetFullPath(plan.Root))throw new IOException("Plano fora da instalação.");
var bytes=await File.ReadAllBytesAsync(Path.Combine(stage,"manifest.json")).ConfigureAwait(false);var sig=await File.ReadAllBytesAsync(Path.Combine(stage,"manifest.sig")).ConfigureAwait(false);var release=Verify(bytes,sig);
// The helper must be the release's executable, matching both the version it was built with and its
// own file hash.
if(Version.Parse(release.Version)!=Version.Parse(LauncherEdition.Version)||await FileHash(Environment.ProcessPath!).ConfigureAwait(false)!=release.Files.Single(f=>f.Path==Exe).Sha256)throw new IOException("Atualizador não corresponde ao pacote.");
if(plan.Pending.Count>5||plan.Pending.Select(f=>f.Path).Distinct(StringComparer.Ordinal).Count()!=plan.Pending.Count)throw new IOException("Plano duplicado.");
// Target throws for any path outside the allow-list, and every staged blob is re-hashed before
// arming.
foreach(var entry in plan.Pending){var file=release.Files.Single(f=>f.Path==entry.Path);Target(plan.Root,entry.Path,plan.Executable);if(await FileHash(Path.Combine(stage,file.Sha256+".blob")).ConfigureAwait(false)!=file.Sha256)throw new IOException("Staging alterado.");}
// Reading Handle opens the process first. Its start time and image path must then match the plan,
// so a reused pid is rejected.
using var parent=Process.GetProcessById(plan.ParentPid);_=parent.Handle;if(parent.StartTime.ToUniversalTime().Ticks!=plan.ParentTicks||!string.Equals(InstallationUseGuard.ReadImagePath(parent.Id),plan.Executable,StringComparison.OrdinalIgnoreCase))throw new IOException("Identidade do launcher mudou.");
var helperStarted=Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;Write(Path.Combine(stage,"armed.json"),new{hash=expectedHash,pid=Environment.ProcessId,ticks=helperStarted});var timer=Stopwatch.StartNew();
// Gives up without installing if the launcher cancels, exits before activating, or stays silent
// for two minutes.
while(!File.Exists(Path.Combine(stage,"activate"))){if(File.Exists(Path.Combine(stage,"cancelled"))||timer.Elapsed>TimeSpan.FromMinutes(2)||parent.HasExited)return 1;await Task.Delay(100);}
if(await File.ReadAllTextAsync(Path.Combine(stage,"activate"))!=expectedHash||File.Exists(Path.Combine(stage,"cancelled")))return 1;
// If the launcher has not exited within two minutes, the wait throws and the catch returns 1
// without installing.
using(var wait=new CancellationTokenSource(TimeSpan.FromMinutes(2)))await parent.WaitForExitAsync(wait.Token).ConfigureAwait(false);
await Install(plan,release,stage,bytes,sig).ConfigureAwait(false);Process.Start(new ProcessStartInfo(plan.Executable){UseShellExecute=true,WorkingDirectory=plan.Root});return 0;}catch(Exception e){try{File.WriteAllText(Path.Combine(stage,"error.txt"),e.ToString());}catch{}return 1;}}
/// <summary>
/// Retries only access-denied (5), sharing-violation (32) and lock-violation (33) failures, taken
/// from the HRESULT's low 16 bits.
/// </summary>
internal static bool RetryableReplace(Exception e)=>e is IOException or UnauthorizedAccessException&&((e.HResult&0xffff)is 5 or 32 or 33);
/// <summary>
/// Retries the move every 200 ms until the timeout, 150 seconds by default. A leftover pending file
/// is deleted only if it still holds the expected content.
/// </summary>
internal static async Task ReplacePending(string pending,string target,string expected,TimeSpan? timeout=null){
var watch=Stopwatch.StartNew();var limit=timeout??TimeSpan.FromSeconds(150);try{
for(;;){try{File.Move(pending,target,true);break;}catch(Exception e)when(RetryableReplace(e)&&watch.Elapsed<limit){await Task.Delay(200).ConfigureAwait(false);}}}
finally{if(File.Exists(pending)&&await FileHash(pending).ConfigureAwait(false)==expected)File.Delete(pending);}}
/// <summary>
/// afterWrite receives the count of files replaced so far. testKey replaces the embedded
/// verification key.
/// </summary>
internal static async Task Install(LauncherPlan plan,LauncherRelease release,string stage,byte[]bytes,byte[]sig,Action<int>? afterWrite=null,string? testKey=null){
// The manifest is verified again here. Any earlier interrupted transaction is rolled back before
// this one starts.
release=Verify(bytes,sig,testKey);Safe(plan.Root);var tx=Transaction(plan.Root,plan.Id);Directory.CreateDirectory(tx);await Recover(plan.Root,plan.Executable,testKey).ConfigureAwait(false);
// Each target must still hash to the value seen in Prepare. Existing files are backed up under the
// transaction folder and the backup is verified.
foreach(var entry in plan.Pending){var path=Target(plan.Root,entry.Path,plan.Executable);var before=File.Exists(path)?await FileHash(path).ConfigureAwait(false):null;if(before!=entry.Before)throw new IOException("O launcher mudou durante a atualização.");if(entry.Before!=null){var backup=Path.Combine(tx,"backup",entry.Path);Safe(backup);Directory.CreateDirectory(Path.GetDirectoryName(backup)!);File.Copy(path,backup,false);if(await FileHash(backup).ConfigureAwait(false)!=entry.Before)throw new IOException("Backup inválido.");}}
// The manifest and an installing journal are written before active.json points to this id, so
// Recover always finds a journal once active.json exists.
Atomic(Path.Combine(tx,"manifest.json"),bytes);Atomic(Path.Combine(tx,"manifest.sig"),sig);Write(Path.Combine(tx,"journal.json"),new LauncherJournal(plan.Id,plan.Executable,"installing",plan.Pending));Write(Active(plan.Root),plan.Id);
// Each blob is re-hashed, copied beside its target as a pending file, and then moved over the
// target with retries.
try{int written=0;foreach(var entry in plan.Pending){var file=release.Files.Single(f=>f.Path==entry.Path);var source=Path.Combine(stage,file.Sha256+".blob");if(await FileHash(source).ConfigureAwait(false)!=file.Sha256)throw new IOException("Conteúdo alterado.");var target=Target(plan.Root,entry.Path,plan.Executable);Safe(target);Directory.CreateDirectory(Path.GetDirectoryName(target)!);var pending=target+"."+plan.Id+".pending";File.Copy(source,pending,false);await ReplacePending(pending,target,file.Sha256).ConfigureAwait(false);afterWrite?.Invoke(++written);}
// On success the installed record is updated, the journal is marked complete and active.json is
// removed. On failure Recover restores the backups before the exception propagates.
Atomic(Path.Combine(Area(plan.Root),"installed.json"),bytes);Atomic(Path.Combine(Area(plan.Root),"installed.json.sig"),sig);Write(Path.Combine(tx,"journal.json"),new LauncherJournal(plan.Id,plan.Executable,"complete",plan.Pending));File.Delete(Active(plan.Root));}catch{await Recover(plan.Root,plan.Executable,testKey).ConfigureAwait(false);throw;}}
/// <summary>
/// With no active.json nothing is pending. The journal must match the id, this executable and the
/// five-file, unique-path limits. A complete journal only clears the marker, and any state other
/// than installing throws.
/// </summary>
internal static async Task Recover(string root,string executable,string? testKey=null){string active=Active(root);Safe(active);if(!File.Exists(active))return;var id=JsonSerializer.Deserialize<string>(await File.ReadAllBytesAsync(active).ConfigureAwait(false),Json)??"";var tx=Transaction(root,id);var journal=JsonSerializer.Deserialize<LauncherJournal>(await File.ReadAllBytesAsync(Path.Combine(tx,"journal.json")).ConfigureAwait(false),Json)??throw new IOException("Recuperação inválida.");if(journal.Id!=id||!string.Equals(journal.Executable,executable,StringComparison.OrdinalIgnoreCase)||journal.Pending.Count>5||journal.Pending.Select(f=>f.Path).Distinct(StringComparer.Ordinal).Count()!=journal.Pending.Count)throw new IOException("Recuperação não corresponde ao launcher.");if(journal.State=="complete"){File.Delete(active);return;}if(journal.State!="installing")throw new IOException("Estado de recuperação inválido.");
var bytes=await File.ReadAllBytesAsync(Path.Combine(tx,"manifest.json")).ConfigureAwait(false);var sig=await File.ReadAllBytesAsync(Path.Combine(tx,"manifest.sig")).ConfigureAwait(false);var release=Verify(bytes,sig,testKey);
// A file still at its old hash is left alone. A file that is neither old nor new throws and keeps
// the backups. A new file that did not exist before is deleted; otherwise the verified backup is
// restored through a temp copy and a move. active.json is removed only after every entry is
// handled.
foreach(var entry in journal.Pending){var file=release.Files.Single(f=>f.Path==entry.Path);var path=Target(root,entry.Path,executable);var current=File.Exists(path)?await FileHash(path).ConfigureAwait(false):null;if(current==entry.Before)continue;if(current!=file.Sha256)throw new IOException("Arquivo externo mudou; backup preservado.");if(entry.Before==null)File.Delete(path);else{var backup=Path.Combine(tx,"backup",entry.Path);Safe(backup);if(await FileHash(backup).ConfigureAwait(false)!=entry.Before)throw new IOException("Backup de recuperação alterado.");var temp=path+".recover-"+id;File.Copy(backup,temp,false);File.Move(temp,path,true);}}File.Delete(active);
}
}
