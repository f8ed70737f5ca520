/*
 * Runs self-checks of the game window counting and slot rules, returning how many passed and
 * throwing on the first failure. Each check builds fake process probes and passes them through
 * GameInstances.CountProcesses with a fixture classifier. VisibleCount then reduces the result to
 * a number, which is compared directly or passed to ValidateSlot through Blocked. The probes'
 * delegates simulate exits, unreadable paths and exceptions at chosen moments, which fixes when an
 * uncertain process is counted rather than ignored.
 */
using System.ComponentModel;
using System.IO;
using IxteRio.Launcher;
using Titan.Launcher;

namespace Jaldemex;

internal static class GameInstancesTests
{
    /// <summary>
    /// A normal return means every check passed, because Check throws an Exception naming the first
    /// check that fails.
    /// </summary>
    internal static int Run()
    {
        int checks = 0;
        string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "IxteRioCountFixture"));
        void Check(bool pass, string name)
        {
            if (!pass) throw new Exception("Game window count: " + name);
            checks++;
        }
        // Uses the ixterio rules and the IsKnown classifier unless told otherwise; the checks
        // expect the result to be the larger of the client and starter counts, so two Main and one
        // StartGame give 2.
        int Visible(IEnumerable<GameProcessProbe> probes, string game = "ixterio", Func<string, string, bool>? classifier = null)
        {
            var counted = GameInstances.CountProcesses(root, game, probes, classifier ?? IsKnown);
            return GameInstances.VisibleCount(counted.Client, counted.Starter);
        }
        bool classified = false;
        // Records whether it was called, so the unknown-path check can prove an unknown (null) path never
        // reaches the classifier.
        bool Unrelated(string _, string __)
        {
            classified = true;
            return false;
        }
        Check(Visible([]) == 0, "empty inventory");
        Check(Visible([Pid(1)]) == 1, "protected Main consumes one slot");
        // Blank and whitespace image paths are expected to be treated like an unknown path, which
        // ixterio counts.
        Check(Visible([Pid(1, image: "")]) == 1, "empty image path conservatively counted");
        Check(Visible([Pid(1, image: "  \t")]) == 1, "whitespace image path conservatively counted");
        Check(!Blocked(Visible([Pid(1)])), "protected first slot allows next launch");
        Check(Visible([Pid(1, "StartGame")]) == 1, "protected starter consumes one slot");
        // The same PID listed twice counts once, yet the next two checks expect a reused PID to
        // count when its earlier entry was dropped as exited or unrelated.
        Check(Visible([Pid(1), Pid(1)]) == 1, "duplicate PID consumes one slot");
        Check(Visible([new(7, "main", () => true, () => null), Pid(7, "StartGame")]) == 1,
            "PID reused after exited Main still counts new starter");
        Check(Visible([Pid(7, image: @"C:/Other/Main.exe"), Pid(7, image: @"D:/B/Main.exe")]) == 1,
            "PID reused after unrelated image still counts new LEGEND");
        Check(Visible([Pid(1), Pid(2, "StartGame")]) == 1, "starter and Main not double counted");
        Check(Visible([Pid(1), Pid(2), Pid(3, "StartGame")]) == 2, "max of clients and starters");
        Check(Visible([Pid(1, "unrelated")]) == 0, "unsupported process name ignored");
        // C:/Other/Main.exe falls to the default arm of IsKnown and must not count, while the two
        // listed Main paths count even on different drives.
        Check(Visible([Pid(1, image: @"C:/Other/Main.exe")]) == 0, "known unrelated MU excluded");
        Check(Visible([Pid(1, image: @"C:/A/Main.exe"), Pid(2, image: @"D:/B/Main.exe")]) == 2,
            "official digest counts across installations");
        Check(Visible([Pid(1, "StartGame", @"C:/A/StartGame.exe")]) == 1, "official starter digest");
        classified = false;
        Check(Visible([Pid(1)], classifier: Unrelated) == 1 && !classified,
            "unknown path never treated as mismatch");
        Check(Visible([new GameProcessProbe(1, "main", () => true, () => throw new Exception("Exited path must not be read"))]) == 0,
            "exited process skipped before read");
        // The exit delegate returns false on its first call (observed 1) and true from then on
        // (observed 2), modelling an exit between two liveness queries; each of these races is
        // expected to drop the process.
        int observed = 0; bool AbruptExit() => ++observed > 1;
        Check(Visible([new GameProcessProbe(1, "main", AbruptExit, () => null)]) == 0,
            "exit race after unreadable path skipped");
        observed = 0; bool AbruptIdentityExit() => ++observed > 1;
        Check(Visible([new GameProcessProbe(1, "main", AbruptIdentityExit, () => @"C:/A/Main.exe")]) == 0,
            "exit race after identity read skipped");
        observed = 0; bool UnauthorizedExit() => ++observed > 1;
        Check(Visible([new GameProcessProbe(1, "main", UnauthorizedExit,
            () => throw new Win32Exception(5))]) == 0, "exit during access error skipped");
        observed = 0; bool AbruptImageExit() => ++observed > 1;
        Check(Visible([new GameProcessProbe(1, "main", AbruptImageExit,
            () => @"C:/A/Main.exe")], classifier: (_, __) => throw new IOException("File removed")) == 0,
            "exit during image read skipped");
        // When liveness is not proven exited, failures to read the path, the liveness or the image
        // hash are all expected to count the process.
        Check(Visible([new GameProcessProbe(1, "main", () => false,
            () => throw new Win32Exception(5))]) == 1, "denied image read conservatively counted");
        Check(Visible([new GameProcessProbe(1, "main", () => throw new Win32Exception(5), () => null)]) == 1,
            "unknown liveness conservatively counted");
        Check(Visible([Pid(1, image: @"C:/A/Main.exe")],
            classifier: (_, __) => throw new UnauthorizedAccessException()) == 1,
            "unreadable image hash conservatively counted");
        Check(Visible([Pid(1, image: @"C:/A/Main.exe")],
            classifier: (_, __) => throw new FileNotFoundException()) == 1,
            "live image file race conservatively counted");
        // With the ixterio limit of five, a count of four still passes ValidateSlot, five throws,
        // and six observed clients must block as well.
        var four = Enumerable.Range(1, 4).Select(id => Pid(id)).ToArray();
        Check(Visible(four) == 4 && !Blocked(Visible(four)), "four protected clients allow fifth");
        var five = Enumerable.Range(1, 5).Select(id => Pid(id)).ToArray();
        Check(Visible(five) == 5 && Blocked(Visible(five)), "five protected clients block sixth");
        Check(Blocked(Visible([.. five, Pid(6)])), "six observed clients never allow seventh");
        // Four clients and five starters give max(4, 5) = 5, so starters still launching keep
        // their slot.
        Check(Visible([.. four, Pid(5, "StartGame"), Pid(6, "StartGame"), Pid(7, "StartGame"),
            Pid(8, "StartGame"), Pid(9, "StartGame")]) == 5, "five starters preserve in-flight fifth slot");
        // The checks expect blocking whenever the observation's first argument is false, with or
        // without a known path, and no blocking when it is true.
        Check(InstallationUseGuard.BlocksUpdate(root,
            new NativeImageObservation(false, null, true)), "unknown image still blocks file updates");
        Check(InstallationUseGuard.BlocksUpdate(root,
            new NativeImageObservation(false, Path.Combine(root, "Main.exe"), false)),
            "known live installation still blocks file updates");
        Check(!InstallationUseGuard.BlocksUpdate(root,
            new NativeImageObservation(true, null, true)), "proven exit permits file updates");
        // Unlike ixterio, Titan ignores processes with unknown paths.
        Check(Visible([Pid(1)], "titan") == 0, "Titan unknown path policy unchanged");
        // root + "-other" shares root as a string prefix, so excluding it requires comparing whole
        // directory names.
        Check(Visible([Pid(1, image: Path.Combine(root, "Main.exe"))], "titan") == 1, "Titan own installation counted");
        Check(Visible([Pid(1, image: Path.Combine(root + "-other", "Main.exe"))], "titan") == 0,
            "Titan other installation excluded");
        // Limits are 5 for ixterio and 3 for Titan, so Titan accepts a count of 2 and throws at 3.
        Check(GameInstances.MaximumFor("ixterio") == 5 && GameInstances.MaximumFor("titan") == 3,
            "per-product limits preserved");
        Check(!Blocked(2, "titan") && Blocked(3, "titan"), "Titan third allowed fourth blocked");
        return checks;
    }
    /// <summary>
    /// A probe that never reports exit and returns the given image; the default null image means an
    /// unknown path.
    /// </summary>
    internal static GameProcessProbe Pid(int id, string name = "main", string? image = null) =>
        new(id, name, () => false, () => image);
    /// <summary>
    /// The listed paths are checked against the size and digest given here, and any other path gets
    /// the Main size with a digest the checks expect not to match.
    /// </summary>
    internal static bool IsKnown(string name, string path) => path switch
    {
        @"C:/A/Main.exe" or @"D:/B/Main.exe" => GameInstances.IsLegendImage(name, 32_235_344,
            "ec9d150ab9f87a152e6e50a2d6b59b16df10f62a0575c3b9ebc40cd50c7e64b7"),
        @"C:/A/StartGame.exe" => GameInstances.IsLegendImage(name, 339_496,
            "9c5e2ab23bbf9a2dc2e5f012c8e605390c3cd626865036b04b96a3f5b9032905"),
        _ => GameInstances.IsLegendImage(name, 32_235_344, new string('0', 64)),
    };
    /// <summary>
    /// Only IOException means blocked; any other exception from ValidateSlot propagates and fails
    /// the run.
    /// </summary>
    internal static bool Blocked(int count, string game = "ixterio")
    {
        try { GameInstances.ValidateSlot(count, game); return false; }
        catch (IOException) { return true; }
    }
}
