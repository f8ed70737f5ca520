/*
 * Renames top-level windows of a Main.exe process to the caption IXTERIO, but only when the
 * current caption is one of two accepted captions and the owning process's image path equals
 * Main.exe under the expected root. Watch and Refresh share Rename. Watch installs an
 * out-of-context WinEvent hook that reacts as windows are created, shown or renamed. Refresh
 * enumerates the windows of Main processes already running, once. Hook callbacks are delivered to
 * the thread that installed the hook, so that thread needs a message loop, and the returned object
 * must be disposed to remove the hook.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
namespace Jaldemex;

internal static class IxteRioWindowTitle
{
    private const string Title = "IXTERIO";

    private delegate bool WindowVisitor(nint window,nint state);
    /// <summary>
    /// Matches the WinEventProc signature. CaptionWatcher keeps its instance in a field because
    /// native code calls it long after SetWinEventHook returns.
    /// </summary>
    private delegate void WindowEvent(nint hook,uint kind,nint window,int objectId,int childId,uint thread,uint time);

    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowVisitor visitor,nint state);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window,out uint process);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowText(nint window,StringBuilder text,int count);
    [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern nint SendMessageTimeout(nint window,uint message,nint wParam,string text,uint flags,uint timeout,out nint result);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern nint OpenProcess(uint access,bool inherit,int id);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern bool QueryFullProcessImageName(nint process,int flags,StringBuilder path,ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("user32.dll",SetLastError=true)] private static extern nint SetWinEventHook(uint first,uint last,nint module,WindowEvent callback,uint process,uint thread,uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);

    // Dispara a partir do evento WinEvent real da janela, não do timing do processo.
    internal static IDisposable Watch(Func<string> root)=>new CaptionWatcher(root);

    private sealed class CaptionWatcher:IDisposable
    {
        private readonly WindowEvent callback;
        private nint hook;
        internal CaptionWatcher(Func<string> root)
        {
            callback=(_,kind,window,objectId,childId,_,_)=>
            {
                // Only the window object itself (objectId 0, childId 0) is handled, and only for
                // object create (0x8000), show (0x8002) and name change (0x800C). Name change lets
                // a caption set later be caught again.
                if(window==0||objectId!=0||childId!=0||kind is not (0x8000 or 0x8002 or 0x800C))return;
                // root is evaluated on every event, so the expected path follows its current
                // value. Any exception is swallowed rather than let out of the native callback.
                try{Rename(window,Path.GetFullPath(Path.Combine(root(),"Main.exe")));}catch{}
            };
            // Covers events 0x8000 through 0x800C for all processes and threads. Flag 2
            // (WINEVENT_SKIPOWNPROCESS) means events from the launcher's own windows are never
            // delivered.
            hook=SetWinEventHook(0x8000,0x800C,0,callback,0,0,2);
            if(hook==0)throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        /// <summary>
        /// Unhooks only once. KeepAlive keeps the delegate reachable until after unhooking, so
        /// native code cannot call a collected delegate.
        /// </summary>
        public void Dispose(){if(hook!=0){UnhookWinEvent(hook);hook=0;}GC.KeepAlive(callback);}
    }

    // Verifica o executável antes de alterar o nome.
    private static bool Rename(nint window,string expected)
    {
        // GetWindowText copies at most 255 characters here, so longer captions are truncated, and
        // a truncated caption cannot equal either accepted caption.
        var probe=new StringBuilder(256);GetWindowText(window,probe,probe.Capacity);
        // The comparison is case-insensitive. An exact "IXTERIO" passes here and is stopped by the
        // ordinal check below, while other casings go on to be renamed.
        if(!probe.ToString().Equals("Powered by MUDevs",StringComparison.OrdinalIgnoreCase)&&!probe.ToString().Equals("IXTERIO",StringComparison.OrdinalIgnoreCase))return false;
        // A caption that already reads Title is left alone: setting it again would raise another
        // name-change event, and the watcher would rename it again without end.
        if(probe.ToString()==Title)return false;
        GetWindowThreadProcessId(window,out var owner);
        // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, enough for QueryFullProcessImageName. A
        // process that cannot be opened leaves its window unchanged.
        var process=OpenProcess(0x1000,false,(int)owner);
        if(process==0)return false;
        try
        {
            var path=new StringBuilder(32768);var size=path.Capacity;
            // size goes in as the buffer capacity and comes back as the characters written. The
            // full image path must equal expected, ignoring case, so a Main.exe elsewhere is
            // skipped.
            if(!QueryFullProcessImageName(process,0,path,ref size)||!string.Equals(path.ToString(),expected,StringComparison.OrdinalIgnoreCase))return false;
            // Sends WM_SETTEXT (0x000C) with SMTO_ABORTIFHUNG and a 150 ms timeout, so a hung
            // window cannot stall the caller. The result is true only when the message was
            // delivered.
            return SendMessageTimeout(window,0x000C,0,Title,2,150,out var result)!=0;
        }
        finally{CloseHandle(process);}
    }

    // Corrige as janelas do processo já aberto do mesmo executável.
    internal static int Refresh(string root)
    {
        string expected=Path.GetFullPath(Path.Combine(root,"Main.exe"));int changed=0;
        // Candidates are picked by process name only; the image path check below filters them.
        foreach(var process in Process.GetProcessesByName("Main"))
        {
            using(process)
            {
                var owner=OpenProcess(0x1000,false,process.Id);if(owner==0)continue;
                try
                {
                    var path=new StringBuilder(32768);var size=path.Capacity;
                    if(!QueryFullProcessImageName(owner,0,path,ref size)||!string.Equals(path.ToString(),expected,StringComparison.OrdinalIgnoreCase))continue;
                    // EnumWindows visits the top-level windows of every process. Only windows
                    // owned by this process id reach Rename, and the closure counts successful
                    // renames for the return value.
                    EnumWindows((window,_)=>{GetWindowThreadProcessId(window,out var pid);if(pid==(uint)process.Id&&Rename(window,expected))changed++;return true;},0);
                }
                finally{CloseHandle(owner);}
            }
        }
        return changed;
    }
}
