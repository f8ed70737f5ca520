/*
 * Runs the real HubWindow against seeded preferences and drives its WebView2 page with scripts. It
 * checks the English text, layout at three window sizes, keyboard handling of the language menu,
 * and that a selection persists without creating the game folder. A WinForms timer waits for the
 * window to become ready, then runs all checks in one tick. The outcome is always written to
 * language-ui-result.json, and the method returns 0 only if initialisation happened and nothing
 * failed.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace Jaldemex;

internal static class LanguageUiTests
{
    internal static int Run()
    {
        Exception? failure = null;
        bool initialized = false;
        int checks = 0;
        Directory.CreateDirectory(HubFiles.Base);
        // The game roots point at folders under HubFiles.Base that this run does not create, so
        // the check after the language selection can detect any write to them.
        HubFiles.Save(new()
        {
            ReducedMotion = true,
            DiscordPresenceEnabled = false,
            IxteRioRoot = Path.Combine(HubFiles.Base, "uninstalled-legend"),
            TitanRoot = Path.Combine(HubFiles.Base, "uninstalled-titan"),
        });
        try
        {
            using var window = new HubWindow();
            using var timer = new System.Windows.Forms.Timer { Interval = 150 };
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The timer polls every 150 ms until ReadyForLifecycleTest is true, and gives up after
            // 30 seconds with a TimeoutException.
            timer.Tick += async (_, _) =>
            {
                if (!window.ReadyForLifecycleTest)
                {
                    if (watch.Elapsed > TimeSpan.FromSeconds(30))
                    {
                        timer.Stop();
                        failure = new TimeoutException("Local interface initialization timed out.");
                        window.Close();
                    }
                    return;
                }
                // Stopped before the first await so that further ticks do not start the check
                // sequence again while it is suspended.
                timer.Stop();
                initialized = true;
                try
                {
                    var core = window.Controls.OfType<WebView2>().Single().CoreWebView2;
                    async Task True(string script, string description)
                    {
                        // ExecuteScriptAsync returns the script result as JSON, so a boolean true
                        // arrives as the string "true".
                        if (await core.ExecuteScriptAsync(script) != "true") throw new Exception(description);
                        checks++;
                    }
                    // Hides the opening overlay, switches to reduced motion and selects the
                    // ixterio game so the language control is present before the checks.
                    await core.ExecuteScriptAsync("document.querySelector('.opening').hidden=true;document.body.classList.remove('cinema-open');document.body.classList.add('reduced');choose('ixterio',false)");
                    await Task.Delay(400);
                    await True(
                        "document.documentElement.lang==='en'&&IxteRioLanguage.available().join(',')==='Eng'",
                        "Only the complete native English language is exposed.");
                    await True(
                        "document.querySelector('#language-menu').children.length===1&&!document.querySelector('#language-toggle').disabled",
                        "Native supported choices received.");
                    await True(
                        "document.body.textContent.includes('Create account')&&document.body.textContent.includes('SETTINGS')&&!document.body.textContent.includes('Criar conta')",
                        "Launcher text follows English.");
                    await True(
                        "document.querySelector('.build').textContent.includes('1.3.21')&&document.querySelector('#motion').textContent.includes('Reduced effects')",
                        "Version and display preference are localized.");
                    foreach (var size in new Size[] { new(1360, 850), new(1024, 600), new(800, 500) })
                    {
                        window.ClientSize = size;
                        await Task.Delay(220);
                        // Besides fitting in the viewport, the toggle must be the element hit at
                        // its own centre point, which fails if anything overlaps it.
                        await True(
                            "(()=>{const b=document.querySelector('#language-toggle'),a=document.querySelector('#account-create'),r=b.getBoundingClientRect();return r.width>0&&r.right<=innerWidth&&r.top>=0&&document.elementFromPoint(r.x+r.width/2,r.y+r.height/2)?.closest('#language-toggle')===b})()",
                            $"Flag is visible and clickable at {size}");
                        await core.ExecuteScriptAsync("document.querySelector('#language-toggle').click()");
                        await Task.Delay(120);
                        await True(
                            "(()=>{const m=document.querySelector('#language-menu'),r=m.getBoundingClientRect();return !m.hidden&&r.left>=0&&r.right<=innerWidth&&r.bottom<=innerHeight&&m.querySelector('[aria-checked=true]')?.textContent.includes('English')})()",
                            $"Language menu fits at {size}");
                        string shotsFolder = HubFiles.Base;
                        // One screenshot per tested size is written to HubFiles.Base, for example
                        // language-1024x600.png.
                        await using (var shot = File.Create(Path.Combine(shotsFolder, $"language-{size.Width}x{size.Height}.png")))
                            await core.CapturePreviewAsync(
                                Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, shot);
                        await core.ExecuteScriptAsync("document.dispatchEvent(new KeyboardEvent('keydown',{key:'Escape',bubbles:true}))");
                        await True(
                            "document.querySelector('#language-menu').hidden&&document.activeElement.id==='language-toggle'",
                            "Keyboard closes menu and restores focus.");
                    }
                    // Opens the menu and clicks its first entry; the delay gives the page time to
                    // save preferences before the file is read back.
                    await core.ExecuteScriptAsync("document.querySelector('#language-toggle').click();document.querySelector('#language-menu button').click()");
                    await Task.Delay(350);
                    var persisted = JsonSerializer.Deserialize<HubPreferences>(
                        File.ReadAllText(HubFiles.Prefs), HubFiles.Json)!;
                    // The saved file must show the English UI code, game language index 0 and the
                    // game marked as configured.
                    if (persisted.LauncherLanguage != "en" || persisted.IxteRioVideo.Language != 0 || !persisted.IxteRioConfigured)
                        throw new Exception("Language selection did not persist for next normal game launch.");
                    checks++;
                    await True("document.querySelector('#language-menu').hidden", "Selection closes menu.");
                    if (Directory.Exists(persisted.IxteRioRoot))
                        throw new Exception("Language preview wrote an uninstalled game directory.");
                    checks++;
                    // After switching to titan, the language control must be hidden.
                    await core.ExecuteScriptAsync("choose('titan',false)");
                    await Task.Delay(120);
                    await True(
                        "document.querySelector('.language-control').hidden",
                        "LEGEND language control does not claim TITAN language support.");
                }
                catch (Exception error) { failure = error; }
                // Closing the window ends Application.Run whether the checks passed or failed.
                window.Close();
            };
            window.Shown += (_, _) => timer.Start();
            Application.Run(window);
        }
        catch (Exception error) { failure = error; }
        // Written even when window creation or Application.Run threw, so a failed run still leaves
        // a result file.
        File.WriteAllText(
            Path.Combine(HubFiles.Base, "language-ui-result.json"),
            JsonSerializer.Serialize(new
            {
                passed = initialized && failure == null, checks, initialized,
                error = failure?.ToString(), liveGameStarted = false, liveSettingsModified = false, serverModified = false,
            }, HubFiles.Json));
        return initialized && failure == null ? 0 : 1;
    }
}
