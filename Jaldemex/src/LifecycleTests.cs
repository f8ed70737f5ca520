/*
 * Runs an end-to-end check of the launcher UI and returns a process-style exit code. First it
 * shows the startup gate with a fake update routine and requires that routine to finish before the
 * main window opens. Then it opens HubWindow, polls until its WebView2 is ready, and drives the
 * page with scripts. The scripts check the intro, the layout, the settings panel at several window
 * sizes and the coming-soon label. Any failure lands in one shared variable, the window is closed,
 * and screenshots plus a JSON result are written under HubFiles.Base.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Jaldemex;

internal static class LifecycleTests {
    /// <summary>
    /// When settingsOnly is true, the intro checks are replaced by hiding the opening and setting
    /// both intro flags to true, so the result depends on the remaining checks.
    /// </summary>
    internal static int Run(bool settingsOnly = false) {
        Exception? failure = null;
        var closed = false;
        var initialized = false;
        var introAnimated = false;
        var skipWorked = false;
        string? introState = null;
        // Unhandled UI-thread exceptions are recorded, and ExitThread ends the message loop so
        // Application.Run returns and the result still gets written.
        ThreadExceptionEventHandler capture = (_, e) => {
            failure = e.Exception; Application.ExitThread();
        };
        Application.ThreadException += capture;
        try {
            bool openedAfterCompletion;
            // The fake routine reports "checking" at 25, waits 200 ms (honouring cancellation),
            // reports "current" at 100 and returns false; the gate must then close with OK and
            // report CompletedBeforeMain.
            using (var gate = new LauncherStartup(async (display, ct) => {
                display.Report(new LauncherUpdateStatus("checking", "Verificando…", 25, true));
                await Task.Delay(200, ct); display.Report(new LauncherUpdateStatus("current", "Pronto", 100, false)); return false; }))
                openedAfterCompletion = gate.ShowDialog() == DialogResult.OK && gate.CompletedBeforeMain;
            // This runs before Application.Run, so the outer catch records it and no window is
            // shown.
            if(!openedAfterCompletion) throw new Exception("Main interface opened before startup completed.");
            using var window=new HubWindow();
            // The timer polls every 150 ms; the FormClosed flag lets the result confirm the window
            // really closed.
            using var timer=new System.Windows.Forms.Timer{Interval=150};var watch=Stopwatch.StartNew();window.FormClosed+=(_,_)=>closed=true;
            timer.Tick+=async(_,_)=>{
                // Until the view is ready, each tick just returns; after 25 s on the stopwatch the
                // tick records a timeout and closes the window instead.
                if(!window.ReadyForLifecycleTest) {
                    if(watch.Elapsed>TimeSpan.FromSeconds(25)){timer.Stop();failure=new TimeoutException("WebView2 initialization did not complete.");window.Close();}return;
                }
                // The timer is stopped before the first await, because a Windows Forms timer keeps
                // ticking during awaits and would otherwise start the sequence again.
                initialized=true;timer.Stop();
                try{
                    // Single throws unless exactly one WebView2 is a direct child of the window.
                    var view=window.Controls.OfType<WebView2>().Single().CoreWebView2;
                    if(settingsOnly) { await view.ExecuteScriptAsync("document.querySelector('.opening').hidden=true;document.body.classList.remove('cinema-open');document.body.classList.add('reduced')"); introAnimated=true; skipWorked=true; }
                    else { view.PostWebMessageAsJson(JsonSerializer.Serialize(new { type="visibility", active=true })); await Task.Delay(1200);
                    // WaitAsync throws TimeoutException if the script gives no answer within 5 s.
                    var stateJson = await view.ExecuteScriptAsync("JSON.stringify({elapsed:Number(document.querySelector('.opening').dataset.elapsed),hidden:document.querySelector('.opening').hidden,display:getComputedStyle(document.querySelector('.opening')).display,systemReduced:matchMedia('(prefers-reduced-motion:reduce)').matches})").WaitAsync(TimeSpan.FromSeconds(5));
                    introState = stateJson;
                    // JSON.stringify returns a string, so the script result arrives as a JSON
                    // string literal; it is deserialized to text and then parsed as an object.
                    using var document = JsonDocument.Parse(JsonSerializer.Deserialize<string>(stateJson)!);
                    // The intro counts as animating only if elapsed exceeds 0.2, the element is
                    // not hidden and its display is not none; for example, elapsed 0.9 with hidden
                    // false passes.
                    introAnimated = document.RootElement.GetProperty("elapsed").GetDouble() > .2 && !document.RootElement.GetProperty("hidden").GetBoolean() && document.RootElement.GetProperty("display").GetString() != "none";
                    if(!introAnimated) throw new Exception("A abertura nativa não avançou: "+introState);
                    // Script results come back as JSON text, so a true boolean is compared as the
                    // string "true".
                    if(await view.ExecuteScriptAsync("document.querySelector('.skip-cinema')===null")!="true") throw new Exception("Botão de pular ainda presente.");
                    await Task.Delay(7500);
                    // After a further 7.5 s with no skip button, the opening must have hidden
                    // itself.
                    skipWorked=await view.ExecuteScriptAsync("document.querySelector('.opening').hidden")=="true";
                    if(!skipWorked) throw new Exception("Finalização da abertura falhou.");
                    }
                    await using(var imageStream=File.Create(Path.Combine(HubFiles.Base,"launcher-final.png")))
                        await view.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,imageStream);
                    File.WriteAllText(Path.Combine(HubFiles.Base,"layout.json"),await view.ExecuteScriptAsync("JSON.stringify({version:document.querySelector('.build').textContent,buttonDisabled:document.querySelector('#game-check').disabled,primary:document.querySelector('#primary').getBoundingClientRect().toJSON(),update:document.querySelector('#game-check').getBoundingClientRect().toJSON()})"));
                    // Relies on the page globals state and selected: the button must be enabled
                    // exactly when the selected game is installed, sit at or below the primary
                    // button, and the build text must contain the version.
                    if(await view.ExecuteScriptAsync("(()=>{const b=document.querySelector('#game-check'),p=document.querySelector('#primary');return !!b&&(state.games[selected].installed?!b.disabled:b.disabled)&&b.getBoundingClientRect().top>=p.getBoundingClientRect().bottom&&document.querySelector('.build').textContent.includes('1.3.15')})()")!="true")throw new Exception("Controle de atualização ausente, fora de posição ou disponível sem instalação.");
                    if(await view.ExecuteScriptAsync("(()=>{return !document.querySelector('#launcher-check')&&!document.querySelector('#pretitle')&&!document.querySelector('#description')&&!!document.querySelector('.brand-logo')&&!document.body.textContent.includes('BIBLIOTECA PESSOAL')})()")!="true") throw new Exception("A interface não foi simplificada.");
                    // Each size gets 250 ms for the layout to settle, and each game gets 120 ms
                    // after opening settings, giving six screenshots in total.
                    foreach(var size in new[] { new Size(1280,720), new Size(1024,600), new Size(800,500) }) { window.ClientSize=size;
                        await Task.Delay(250); foreach(var game in new[]{"ixterio","titan"}){await view.ExecuteScriptAsync($"choose('{game}',false);settings(true);document.querySelector('#settings-form').scrollTop=0");await Task.Delay(120);
                        // Save must belong to the form, lie inside both the panel and the
                        // viewport, and be the topmost element at its centre; the form must fit
                        // without scrolling, allowing 1 px for rounding.
                        if(await view.ExecuteScriptAsync("(()=>{const b=document.querySelector('#save-settings'),p=document.querySelector('#settings-panel'),r=b.getBoundingClientRect(),s=p.getBoundingClientRect();return b.form?.id==='settings-form'&&r.height>0&&r.top>=s.top&&r.bottom<=s.bottom&&r.bottom<=innerHeight&&document.querySelector('#settings-form').scrollTop===0&&document.querySelector('#settings-form').scrollHeight<=document.querySelector('#settings-form').clientHeight+1&&document.elementFromPoint(r.x+r.width/2,r.y+r.height/2)===b})()")!="true")throw new Exception("Save must be visible without scrolling: "+game+" "+size.ToString());
                        await using(var image=File.Create(Path.Combine(HubFiles.Base,$"settings-{game}-{size.Width}x{size.Height}.png")))
                            await view.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
                    }}
                    // A one-shot capture listener cancels the submit and stops other handlers, so
                    // the click proves wiring without saving anything.
                    if(await view.ExecuteScriptAsync("(()=>{let submitted=false;const f=document.querySelector('#settings-form');f.addEventListener('submit',e=>{e.preventDefault();e.stopImmediatePropagation();submitted=true},{capture:true,once:true});document.querySelector('#save-settings').click();return submitted})()")!="true") throw new Exception("Fixed Save button must submit its settings form.");
                    await view.ExecuteScriptAsync("choose('titan',false);settings(false)");await Task.Delay(300);
                    // The label must read exactly "EM BREVE", be visible and start at or below the
                    // bottom of the tags.
                    if(await view.ExecuteScriptAsync("(()=>{const n=document.querySelector('#coming-soon'),r=n.getBoundingClientRect(),t=document.querySelector('#tags').getBoundingClientRect();return n.textContent==='EM BREVE'&&!n.classList.contains('hidden')&&r.height>0&&r.top>=t.bottom})()")!="true")throw new Exception("TITAN label must appear below its tags.");
                    await using(var image=File.Create(Path.Combine(HubFiles.Base,"titan-coming-soon.png")))
                        await view.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
                    await view.ExecuteScriptAsync("choose('ixterio',false)");
                    // Switching back must hide the label again.
                    if(await view.ExecuteScriptAsync("document.querySelector('#coming-soon').classList.contains('hidden')")!="true")throw new Exception("Coming-soon label leaked to LEGEND.");
                }catch(Exception ex){failure=ex;}
                window.Close();
            };
            // Polling starts only once the window has been shown.
            window.Shown+=(_,_)=>timer.Start();
            Application.Run(window);
        } catch (Exception exception) {
            failure = exception;
        } finally {
            Application.ThreadException -= capture;
        }
        // Every flag must be set and no failure recorded; closed is false if the window never
        // raised FormClosed.
        var passed = initialized && closed && introAnimated && skipWorked && failure == null;
        Directory.CreateDirectory(HubFiles.Base);
        // introTestSkipped mirrors settingsOnly, and error holds the full exception text or null.
        File.WriteAllText(Path.Combine(HubFiles.Base,"lifecycle-result.json"),
            JsonSerializer.Serialize(new{passed,initialized,closed,introAnimated,skipWorked,introState,introTestSkipped=settingsOnly,error=failure?.ToString()},HubFiles.Json));
        return passed ? 0 : 1;
    }
}
