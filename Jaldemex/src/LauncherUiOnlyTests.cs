/*
 * Tests the launcher's interface-language choice in two ways. Contract works only on preferences
 * objects: it selects each supported UI locale, round-trips the preferences through JSON, confirms
 * only the language changed, then confirms that malformed codes are rejected and that the game
 * locale list is unchanged. Run saves baseline preferences, opens a HubWindow and, once a timer
 * sees the window is ready, drives its WebView2 page with scripts. It checks translations, layout
 * at three window sizes, the preferences file on disk and a page reload. Run always writes a JSON
 * result file, with its check count, screenshots and any error, under HubFiles.Base.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Jaldemex;

internal static class LauncherUiOnlyTests
{
    /// <summary>
    /// Returns the number of checks passed and throws on the first failure, so with N supported
    /// locales a full pass returns N + 8 (N locale checks, seven invalid codes and one game-locale
    /// check).
    /// </summary>
    internal static int Contract()
    {
        var checks = 0;
        // Video values that differ from the defaults, with IxteRioConfigured false, so any overwrite
        // by the language choice shows up as a difference.
        var preferences = new HubPreferences { IxteRioVideo = new(11, 1, 7, true, false), IxteRioConfigured = false };
        // These snapshots are taken before any Select call, so every iteration is compared with
        // the starting state rather than with the previous locale; TitanVideo is compared as
        // serialized JSON text instead of with !=.
        var video = preferences.IxteRioVideo;
        var game = System.Text.Json.JsonSerializer.Serialize(preferences.TitanVideo, HubFiles.Json);
        foreach (var locale in LauncherUiLanguages.Supported)
        {
            LauncherUiLanguages.Select(preferences, locale.Code);
            // The round trip uses the same HubFiles.Json options as saving, so it checks what
            // would actually be persisted, not only the in-memory object.
            var saved = JsonSerializer.Deserialize<HubPreferences>(
                JsonSerializer.Serialize(preferences, HubFiles.Json),
                HubFiles.Json)!;
            if (saved.LauncherLanguage != locale.Code || saved.IxteRioVideo != video ||
                saved.IxteRioConfigured || JsonSerializer.Serialize(saved.TitanVideo, HubFiles.Json) != game)
                throw new Exception("UI language modified game preferences.");
            checks++;
        }
        // Only InvalidDataException counts as a rejection; any other exception type escapes the
        // catch and makes Contract itself throw.
        foreach (var invalid in new[] { "Por", "Spn", "Rus", "ru", "pt", "../../en", "" })
        {
            var rejected = false;
            try { LauncherUiLanguages.Select(preferences, invalid); }
            catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception("Unsupported UI locale accepted.");
            checks++;
        }

        // Game locales are a separate list from UI locales and must still hold exactly one entry,
        // with "Eng" at index 0.
        if (LauncherLanguages.Supported.Length != 1 || LauncherLanguages.Require("Eng").Index != 0)
            throw new Exception("Game locale availability changed.");
        checks++;
        return checks;
    }

    /// <summary>
    /// Returns 0 only if the page became ready and no check failed, otherwise 1; errors from the
    /// tick handler and from Application.Run are stored in failure rather than thrown.
    /// </summary>
    internal static int Run()
    {
        Exception? failure = null;
        var checks = 0;
        var initialized = false;
        var shots = new List<string>();
        Directory.CreateDirectory(HubFiles.Base);
        // Saved before the window exists so the window loads these values; both root paths must
        // not exist as directories, because the test later fails if they do.
        var baseline = new HubPreferences
        {
            ReducedMotion = true,
            DiscordPresenceEnabled = false,
            IxteRioConfigured = false,
            IxteRioVideo = new(11, 1, 7, true, false),
            IxteRioRoot = Path.Combine(HubFiles.Base, "uninstalled-legend"),
            TitanRoot = Path.Combine(HubFiles.Base, "uninstalled-titan")
        };
        HubFiles.Save(baseline);
        try
        {
            using var window = new HubWindow();
            using var timer = new System.Windows.Forms.Timer { Interval = 150 };
            var watch = Stopwatch.StartNew();
            // The handler is async, so it returns to the message loop at each await while the
            // window keeps running.
            timer.Tick += async (_, _) =>
            {
                if (!window.ReadyForLifecycleTest)
                {
                    // After 35 seconds without readiness it records a timeout and closes the
                    // window, which ends Application.Run with initialized still false.
                    if (watch.Elapsed > TimeSpan.FromSeconds(35))
                    {
                        timer.Stop();
                        failure = new TimeoutException("UI initialization timed out.");
                        window.Close();
                    }
                    return;
                }
                // The timer is stopped before the first await; otherwise later ticks would start a
                // second test pass while this one is suspended.
                timer.Stop();
                initialized = true;
                try
                {
                    // Single throws if the window holds zero WebView2 controls or more than one.
                    var core = window.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2;
                    async Task Expect(string script, string description)
                    {
                        // ExecuteScriptAsync returns the result encoded as JSON, so only a script
                        // that evaluates to the boolean true yields the text "true"; the string
                        // 'true' would come back quoted and fail.
                        if (await core.ExecuteScriptAsync(script) != "true") throw new Exception(description);
                        checks++;
                    }
                    // Hides the opening overlay, forces reduced motion and selects the ixterio
                    // game through the page's own functions; the fixed 350 ms delay lets rendering
                    // settle.
                    await core.ExecuteScriptAsync("document.querySelector('.opening').hidden=true;document.body.classList.remove('cinema-open');document.body.classList.add('reduced');choose('ixterio',false)");
                    await Task.Delay(350);
                    await Expect("state.launcherVersion===" + JsonSerializer.Serialize(LauncherEdition.Version) + "&&document.querySelector('#launcher-version').textContent===state.launcherVersion", "Footer matches the executable version from the real state bridge.");
                    await Expect("IxteRioLanguage.available().join(',')==='en,pt-BR,es-ES,ru-RU'&&document.querySelector('#language-menu').children.length===4", "Four UI locales available.");
                    var labels = new Dictionary<string, string[]>
                    {
                        ["en"] = ["Create account", "SETTINGS", "Reduced effects", "PLAY"],
                        ["pt-BR"] = ["Criar conta", "CONFIGURAÇÕES", "Efeitos reduzidos", "JOGAR"],
                        ["es-ES"] = ["Crear cuenta", "AJUSTES", "Efectos reducidos", "JUGAR"],
                        ["ru-RU"] = ["Регистрация", "НАСТРОЙКИ", "Меньше эффектов", "ИГРАТЬ"]
                    };
                    foreach (var language in LauncherUiLanguages.Supported)
                    {
                        // The code becomes a quoted JSON string, so in the script
                        // '[data-locale='+"pt-BR"+']' is joined by JavaScript into the selector
                        // [data-locale=pt-BR].
                        var code = JsonSerializer.Serialize(language.Code);
                        await core.ExecuteScriptAsync($"document.querySelector('#language-toggle').click();document.querySelector('[data-locale='+{code}+']').click()");
                        await Task.Delay(350);
                        await Expect($"document.documentElement.lang==={code}&&IxteRioLanguage.current()==={code}", "HTML locale follows choice.");
                        await Expect("document.querySelector('#launcher-version').textContent===state.launcherVersion", "Locale keeps the executable footer version.");
                        var text = labels[language.Code];
                        await Expect($"document.querySelector('#register').textContent.trim()==={JsonSerializer.Serialize(text[0])}&&document.querySelector('#settings-tab').textContent==={JsonSerializer.Serialize(text[1])}&&document.querySelector('#motion').textContent.includes({JsonSerializer.Serialize(text[2])})", $"Main UI labels translated: {language.Code}");
                        // Reads the preferences back from disk after the page's click, so this
                        // checks the saved file; only LauncherLanguage may differ from the
                        // baseline.
                        var saved = HubFiles.Load();
                        if (saved.LauncherLanguage != language.Code || saved.IxteRioVideo != baseline.IxteRioVideo ||
                            saved.IxteRioConfigured != baseline.IxteRioConfigured || saved.IxteRioRoot != baseline.IxteRioRoot ||
                            saved.TitanRoot != baseline.TitanRoot)
                            throw new Exception("Changing UI language changed game preferences.");
                        checks++;
                        if (Directory.Exists(saved.IxteRioRoot) || Directory.Exists(saved.TitanRoot))
                            throw new Exception("UI locale wrote into a game directory.");
                        checks++;
                        // Fakes an installed, ready ixterio with no running instances and
                        // re-renders, so the primary button shows its play label without any real
                        // install.
                        await core.ExecuteScriptAsync("state.games.ixterio.instances=0;state.games.ixterio.installed=true;state.games.ixterio.phase='ready';renderStatus()");
                        await Task.Delay(100);
                        await Expect("document.querySelector('#primary-label').textContent==="+JsonSerializer.Serialize(text[3]), "Dynamic game button translated.");
                        // A made-up client version checks that the game version field and the
                        // launcher footer stay separate elements.
                        await core.ExecuteScriptAsync("state.games.ixterio.version='99.8.7-client-fixture';renderStatus()");
                        await Expect("document.querySelector('#version').textContent==='99.8.7-client-fixture'&&document.querySelector('#launcher-version').textContent===state.launcherVersion", "Client version remains separate from launcher identity.");
                        foreach (var size in new[] { new System.Drawing.Size(1360, 850), new System.Drawing.Size(1024, 600), new System.Drawing.Size(800, 500) })
                        {
                            // At each of the three sizes the menu and its toggle must lie inside
                            // the viewport, all four flag images must have loaded and the checked
                            // item must match the locale.
                            window.ClientSize = size;
                            await Task.Delay(140);
                            await core.ExecuteScriptAsync("document.querySelector('#language-toggle').click()");
                            await Task.Delay(90);
                            await Expect("(()=>{const b=document.querySelector('#language-toggle'),m=document.querySelector('#language-menu'),r=m.getBoundingClientRect(),q=b.getBoundingClientRect();return !m.hidden&&r.left>=0&&r.right<=innerWidth&&r.bottom<=innerHeight&&q.left>=0&&q.right<=innerWidth&&m.querySelectorAll('img').length===4&&[...m.querySelectorAll('img')].every(i=>i.complete&&i.naturalWidth>0)&&m.querySelector('[aria-checked=true]').dataset.locale==="+code+"})()", $"Menu fits and flags loaded: {language.Code} {size}");
                            await Expect("(()=>{const r=document.querySelector('#primary-label').getBoundingClientRect(),b=document.querySelector('#primary').getBoundingClientRect();return r.left>=b.left&&r.right<=b.right})()", $"Primary label fits: {language.Code} {size}");
                            // Produces names such as language-pt-BR-1024x600.png, written under
                            // HubFiles.Base and listed in the result file.
                            var shot = $"language-{language.Code}-{size.Width}x{size.Height}.png";
                            await using (var image = File.Create(Path.Combine(HubFiles.Base, shot)))
                                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                            shots.Add(shot);
                            // Escape must hide the menu and return focus to the toggle before the
                            // next size reopens it.
                            await core.ExecuteScriptAsync("document.dispatchEvent(new KeyboardEvent('keydown',{key:'Escape',bubbles:true}))");
                            await Expect("document.querySelector('#language-menu').hidden&&document.activeElement.id==='language-toggle'", "Escape restores focus.");
                        }
                        await core.ExecuteScriptAsync("settings(true)");
                        await Task.Delay(120);
                        // translate is given the Portuguese source text and returns the current
                        // locale's text, so the check works for every locale.
                        await Expect("document.querySelector('#settings-panel').textContent.includes(IxteRioLanguage.translate('Resolução'))", "Settings translated.");
                        await core.ExecuteScriptAsync("settings(false);notice('Falha de conexão. Tente novamente.')");
                        await Task.Delay(90);
                        await Expect("document.querySelector('#toast').textContent===IxteRioLanguage.translate('Falha de conexão. Tente novamente.')", "Host messages translated.");
                    }
                    // The ru-RU expectation relies on ru-RU being the last entry of
                    // LauncherUiLanguages.Supported, because the loop leaves the last chosen
                    // locale active.
                    await core.ExecuteScriptAsync("choose('titan',false)");
                    await Task.Delay(120);
                    await Expect("!document.querySelector('.language-control').hidden&&IxteRioLanguage.current()==='ru-RU'", "UI choice stays available on TITAN without changing TITAN locale.");
                    await Expect("document.querySelector('#launcher-version').textContent===state.launcherVersion", "Switching to TITAN preserves launcher identity.");
                    // Reload is not awaited; the fixed 700 ms delay is what gives the page time to
                    // load again before the next checks.
                    core.Reload();
                    await Task.Delay(700);
                    await Expect("state.launcherVersion===" + JsonSerializer.Serialize(LauncherEdition.Version) + "&&document.querySelector('#launcher-version').textContent===state.launcherVersion", "Reload hydrates footer from the executable again.");
                    await Expect("IxteRioLanguage.current()==='ru-RU'&&document.documentElement.lang==='ru-RU'", "Saved UI locale survives interface reload.");
                }
                catch (Exception error) { failure = error; }
                // Reached after both success and failure inside the tick, so the window always
                // closes and Application.Run returns.
                window.Close();
            };
            // Polling starts only once the window has been shown.
            window.Shown += (_, _) => timer.Start();
            Application.Run(window);
        }
        catch (Exception error) { failure = error; }
        // Written even on failure; the liveGameStarted, liveSettingsModified and serverModified
        // fields are always false.
        File.WriteAllText(Path.Combine(HubFiles.Base, "language-ui-result.json"),
            JsonSerializer.Serialize(new { passed = initialized && failure is null, checks, initialized, error = failure?.ToString(), screenshots = shots, liveGameStarted = false, liveSettingsModified = false, serverModified = false }, HubFiles.Json));
        return initialized && failure is null ? 0 : 1;
    }
}
