/*
 * Entry point that dispatches on command-line arguments. Modes matched by exact position run first
 * and return with an exit code. Test switches found anywhere in the list run later, under a
 * test-specific mutex. Otherwise a named mutex keeps one launcher per session, and a second start
 * restores and focuses the window of the one already running. The main window opens only after the
 * terms dialog returns OK.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaldemex;

internal static class Program
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd,int cmd);
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)] private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    internal static bool TestMode;

    [STAThread]
    static void Main(string[] args)
    {
        // Audit mode only reads. It counts running instances for the current directory and asks
        // the same slot validation whether a new launch would be refused, without starting a game.
        if(args.Length==2&&args[0]=="--legend-session-limit-audit")
        {
            try
            {
                // Usa a mesma contagem e a mesma validação da troca real de jogador.
                var total=GameInstances.Count(Environment.CurrentDirectory,"ixterio");
                bool blocked=false;
                // ValidateSlot signals a full set by throwing IOException. Any other exception
                // falls to the outer catch, which reports identityUnavailable with exit code 2.
                try{GameInstances.ValidateSlot(total,"ixterio");}
                catch(IOException){blocked=true;}
                // maximum is the literal 5 written into the report; it is not read from
                // ValidateSlot.
                File.WriteAllText(args[1],JsonSerializer.Serialize(new{readOnly=true,count=total,maximum=5,wouldBlockNewLaunch=blocked,gameStarted=false,version=LauncherEdition.Version}));
                Environment.ExitCode=0;
            }
            catch(Exception error)
            {File.WriteAllText(args[1],JsonSerializer.Serialize(new{readOnly=true,identityUnavailable=true,error=error.Message,gameStarted=false}));Environment.ExitCode=2;}
            return;
        }

        if(args.Length==4&&args[0]=="--discord-presence")
        {
            Environment.ExitCode=DiscordGamePresence.Run(args[1],args[2],args[3]).GetAwaiter().GetResult();
            return;
        }
        if(args.Length==2&&args[0]=="--discord-presence-self-test")
        {
            Environment.ExitCode=DiscordPresenceTests.Run(args[1]).GetAwaiter().GetResult();
            return;
        }
        if(args.Length==3&&args[0]=="--start-ixterio-caption")
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new CaptionGameLaunch(args[1],args[2]));
            return;
        }
        if(args.Length==3&&args[0]=="--apply-launcher-update")
        {
            Environment.ExitCode=LauncherUpdates.Apply(args[1],args[2]).GetAwaiter().GetResult();
            return;
        }
        if(args.Length==3&&args[0]=="--build-launcher-blocks")
        {Environment.ExitCode=LauncherChunkPublisher.Build(args[1],args[2]);return;}
        if(args.Length==3&&args[0]=="--installer-test")
        {TestMode=true;Environment.ExitCode=InstallerEngineTests.Run(args[1],args[2]).GetAwaiter().GetResult();return;}
        if(args.Length>0&&args[0]=="--install")
        {ApplicationConfiguration.Initialize();Environment.ExitCode=InstallerWizard.Run();return;}
        if(args.Length==2&&args[0]=="--installer-preview")
        {ApplicationConfiguration.Initialize();Environment.ExitCode=InstallerWizard.Preview(args[1]);return;}
        if(args.Length==2&&args[0]=="--check-launcher-feed")
        {
            try
            {
                var events=new List<LauncherUpdateStatus>();
                // With no synchronization context yet in Main, Progress callbacks may run on
                // thread-pool threads, hence the lock. Prepare's result is written to the report
                // as restarting.
                bool available=LauncherUpdates.Prepare(new Progress<LauncherUpdateStatus>(p=>{lock(events)events.Add(p);}),default).GetAwaiter().GetResult();
                File.WriteAllText(args[1],JsonSerializer.Serialize(new{passed=true,restarting=available,version=LauncherEdition.Version},HubFiles.Json));
                Environment.ExitCode=0;
            }
            catch(Exception error)
            {
                // The full exception text, stack trace included, goes to the report, and exit code
                // 1 marks failure.
                File.WriteAllText(args[1],JsonSerializer.Serialize(new{passed=false,error=error.ToString()},HubFiles.Json));
                Environment.ExitCode=1;
            }
            return;
        }
        bool exerciseLanguageOnly=args.Contains("--language-ui-test");
        // The language UI test counts as an operation test, so it also needs the test profile and
        // uses the test mutex.
        bool exerciseOperations=(args.Contains("--lifecycle-test")||args.Contains("--settings-test"))||exerciseLanguageOnly;
        // TestMode is set before the self-test branch returns, so the self-tests run with it set.
        TestMode=args.Contains("--self-test")|exerciseOperations;
        if(args.Contains("--self-test")){Environment.ExitCode=SelfTests.Run();return;}
        // Operation tests refuse to run without JALDEMEX_TEST_PROFILE and exit with 2.
        if(exerciseOperations&&string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("JALDEMEX_TEST_PROFILE")))
        {Environment.ExitCode=2;return;}
        // Test runs use the edition id plus the first 16 hex characters (8 bytes) of SHA-256 over
        // HubFiles.Base, so runs with different bases do not block each other or the real
        // launcher. The Local\ prefix scopes the name to the current session.
        string name=exerciseOperations?
            @"Local\JaldemexGames.Test."+LauncherEdition.Id+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(HubFiles.Base))).Substring(0,16):
            @"Local\"+LauncherEdition.Id;
        // The mutex is created owned, and the using keeps it until Main returns, which covers the
        // whole life of the window.
        using var mutex=new Mutex(true,name,out var created);
        // A concurrent test run with the same name exits with code 3 instead of focusing a window.
        if(!created&&exerciseOperations){Environment.ExitCode=3;return;}
        if(!created)
        {
            // Restores (9, SW_RESTORE) and brings to the foreground the first other process of
            // this edition that has a main window. If none has one, this start exits without
            // showing anything.
            foreach(var process in Process.GetProcessesByName(LauncherEdition.ProcessName))using(process)
            if(process.Id!=Environment.ProcessId&&process.MainWindowHandle!=0)
            {ShowWindow(process.MainWindowHandle,9);SetForegroundWindow(process.MainWindowHandle);return;}
            return;
        }
        // Essa identidade usa recursos do launcher (pin e agrupamento), não dos jogos registrados.
        SetCurrentProcessExplicitAppUserModelID(LauncherEdition.Id);
        ApplicationConfiguration.Initialize();
        if(exerciseLanguageOnly){Environment.ExitCode=LauncherUiOnlyTests.Run();return;}
        if(exerciseOperations){Environment.ExitCode=LifecycleTests.Run(args.Contains("--settings-test"));return;}
        // The terms dialog gates startup; any result other than OK ends the process before the hub
        // window exists.
        using(var termsGate=new LauncherStartup(null))if(termsGate.ShowDialog()!=DialogResult.OK)return;
        // UI-thread exceptions are logged and shown without ending the message loop. Exceptions
        // that escape Application.Run itself are caught on the next line.
        Application.ThreadException+=(_,e)=>{HubFiles.Log(e.Exception);MessageBox.Show("O launcher encontrou um problema. Seus jogos foram preservados.\n"+e.Exception.Message,"NEW GAMES");};
        try{Application.Run(new HubWindow());}catch(Exception error){HubFiles.Log(error);MessageBox.Show(error.Message,"NEW GAMES");}
    }
}
