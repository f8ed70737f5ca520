/*
 * Shows a borderless splash window that, once displayed, recovers any pending launcher update,
 * runs the update preparation step with live progress, and closes itself with a result for the
 * caller. Check drives the flow and reports through a Progress callback that sets the status label
 * and the progress field. OnPaint draws the logo and a bar from that field. One cancellation
 * source tied to the window's lifetime stops pending work on close, and failures show a message
 * plus a retry button that reruns Check.
 */
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Reflection;

namespace Jaldemex;

internal sealed class LauncherStartup : FloatingWindow
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label status;
    private readonly Button retry;
    /// <summary>
    /// Defaults to LauncherUpdates.Prepare, and a test delegate can replace it; a true result
    /// closes the window with Cancel.
    /// </summary>
    private readonly Func<IProgress<LauncherUpdateStatus>, CancellationToken, Task<bool>> prepare;
    private readonly Image logo;
    /// <summary>
    /// Percentage from 0 to 100; null draws a short fixed stretch as an indeterminate bar.
    /// </summary>
    private double? progress;

    /// <summary>
    /// Set only after preparation returns false, just before the window closes with OK.
    /// </summary>
    internal bool CompletedBeforeMain { get; private set; }

    internal LauncherStartup(Func<IProgress<LauncherUpdateStatus>, CancellationToken, Task<bool>>? test = null)
    {
        status = new Label
        {
            Text = "Checking…",
            ForeColor = Color.FromArgb(202, 211, 225),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter
        };
        retry = new Button { Text = "Try again", Visible = false, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(28, 35, 48) };
        prepare = test ?? LauncherUpdates.Prepare;
        Text = "IXTERIO";
        ClientSize = new Size(500, 290);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(9, 13, 21);
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = MinimizeBox = false;
        DoubleBuffered = true;
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws unless exactly one resource matches once backslashes become slashes.
        string logoResource = assembly.GetManifestResourceNames().Single(n => n.Replace('\\', '/') == "ui/assets/ixterio-logo.png");
        using Stream logoStream = assembly.GetManifestResourceStream(logoResource)!;
        using Image originalLogo = Image.FromStream(logoStream);
        // Copied into a new Bitmap so the stream and source image can be disposed here, while the
        // copy lives until Dispose.
        logo = new Bitmap(originalLogo);
        using Stream? icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("ixterio.ico");
        if (icon is not null) { using Icon source = new(icon); Icon = (Icon)source.Clone(); }
        status.SetBounds(35, 185, 430, 27);
        retry.SetBounds(165, 241, 170, 30);
        retry.FlatAppearance.BorderSize = 0;
        var close = new Button { Text = "×", FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(145, 158, 178), BackColor = BackColor, TabStop = false };
        close.FlatAppearance.BorderSize = 0;
        close.SetBounds(459, 7, 32, 28);
        close.Click += (_, _) => Close();
        Controls.Add(status);
        Controls.Add(retry);
        Controls.Add(close);
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragWindow(); };
        retry.Click += async (_, _) => await Check();
        Shown += async (_, _) => await Check();
        // Cancelling on close stops the awaited preparation and delay, and makes the progress
        // callback ignore late updates.
        FormClosing += (_, _) => lifetime.Cancel();
    }

    private async Task Check()
    {
        retry.Visible = false; progress = null; status.Text = "Checking…"; Invalidate();
        try
        {
            // Runs on every attempt, including retries, before any progress is reported.
            await LauncherUpdates.Recover(AppContext.BaseDirectory, Path.GetFullPath(Environment.ProcessPath!));
            var reporter = new Progress<LauncherUpdateStatus>(p =>
            {
                if (IsDisposed || lifetime.IsCancellationRequested) return;
                // Known Portuguese messages map to English text; anything else shows the preparing
                // text while busy and Ready otherwise.
                status.Text = p.Message switch
                {
                    "Procurando atualizações do launcher…" => "Checking launcher updates…",
                    "Launcher atualizado." => "Launcher up to date.",
                    "O launcher está atualizado." => "Launcher up to date.",
                    _ when p.Busy => "Preparing launcher…",
                    _ => "Ready"
                };
                progress = p.Progress;
                Invalidate();
            });
            if (await prepare(reporter, lifetime.Token)) { DialogResult = DialogResult.Cancel; Close(); return; }
            // The 60 ms await lets the message loop paint the full bar before Close.
            status.Text = "Ready"; progress = 100; Invalidate(); await Task.Delay(60, lifetime.Token);
            CompletedBeforeMain = true;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            HubFiles.Log(ex);
            status.Text = ex is UnauthorizedAccessException ? "Folder access denied" :
                ex is HttpRequestException or TaskCanceledException ? "No connection" : "Unable to update";
            retry.Visible = true; progress = 0; Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(logo, new Rectangle(154, 39, 192, 128));
        using var track = new Pen(Color.FromArgb(33, 43, 60), 4) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var gold = new Pen(Color.FromArgb(229, 174, 75), 4) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        e.Graphics.DrawLine(track, 60, 227, 440, 227);
        // Worked example: null progress gives t = 0.12, so gold ends at 60 + 380 × 0.12 = 105.6;
        // progress 50 ends at 250; 150 clamps to 440; 0 draws no gold.
        float t = (float)(progress.HasValue ? Math.Clamp(progress.Value, 0d, 100d) / 100d : .12);
        if (t > 0) e.Graphics.DrawLine(gold, 60, 227, 60 + 380 * t, 227);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { lifetime.Dispose(); logo.Dispose(); }
        base.Dispose(disposing);
    }
}
