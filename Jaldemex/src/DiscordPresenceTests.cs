/*
 * Runs a self-contained check suite for the presence feature and writes the outcome as JSON to the
 * report path. It first checks DiscordGamePresence's pure helpers (game path matching, mutex
 * naming, activity JSON and the preference file). It then checks DiscordPresenceRpc's frame
 * reading against in-memory streams. Last, it runs a scripted exchange over a private named pipe,
 * where a server task plays the remote peer. Checks run in order and the first failure stops the
 * run; the client calls Pump only after the server sets pingHandled, which happens once its second
 * ping has been echoed.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using IxteRio.Updater;
namespace Jaldemex;
static class DiscordPresenceTests {
 /// <summary>
 /// Returns 0 and writes passed=true with the check count when every check passes; any exception
 /// returns 1 and writes passed=false with the number of checks passed before it and the exception
 /// text.
 /// </summary>
 internal static async Task<int> Run(string report) {
  var checks=0;
  // A failed check throws an Exception carrying the check's name, so the run stops at the first
  // failure and checks counts only the passes before it.
  void Ok(bool ok,string name){if(!ok)throw new Exception(name);checks++;}
  try {
   // The random suffix keeps runs apart; the directory is not created until the preference checks,
   // so the path checks below run against paths that do not exist on disk.
   var root=Path.Combine(Path.GetTempPath(),"IXTERIO-presence-test-"+Guid.NewGuid().ToString("N"));
   var legend=Path.Combine(root,"Legend");var titan=Path.Combine(root,"Titan");
   Ok(DiscordGamePresence.IsGame(legend,Path.Combine(legend,"Main.exe")),"Legend image");
   Ok(DiscordGamePresence.IsGame(titan,Path.Combine(titan,"bin","MAIN.EXE")),"Titan nested image");
   // legend+"Other" has Legend's text as a prefix, so this expects matching to need a separator
   // after the root, not a plain string prefix.
   Ok(!DiscordGamePresence.IsGame(legend,Path.Combine(legend+"Other","Main.exe")),"Sibling root excluded");
   Ok(!DiscordGamePresence.IsGame(legend,Path.Combine(legend,"StartGame.exe")),"Starter is not playing");
   Ok(!DiscordGamePresence.IsGame(legend,null),"Unknown identity excluded");
   Ok(!DiscordGamePresence.IsGame(legend,Path.Combine(titan,"Main.exe")),"Other realm excluded");
   // Expects the same mutex name for the root and its upper-case form.
   Ok(DiscordGamePresence.MutexName(root)==DiscordGamePresence.MutexName(root.ToUpperInvariant()),"Singleton path normalized");
   var both=new[]{new PresenceGame("legend",1,100),new PresenceGame("titan",2,200)};
   // Serializing as object makes System.Text.Json write the runtime type's properties, so the
   // checks see whatever shape Activity actually returns.
   var json=JsonSerializer.Serialize<object>(DiscordGamePresence.Activity([both[0]]));
   using(var doc=JsonDocument.Parse(json)){
    var a=doc.RootElement;
    Ok(a.GetProperty("name").GetString()=="IXTERIO"&&a.GetProperty("type").GetInt32()==0,"Playing IXTERIO");
    Ok(a.GetProperty("details").GetString()=="Legend"&&a.GetProperty("state").GetString()=="Season 21","Legend label");
    Ok(a.GetProperty("timestamps").GetProperty("start").GetInt64()==100,"Unix seconds");
    Ok(a.GetProperty("buttons").GetArrayLength()==2,"Official actions");
   }
   var titanJson=JsonSerializer.Serialize<object>(DiscordGamePresence.Activity([both[1]]));
   using(var doc=JsonDocument.Parse(titanJson)){Ok(doc.RootElement.GetProperty("details").GetString()=="Titan"&&doc.RootElement.GetProperty("state").GetString()=="Season 6.3","Titan label");}
   // Titan is passed first, yet the expected label lists Legend first and the start is 100, the
   // smaller of the two inputs, not 200.
   using(var doc=JsonDocument.Parse(JsonSerializer.Serialize<object>(DiscordGamePresence.Activity([both[1],both[0]])))){
    Ok(doc.RootElement.GetProperty("details").GetString()=="Legend + Titan"&&doc.RootElement.GetProperty("timestamps").GetProperty("start").GetInt64()==100,"Both realms preserve elapsed start");
   }
   // An empty game list must throw ArgumentException rather than produce an activity.
   var rejected=false;try{DiscordGamePresence.Activity([]);}catch(ArgumentException){rejected=true;}Ok(rejected,"No fake idle presence");
   // Reuses the Legend-only activity JSON and requires that none of these four property names
   // appear at its top level.
   using(var doc=JsonDocument.Parse(json)){var a=doc.RootElement;Ok(!a.TryGetProperty("account",out _)&&!a.TryGetProperty("character",out _)&&!a.TryGetProperty("secrets",out _)&&!a.TryGetProperty("token",out _),"Private identity absent");}
   Directory.CreateDirectory(root);
   var prefs=Path.Combine(root,"preferences.json");
   // With no file present, presence counts as enabled, while a file that does not parse must
   // disable it; the finally deletes the file before the folder because a non-recursive
   // Directory.Delete fails on a non-empty directory.
   try{
    Ok(DiscordGamePresence.Enabled(prefs),"Missing old preference compatible");
    File.WriteAllText(prefs,"{\"discordPresenceEnabled\":false}");Ok(!DiscordGamePresence.Enabled(prefs),"Player opt out");
    File.WriteAllText(prefs,"{\"discordPresenceEnabled\":true}");Ok(DiscordGamePresence.Enabled(prefs),"Player opt in");
    File.WriteAllText(prefs,"broken");Ok(!DiscordGamePresence.Enabled(prefs),"Invalid privacy preference fails closed");
   }finally{if(File.Exists(prefs))File.Delete(prefs);Directory.Delete(root);}
   // Each frame has an eight-byte header: opcode 1 in the first four little-endian bytes and the
   // body length in the next four. Lengths -1 and 65537 must be refused with InvalidDataException.
   foreach(var bad in new[]{-1,65537}){var frame=new byte[8];BinaryPrimitives.WriteInt32LittleEndian(frame,1);BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4),bad);using var rpc=new DiscordPresenceRpc(new MemoryStream(frame));bool denied=false;try{await rpc.Read(CancellationToken.None);}catch(InvalidDataException){denied=true;}Ok(denied,"Bounded IPC frame");}
   {var frame=new byte[8];BinaryPrimitives.WriteInt32LittleEndian(frame,1);BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4),10);using var rpc=new DiscordPresenceRpc(new MemoryStream(frame));bool denied=false;try{await rpc.Read(CancellationToken.None);}catch(EndOfStreamException){denied=true;}Ok(denied,"Truncated IPC frame");}

   var pipeName="IXTERIO-Test-"+Guid.NewGuid().ToString("N");
   using var server=new NamedPipeServerStream(pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
   // One 15-second token bounds every wait on both sides, so a stalled peer fails the run instead
   // of hanging it.
   using var ct=new CancellationTokenSource(15000);
   // RunContinuationsAsynchronously keeps the client's continuation from running inline on the
   // server task when the result is set.
   var pingHandled=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
   // Server script: read the handshake, ping and expect the echo, send READY, answer SET_ACTIVITY
   // with the same nonce, ping again, then expect a clearing SET_ACTIVITY whose activity is null.
   var serving=Task.Run(async()=>{
    await server.WaitForConnectionAsync(ct.Token);
    using var peer=new DiscordPresenceRpc(server);
    var hello=await peer.Read(ct.Token);Ok(hello.opcode==0,"IPC handshake opcode");
    using(var doc=JsonDocument.Parse(hello.body))Ok(doc.RootElement.GetProperty("client_id").GetString()=="YOUR_DISCORD_APPLICATION_ID"&&doc.RootElement.GetProperty("v").GetInt32()==1,"Public app ID handshake");
    await peer.Write(3,Encoding.UTF8.GetBytes("ping"),ct.Token);
    var pong=await peer.Read(ct.Token);Ok(pong.opcode==4&&Encoding.UTF8.GetString(pong.body)=="ping","Handshake ping");
    await peer.Write(1,Encoding.UTF8.GetBytes("{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"user\":{\"id\":\"fixture\"}}}"),ct.Token);
    var command=await peer.Read(ct.Token);
    using(var doc=JsonDocument.Parse(command.body)){var r=doc.RootElement;Ok(command.opcode==1&&r.GetProperty("cmd").GetString()=="SET_ACTIVITY","SET_ACTIVITY opcode");Ok(r.GetProperty("args").GetProperty("activity").GetProperty("details").GetString()=="Legend","Activity transmitted");await peer.Write(1,JsonSerializer.SerializeToUtf8Bytes(new{cmd="SET_ACTIVITY",nonce=r.GetProperty("nonce").GetString(),data=new{accepted=true}}),ct.Token);}
    await peer.Write(3,Encoding.UTF8.GetBytes("server-ping"),ct.Token);
    var serverPing=await peer.Read(ct.Token);Ok(serverPing.opcode==4&&Encoding.UTF8.GetString(serverPing.body)=="server-ping","Receiver services Discord heartbeat");
    // Set only after the second echo arrives; the client waits on it before calling Pump.
    pingHandled.TrySetResult(true);
    var clear=await peer.Read(ct.Token);using(var doc=JsonDocument.Parse(clear.body)){var r=doc.RootElement;Ok(r.GetProperty("args").GetProperty("activity").ValueKind==JsonValueKind.Null,"Clear presence on exit");await peer.Write(1,JsonSerializer.SerializeToUtf8Bytes(new{cmd="SET_ACTIVITY",nonce=r.GetProperty("nonce").GetString(),data=(object?)null}),ct.Token);}
   });
   // A failed check in the server task ends the client's wait on pingHandled with that failure.
   _=serving.ContinueWith(t=>pingHandled.TrySetException(t.Exception!.InnerExceptions),TaskContinuationOptions.OnlyOnFaulted);
   using var client=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
   await client.ConnectAsync(ct.Token);
   using(var live=new DiscordPresenceRpc(client)){
    await live.Handshake();
    await live.SetActivity(DiscordGamePresence.Activity([both[0]]));
    // Waits for the server's heartbeat check to finish, or for a server-side failure forwarded by
    // the continuation above.
    await pingHandled.Task.WaitAsync(ct.Token);
    await live.Pump();
    // Passing null sends the clearing command that the server's final read expects.
    await live.SetActivity(null);
   }
   // Awaiting the server task rethrows any check it failed, and the catch turns that into a failed
   // report.
   await serving;
   File.WriteAllText(report,JsonSerializer.Serialize(new{passed=true,checks,version=LauncherEdition.Version,transport="local named-pipe fixture",realProfileModified=false,tokenRead=false,liveGameStarted=false,serverModified=false},HubFiles.Json));
   return 0;
  }catch(Exception e){File.WriteAllText(report,JsonSerializer.Serialize(new{passed=false,checks,error=e.ToString()},HubFiles.Json));return 1;}
 }
}
