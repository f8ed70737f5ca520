/*
 * Acts as the host behind a single WebView2 page. On load it fits the window to the monitor,
 * ensures the desktop shortcut and presence helper, creates a WebView2 environment under
 * HubFiles.Base, and navigates only to the extracted index.html. Messages from that exact page go
 * to Handle, which saves preferences or starts updater work and then calls SendState. Run keeps
 * busy set for the length of an update, so SendState reports the phase and Handle ignores new
 * primary and check requests meanwhile. A failing message is logged, shown to the page as a
 * notice, and still followed by a fresh state.
 */
using System.Diagnostics;
using System.Text.Json;
using IxteRio.Launcher;
using IxteRio.Updater;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Titan.Launcher;

namespace Jaldemex;

/// <summary>
/// The hub's main window: one WebView2 showing the page that HubFiles.ExtractUi writes. The page
/// asks through web messages and the host answers with the whole state.
/// </summary>
internal sealed class HubWindow : Form
{
    readonly WebView2 view = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Loaded once when the window is built and shared by every handler; each change is written
    /// back with HubFiles.Save straight away.
    /// </summary>
    readonly HubPreferences preferences = HubFiles.Load();
    /// <summary>
    /// Stays null until Load has extracted the page, so Local rejects every address before
    /// navigation begins.
    /// </summary>
    Uri? page;
    /// <summary>
    /// Holds the running updater phase ("installing", "updating" or "repairing") or null. It is
    /// both the phase the page sees and the guard against a second run.
    /// </summary>
    string? busy;
    /// <summary>
    /// Becomes true only when the page sends "hydrated".
    /// </summary>
    internal bool ReadyForLifecycleTest { get; private set; }

    internal HubWindow()
    {
        Text = LauncherEdition.Name;
        ClientSize = new(1280, 720);
        Controls.Add(view);
        // Tells the page whether the window is minimized. Before CoreWebView2 exists, Post drops
        // the message.
        Resize += (_, _) => Post(new { type = "visibility", active = WindowState != FormWindowState.Minimized });
        Load += async (_, _) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            // The minimum is 800x500, but never more than the work area. For example, on a
            // 1024x480 area the minimum becomes 800x480.
            MinimumSize = new(Math.Min(800, area.Width), Math.Min(500, area.Height));
            Bounds = ConstrainLibraryBounds(Bounds, area);
            DesktopShortcut.Ensure();
            DiscordGamePresence.EnsureRunning(preferences);
            // Passing null as the browser folder uses the installed runtime. The user data folder
            // is kept under HubFiles.Base.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(HubFiles.Base, "WebView2"));
            await view.EnsureCoreWebView2Async(environment);
            page = new Uri(Path.Combine(HubFiles.ExtractUi(), "index.html"));
            var core = view.CoreWebView2;
            // Any navigation to an address other than page is cancelled, and new-window requests
            // are marked handled, so the view cannot leave the local page.
            core.NavigationStarting += (_, e) => { if (!Local(e.Uri)) e.Cancel = true; };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.WebMessageReceived += async (_, e) =>
            {
                // Only messages whose source is the local page are handled; all others are dropped
                // here.
                if (!Local(e.Source)) return;
                // This handler is async void, so exceptions from Handle, including missing JSON
                // properties, must be caught here or nothing would observe them.
                try { await Handle(JsonDocument.Parse(e.WebMessageAsJson).RootElement); }
                catch (Exception error) { HubFiles.Log(error); Post(new { type = "notice", text = error.Message }); SendState(); }
            };
            core.Navigate(page.AbsoluteUri);
        };
    }

    /// <summary>
    /// Returns false when the address does not parse or page is still null; otherwise it compares
    /// with the single allowed page Uri.
    /// </summary>
    bool Local(string address) => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri == page;

    void Post(object message)
    {
        // Serializes with the HubFiles.Json options. It does nothing before the control has a
        // CoreWebView2.
        if (view.CoreWebView2 is { } core) core.PostWebMessageAsJson(JsonSerializer.Serialize(message, HubFiles.Json));
    }

    async Task Handle(JsonElement message)
    {
        // GetProperty throws when the property is missing, and a JSON null becomes "". Both cases
        // reach the catch in WebMessageReceived.
        string Text(string name) => message.GetProperty(name).GetString() ?? "";
        // Cases that break end in SendState. "hydrated", "link" and unknown types return with no
        // state reply, while "ready" just asks for the state.
        switch (Text("type"))
        {
            case "ready": break;
            case "hydrated": ReadyForLifecycleTest = true; return;
            // The when guards make disallowed games, a non-ixterio selection, or a busy updater
            // fall to default, so those requests are ignored silently.
            case "choose" when LauncherEdition.Allows(Text("game")): preferences.Selected = Text("game"); HubFiles.Save(preferences); break;
            case "language": LauncherUiLanguages.Select(preferences, Text("code")); HubFiles.Save(preferences); break;
            case "motion": preferences.ReducedMotion = message.GetProperty("reduced").GetBoolean(); HubFiles.Save(preferences); break;
            case "presence":
                preferences.DiscordPresenceEnabled = message.GetProperty("enabled").GetBoolean(); HubFiles.Save(preferences);
                DiscordGamePresence.EnsureRunning(preferences);
                break;
            case "link":
                // The using disposes the returned Process handle at once; a null result from
                // Process.Start is tolerated by using.
                using (Process.Start(new ProcessStartInfo(GameLinks.For(preferences.Selected, Text("kind"))) { UseShellExecute = true })) { }
                return;
            case "primary" when preferences.Selected == "ixterio" && busy is null: await Primary(); break;
            case "check" when preferences.Selected == "ixterio" && busy is null: await Run("repairing", true); break;
            case "settings": Settings(Text("game"), message.GetProperty("values")); break;
            default: return;
        }
        SendState();
    }

    /// <summary>
    /// Installs when the client is absent; otherwise brings it up to date and starts it in a free
    /// slot.
    /// </summary>
    async Task Primary()
    {
        string root = preferences.IxteRioRoot;
        // When the client is absent, the button only installs; the game is not started in the same
        // click.
        if (!Installed(root)) { await Run("installing", false); return; }
        var result = await Run("updating", false);
        // A null result (failed run) or a result that is not Ready (the window is closing for
        // self-replacement) stops before launch.
        if (result is not { Ready: true }) return;
        // The slot is claimed before the client starts, and its value is handed to Launched
        // afterwards.
        int before = GameInstances.RequireSlot(root, "ixterio");
        CaptionGameLaunch.Start(result, root);
        GameInstances.Launched(root, before, "ixterio");
        DiscordGamePresence.EnsureRunning(preferences);
    }

    /// <summary>
    /// While clients of this folder run, the updater only confirms the installed release.
    /// </summary>
    async Task<UpdateResult?> Run(string phase, bool repair)
    {
        // Set and announced before the long await, so the page shows the phase immediately.
        busy = phase; SendState();
        try
        {
            // Uses the release URL, the bundled public key and the install root. When a client
            // from this folder is running, RequireInstalledRelease makes the updater only confirm
            // the installed release rather than replace files.
            using var updater = new ClientUpdater(new Uri(LauncherUpdates.IxteRioRelease), HubFiles.Resource("ixterio.pem"), preferences.IxteRioRoot)
            { RequireInstalledRelease = InUse(preferences.IxteRioRoot) };
            // Progress<T> captures the context it is built on, here the UI thread, so progress
            // posts run there. CancellationToken.None means the run cannot be cancelled from the
            // window.
            var result = await updater.RunAsync(new Progress<UpdateProgress>(p => Post(new { type = "progress", progress = p })), repair, CancellationToken.None);
            // Not ready: the updater armed its helper, which replaces the launcher once this process exits.
            if (!result.Ready) BeginInvoke(new Action(Close));
            return result;
        }
        catch (UpdateException error)
        {
            HubFiles.Log(error);
            // Known network codes, or an inner HttpRequestException, get a fixed retry message;
            // any other error shows its own message.
            bool network = error.Code is "NetworkRetryExhausted" or "ServerBusy" or "HttpStatus" || error.InnerException is HttpRequestException;
            Post(new { type = "notice", text = network ? "Falha de conexão. Tente novamente." : error.Message });
            return null;
        }
        finally { busy = null; }
    }

    /// <summary>
    /// Installed means the updater's state.json exists under root; SendState reads the version from
    /// the same file.
    /// </summary>
    static bool Installed(string root) => File.Exists(Path.Combine(root, ".ixterio-updater", "state.json"));

    static bool InUse(string root) => GameInstances.NativeProcesses().Any(process =>
    {
        bool exited;
        // If HasExited cannot be read, the process counts as still running, which leans towards
        // blocking the update.
        try { exited = process.HasExited(); } catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { exited = false; }
        // The image path is read only for live processes, and a null path is passed along with the
        // third flag set.
        string? image = exited ? null : process.ReadImagePath();
        return InstallationUseGuard.BlocksUpdate(root, new(exited, image, image is null));
    });

    void Settings(string game, JsonElement values)
    {
        if (game == "ixterio")
        {
            string root = preferences.IxteRioRoot;
            var settings = values.Deserialize<ClientVideoSettings>(HubFiles.Json)!;
            // Running is sampled once; the store's callback returns this snapshot, not a fresh
            // count.
            bool running = GameInstances.Count(root, "ixterio") > 0;
            var store = new ClientSettingsStore(root, Path.Combine(HubFiles.Base, "SettingsBackups"), new NativeClientRegistry(), () => running);
            // The save runs only through ApplyWhenClosed. On a false result the notice asks to
            // close the game when it is running, otherwise to install it. Preferences change only
            // after a successful apply.
            if (!LauncherLanguages.ApplyWhenClosed(Installed(root), running, () => store.Save(store.Load(true), settings)))
            { Post(new { type = "notice", text = running ? "Feche o jogo para alterar as configurações." : "Instale o jogo para alterar as configurações." }); return; }
            preferences.IxteRioVideo = settings; preferences.IxteRioConfigured = true;
        }
        else if (game == "titan")
        {
            // The TITAN choices are kept even when Settings.ini is missing; TitanConfigured is set
            // only after the file is rewritten.
            preferences.TitanVideo = values.Deserialize<GamePreferences>(HubFiles.Json)!;
            string file = GameSettings.SettingsFile(preferences.TitanRoot);
            if (File.Exists(file)) { File.WriteAllBytes(file, GameSettings.Configure(File.ReadAllBytes(file), preferences.TitanVideo)); preferences.TitanConfigured = true; }
        }
        // Reached for every game name, so an unknown game just saves the unchanged preferences.
        HubFiles.Save(preferences);
    }

    /// <summary>
    /// Everything the page shows, sent whole after each change.
    /// </summary>
    void SendState()
    {
        string root = preferences.IxteRioRoot;
        string? version = null;
        // The version stays null when the client is not installed or state.json cannot be read or
        // parsed, so a state is still sent.
        try { if (Installed(root)) version = Wire.Read<InstalledState>(File.ReadAllBytes(Path.Combine(root, ".ixterio-updater", "state.json"))).Version; }
        catch (Exception error) when (error is IOException or JsonException) { }
        int instances = 0;
        // A counting failure is logged and shown as zero instances.
        try { instances = GameInstances.Count(root, "ixterio"); } catch (Exception error) { HubFiles.Log(error); }
        // Phase is busy when set, otherwise "absent" without a version and "ready" with one. TITAN
        // is always reported as not installed with phase "soon".
        Post(new
        {
            type = "state",
            state = new
            {
                launcherVersion = LauncherEdition.Version,
                selected = preferences.Selected,
                language = preferences.LauncherLanguage,
                languages = LauncherUiLanguages.Supported.Select(l => new { code = l.Code, name = l.Name, country = l.Country }),
                gameLanguages = LauncherLanguages.Supported.Select(l => new { index = l.Index, name = l.Name }),
                reducedMotion = preferences.ReducedMotion,
                discordPresence = preferences.DiscordPresenceEnabled,
                games = new
                {
                    ixterio = new
                    {
                        installed = version is not null, version = version ?? "", instances, maximum = GameInstances.MaximumFor("ixterio"),
                        phase = busy ?? (version is null ? "absent" : "ready"), settings = preferences.IxteRioVideo
                    },
                    titan = new { installed = false, version = "", instances = 0, maximum = GameInstances.MaximumFor("titan"), phase = "soon", settings = preferences.TitanVideo }
                }
            }
        });
    }

    /// <summary>
    /// The window never grows past the monitor's work area and always lies inside it.
    /// </summary>
    internal static Rectangle ConstrainLibraryBounds(Rectangle requested, Rectangle workArea)
    {
        // Size is capped first, so Right - width never falls below Left and Math.Clamp gets a
        // valid range. For example, a 1400x900 request at (100,50) in a 0,0,1366x728 area becomes
        // 1366x728 at (0,0).
        int width = Math.Min(requested.Width, workArea.Width), height = Math.Min(requested.Height, workArea.Height);
        return new(Math.Clamp(requested.X, workArea.Left, workArea.Right - width), Math.Clamp(requested.Y, workArea.Top, workArea.Bottom - height), width, height);
    }

    /// <summary>
    /// Only the game's own https site, on its default port and without user info.
    /// </summary>
    internal static bool AllowedPokemon(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort &&
        uri.Host == new Uri(GameLinks.For("pokemon", "register")).Host;
}
