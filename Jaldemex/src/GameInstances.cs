/*
 * Counts open game windows by inspecting processes named main and StartGame, and enforces a
 * per-game cap before another launch. Count passes NativeProcesses and the hashing LegendImage
 * check into CountProcesses, which asks CountsAsWindow about each probe, then raises the result to
 * any pending reservation. Callers get the count through RequireSlot and, after launching, record
 * it with Launched, which reserves one more slot for 30 seconds. The reservation table and the
 * image-hash cache are static and shared by all calls. FloatingWindow is a captionless form that
 * supplies its own edge hit-testing for resizing.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace Jaldemex;
/// <summary>
/// The delegates let callers supply fake processes; for native probes each call reads HasExited or
/// the image path at that moment.
/// </summary>
internal sealed record GameProcessProbe(int Id,string Name,Func<bool> HasExited,Func<string> ReadImagePath);
static class GameInstances {
 internal const int Maximum=3;
 /// <summary>
 /// ixterio allows five windows and every other game Maximum.
 /// </summary>
 internal static int MaximumFor(string game)=>game=="ixterio"?5:Maximum;
 /// <summary>
 /// Returns count unchanged while it is below the cap and throws IOException once it reaches the
 /// cap: for titan a count of 3 throws, while for ixterio 4 passes and 5 throws.
 /// </summary>
 internal static int ValidateSlot(int count,string game){var max=MaximumFor(game);return count>=max?throw new IOException(max==5?"Limite de cinco jogos abertos. Feche um para abrir outro.":"Limite de três jogos abertos. Feche um para abrir outro."):count;}
 // The fixed Main and starter digests are an allow-list, not a size/name fingerprint.
 internal static bool IsLegendImage(string name,long length,string digest) =>
  name.Equals("main",StringComparison.OrdinalIgnoreCase)&&length==32235344&&digest.Equals("ec9d150ab9f87a152e6e50a2d6b59b16df10f62a0575c3b9ebc40cd50c7e64b7",StringComparison.OrdinalIgnoreCase)||
  !name.Equals("main",StringComparison.OrdinalIgnoreCase)&&name.Equals("StartGame",StringComparison.OrdinalIgnoreCase)&&length==339496&&digest.Equals("9c5e2ab23bbf9a2dc2e5f012c8e605390c3cd626865036b04b96a3f5b9032905",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Results, false ones included, are cached per name and path and reused until the file's length
 /// or last-write time changes. The file is hashed only when the exact-case name and size already
 /// match, and the share flags let it be read while another process holds it open. A missing file
 /// throws from FileInfo.Length, which CountsAsWindow treats as an unreadable identity.
 /// </summary>
 static bool LegendImage(string name,string path)
 {
  var info=new FileInfo(path);long length=info.Length;long write=info.LastWriteTimeUtc.Ticks;var key=name+":"+path;
  if(legendImages.TryGetValue(key,out var old)&&old.Length==length&&old.Write==write)return old.Fixed;
  bool result=false;
  if(name=="main"&&length==32235344||name=="StartGame"&&length==339496)
   using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete))
    result=IsLegendImage(name,length,Convert.ToHexString(SHA256.HashData(stream)));
  legendImages[key]=(length,write,result);return result;
 }
 /// <summary>
 /// Clients and starters are not summed: 2 clients and 1 starter give 2.
 /// </summary>
 internal static int VisibleCount(int clients,int starters)=>Math.Max(clients,starters);
 /// <summary>
 /// A backslash is appended after trimming, so a root ending in Legend does not match files under
 /// LegendOther. The root path itself does not count as inside, and neither does null.
 /// </summary>
 internal static bool InRoot(string root,string? path)=>path is not null&&Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Only these exception types mean the identity could not be read; any other exception propagates
 /// out of the count.
 /// </summary>
 static bool IdentityReadFailed(Exception error)=>error is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or System.Security.SecurityException or IOException or NotSupportedException;
 /// <summary>
 /// For ixterio an unreadable image path or identity counts as a window unless the process is seen to
 /// have exited. For other games only a readable path under root counts.
 /// </summary>
 static bool CountsAsWindow(string root,string game,GameProcessProbe process,Func<string,string,bool> isLegendImage)
 {
  try{
   if(process.HasExited())return false;
   var path=process.ReadImagePath();
   // For ixterio the root is ignored: a blank path counts, and otherwise the image must pass the
   // supplied check. Other games need a path under root.
   var matches=game=="ixterio"
    ?(string.IsNullOrWhiteSpace(path)||isLegendImage(process.Name,path!))
    :InRoot(root,path);
   if(!matches)return false;
   // Discard a PID reused between the name/path read and this confirmed counted window.
   return!process.HasExited();
  }catch(Exception error)when(IdentityReadFailed(error))
  {
   // If the exit recheck itself fails, that failure is swallowed and the ixterio window still
   // counts.
   if(game!="ixterio")return false;
   try{if(process.HasExited())return false;}
   catch(Exception recheck)when(IdentityReadFailed(recheck)){}
   return true;
  }
 }
 /// <summary>
 /// Names are compared exactly, so MAIN is skipped. Each process ID is counted once: probes
 /// main#10, main#10 and StartGame#11 that all pass give (1,1). An ID that fails is not recorded,
 /// so a later probe with that ID is checked again.
 /// </summary>
 internal static (int Client,int Starter) CountProcesses(string root,string game,IEnumerable<GameProcessProbe> processes,Func<string,string,bool> isLegendImage)
 {
  int client=0,starter=0;var seen=new HashSet<int>();
  foreach(var process in processes)
  {
   if(process.Name is not("main" or "StartGame"))continue;
   if(seen.Contains(process.Id)||!CountsAsWindow(root,game,process,isLegendImage))continue;
   seen.Add(process.Id);
   if(process.Name=="main")client++;else starter++;
  }
  return(client,starter);
 }
 internal static IEnumerable<GameProcessProbe> NativeProcesses()
 {
  // Each Process is disposed when enumeration moves past it, so a probe's delegates must be used
  // before the next item is requested, as CountProcesses does.
  foreach(var name in new[]{"main","StartGame"})
   foreach(var process in Process.GetProcessesByName(name))
    using(process)yield return new GameProcessProbe(process.Id,name,()=>process.HasExited,()=>IxteRio.Launcher.InstallationUseGuard.ReadImagePath(process.Id));
 }
 internal static int Count(string root,string game="titan")
 {
  var(current,pendingStarter)=CountProcesses(root,game,NativeProcesses(),LegendImage);
  // All ixterio installations share a single reservation.
  string key=game=="ixterio"?"LEGEND-ALL-INSTALLATIONS":Path.GetFullPath(root);
  if(reservations.TryGetValue(key,out var reserved))
  {
   // The reservation ends once visible clients alone reach it or it expires, and until then it
   // raises the count. Example: Launched with before 1 reserves 2, so with one client showing
   // Count returns 2 until a second client appears or 30 seconds pass.
   if(current>=reserved.Count||DateTime.UtcNow>=reserved.Until)reservations.Remove(key);
   else return Math.Max(VisibleCount(current,pendingStarter),reserved.Count);
  }
  return VisibleCount(current,pendingStarter);
 }
 internal static int RequireSlot(string root,string game="titan")=>ValidateSlot(Count(root,game),game);
 /// <summary>
 /// before should be the count obtained just before launching; a new call replaces any reservation
 /// for the key and restarts its 30 seconds.
 /// </summary>
 internal static void Launched(string root,int before,string game="titan") =>reservations[game=="ixterio"?"LEGEND-ALL-INSTALLATIONS":Path.GetFullPath(root)]=(before+1,DateTime.UtcNow.AddSeconds(30));
 /// <summary>
 /// Both tables compare keys ignoring case.
 /// </summary>
 static readonly Dictionary<string,(int Count,DateTime Until)>reservations=new(StringComparer.OrdinalIgnoreCase);static readonly Dictionary<string,(long Length,long Write,bool Fixed)>legendImages=new(StringComparer.OrdinalIgnoreCase);
}
/// <summary>
/// A form whose style drops the standard caption but keeps a thick frame, with resizing edges
/// supplied by WndProc below.
/// </summary>
class FloatingWindow:Form { [StructLayout(LayoutKind.Sequential)]struct Margins { internal int Left,Right,Top,Bottom; }
 const int WS_CAPTION=0xC00000,WS_THICKFRAME=0x40000,WS_SYSMENU=0x80000,WS_MINIMIZEBOX=0x20000,WS_MAXIMIZEBOX=0x10000;
 [DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(nint window,int attribute,ref int value,int size);
 [DllImport("dwmapi.dll")]static extern int DwmExtendFrameIntoClientArea(nint window,ref Margins margins);
 [DllImport("user32.dll")]static extern bool ReleaseCapture();
 [DllImport("user32.dll")]static extern nint SendMessageW(nint window,uint message,nint wParam,nint lParam);
 /// <summary>
 /// Read when the handle is created: the caption bit is cleared, the thick frame and system menu
 /// are kept, and the minimize and maximize boxes follow the form's properties.
 /// </summary>
 protected override CreateParams CreateParams { get { var p=base.CreateParams;
  p.Style=(p.Style&~WS_CAPTION)|WS_THICKFRAME|WS_SYSMENU;
  if(MinimizeBox)p.Style|=WS_MINIMIZEBOX;
  if(MaximizeBox)p.Style|=WS_MAXIMIZEBOX;
  return p; } }
 protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);ApplyFloatingChrome();}
 /// <summary>
 /// Does nothing before the handle exists; OnHandleCreated calls it, so a recreated handle gets the
 /// same attributes. The DWM return codes are ignored, and the frame is extended one pixel into the
 /// client area at the bottom only.
 /// </summary>
 protected void ApplyFloatingChrome(){if(!IsHandleCreated)return;int cornerRound=2,dark=1,transparent=-2;DwmSetWindowAttribute(Handle,33,ref cornerRound,4);DwmSetWindowAttribute(Handle,20,ref dark,4);DwmSetWindowAttribute(Handle,34,ref transparent,4);var margins=new Margins{Bottom=1};DwmExtendFrameIntoClientArea(Handle,ref margins);}
 /// <summary>
 /// Mouse capture is released before the message is sent, and SendMessageW returns only after the
 /// window has processed it.
 /// </summary>
 internal void DragWindow(){ReleaseCapture();SendMessageW(Handle,0xA1,2,0);} 
 protected override void WndProc(ref Message m)
 {
  // With a nonzero wParam this message is answered with 0 and never reaches base.WndProc.
  if(m.Msg==0x83&&m.WParam!=0){m.Result=0;return;}
  if(m.Msg==0x84&&WindowState==FormWindowState.Normal)
  {
   // Coordinates are split into 16-bit halves and cast to short, so negative screen positions stay
   // negative (0xFFF0 becomes -16). The grip scales with DPI but is never under 6: 96 DPI gives 6
   // and 144 gives 9.
   long pos=m.LParam.ToInt64();var point=PointToClient(new Point((short)(pos&0xffff),(short)((pos>>16)&0xffff)));int grip=Math.Max(6,DeviceDpi*6/96);
   bool left=point.X<grip,right=point.X>=ClientSize.Width-grip,top=point.Y<grip,bottom=point.Y>=ClientSize.Height-grip;
   // Corners win over edges: top-left 13, top-right 14, top 12, bottom-left 16, bottom-right 17,
   // bottom 15, left 10, right 11. The interior gives 0 and falls through to base handling, and
   // only a window in the normal state gets these edges.
   int hit=top?(left?13:right?14:12):bottom?(left?16:right?17:15):left?10:right?11:0;
   if(hit!=0){m.Result=(nint)hit;return;}
  }
  base.WndProc(ref m);
 }
}
