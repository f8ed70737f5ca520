/*
 * Runs a borderless installer that moves through three pages: language choice, install options and
 * progress. Each page is rebuilt from scratch by Clear. The step field records the current page.
 * It decides whether Clear adds a close button, and OnPaint uses it to place the logo and divider
 * and to draw the progress bar. Install checks the chosen folder and passes the copy to
 * InstallerEngine with a token from lifetime. It then stores the path in the current user's
 * registry, starts the installed executable and closes. Preview renders each page to a PNG file.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Jaldemex;

internal sealed class InstallerWizard : FloatingWindow
{
    /// <summary>
    /// Gold colours the language group headings and the progress fill; Muted is the default colour
    /// for labels and the shortcut checkbox.
    /// </summary>
    private static readonly Color Gold = Color.FromArgb(223, 190, 121);
    private static readonly Color Muted = Color.FromArgb(151, 164, 185);

    private readonly Image logo;
    /// <summary>
    /// Holds every control built for the current page, so that Clear can remove and dispose them
    /// before the next page is laid out.
    /// </summary>
    private readonly List<Control> page = [];
    /// <summary>
    /// Cancelled when the window closes while no install is running; its token is passed to
    /// InstallerEngine.Install.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Any value other than "es", "en" or "ru", including this default and "pt-PT", falls through
    /// to the Portuguese branch of T.
    /// </summary>
    private string language = "pt-BR";
    /// <summary>
    /// 0 is the language page, 1 the install options page and 2 the progress page; Clear and
    /// OnPaint both branch on it.
    /// </summary>
    private int step;
    /// <summary>
    /// Progress from 0 to 100, read by OnPaint and clamped there before drawing.
    /// </summary>
    private double percent;
    /// <summary>
    /// While true, FormClosing refuses to close the window, so the close button or Alt+F4 cannot
    /// interrupt a copy in progress.
    /// </summary>
    private bool installing;
    private TextBox? pathBox;
    private CheckBox? shortcuts;
    private Label? progressText;

    internal InstallerWizard()
    {
        Text = "IXTERIO";
        BackColor = Color.FromArgb(10, 15, 24);
        ForeColor = Color.FromArgb(227, 232, 241);
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        var assembly = Assembly.GetExecutingAssembly();
        // Slashes are normalised so the logo resource matches whichever separator it was embedded
        // with; Single throws unless exactly one name matches.
        var resource = assembly.GetManifestResourceNames()
            .Single(n => n.Replace('\\', '/') == "ui/assets/ixterio-logo.png");
        using (var source = assembly.GetManifestResourceStream(resource)!)
        using (var image = Image.FromStream(source))
            logo = new Bitmap(image);
        // The icon resource is optional: a missing stream leaves the default form icon in place.
        using (var icon = assembly.GetManifestResourceStream("ixterio.ico"))
            if (icon != null)
                using (var loaded = new Icon(icon))
                    Icon = (Icon)loaded.Clone();
        MouseDown += (_, e) =>
        {
            // The form has no title bar, so a left-button press anywhere on the background starts
            // a window drag.
            if (e.Button == MouseButtons.Left) DragWindow();
        };
        FormClosing += (_, e) =>
        {
            if (installing) e.Cancel = true;
            else lifetime.Cancel();
        };
        ShowLanguages();
    }

    /// <summary>
    /// Looks up the UI string for the current language, then for the key; a key that is not listed
    /// comes back unchanged, so T("other") returns "other" in every language.
    /// </summary>
    private string T(string key) => language switch
    {
        "es" => key is "install" ? "Instalar" : key is "cancel" ? "Cancelar" :
            key is "path" ? "Carpeta de instalación" : key is "links" ? "Crear accesos directos" :
            key is "setup" ? "Instalación" : key is "copy" ? "Instalando…" :
            key is "open" ? "Abriendo launcher…" : key is "fail" ? "No se pudo instalar." : key,
        "en" => key is "install" ? "Install" : key is "cancel" ? "Cancel" :
            key is "path" ? "Install folder" : key is "links" ? "Create shortcuts" :
            key is "setup" ? "Installation" : key is "copy" ? "Installing…" :
            key is "open" ? "Opening launcher…" : key is "fail" ? "Installation failed." : key,
        "ru" => key is "install" ? "Установить" : key is "cancel" ? "Отмена" :
            key is "path" ? "Папка установки" : key is "links" ? "Создать ярлыки" :
            key is "setup" ? "Установка" : key is "copy" ? "Установка…" :
            key is "open" ? "Запуск лаунчера…" : key is "fail" ? "Не удалось установить." : key,
        _ => key is "install" ? "Instalar" : key is "cancel" ? "Cancelar" :
            key is "path" ? "Pasta de instalação" : key is "links" ? "Criar atalhos" :
            key is "setup" ? "Instalação" : key is "copy" ? "Instalando…" :
            key is "open" ? "Abrindo launcher…" : key is "fail" ? "Não foi possível instalar." : key,
    };

    /// <summary>
    /// Minimum and maximum sizes are cleared first, because the previous page's pinned limits would
    /// otherwise clamp the new ClientSize. Both limits are then set to the new outer Size, which
    /// fixes the window at that size. The window is recentred for each page.
    /// </summary>
    private void Clear(int width, int height)
    {
        foreach (var control in page)
        {
            Controls.Remove(control);
            control.Dispose();
        }
        page.Clear();
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        ClientSize = new Size(width, height);
        MinimumSize = MaximumSize = Size;
        CenterToScreen();
        // Only the language and install pages get the × button; the progress page has no way to
        // close.
        if (step < 2)
            Button("×", width - 41, 10, 29, 27, false, Close).Font = new Font("Segoe UI", 15F);
        Invalidate();
    }

    /// <summary>
    /// Labels default to Muted and left alignment; each one joins page, so it is disposed on the
    /// next Clear.
    /// </summary>
    private Label Label(string text, int x, int y, int width, int height, Color? color = null, bool center = false)
    {
        var label = new Label
        {
            Text = text,
            ForeColor = color ?? Muted,
            BackColor = Color.Transparent,
            TextAlign = center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft,
        };
        label.SetBounds(x, y, width, height);
        Controls.Add(label);
        page.Add(label);
        return label;
    }

    private SetupButton Button(string text, int x, int y, int w, int h, bool primary, Action click)
    {
        var button = new SetupButton { Text = text, Primary = primary };
        button.SetBounds(x, y, w, h);
        button.Click += (_, _) => click();
        Controls.Add(button);
        page.Add(button);
        return button;
    }

    /// <summary>
    /// Clicking a flag sets the locale and goes straight to the install page; AR, ES and CL all map
    /// to "es", so they produce the same wizard text.
    /// </summary>
    private void Flag(string country, string locale, int x, int y, string accessible)
    {
        var button = new FlagButton(country) { AccessibleName = accessible };
        button.SetBounds(x, y, 59, 37);
        button.Click += (_, _) =>
        {
            language = locale;
            ShowInstall();
        };
        Controls.Add(button);
        page.Add(button);
    }

    internal void ShowLanguages()
    {
        step = 0;
        Clear(328, 337);
        Label("Português", 24, 88, 250, 23, Gold);
        Flag("BR", "pt-BR", 24, 116, "Português — Brasil");
        Flag("PT", "pt-PT", 93, 116, "Português — Portugal");
        Label("Español", 24, 166, 250, 23, Gold);
        Flag("AR", "es", 24, 194, "Español — Argentina");
        Flag("ES", "es", 93, 194, "Español — España");
        Flag("CL", "es", 162, 194, "Español — Chile");
        Label("English", 24, 244, 120, 23, Gold);
        Flag("US", "en", 24, 272, "English");
        Label("Русский", 174, 244, 120, 23, Gold);
        Flag("RU", "ru", 174, 272, "Русский");
    }

    internal void ShowInstall()
    {
        step = 1;
        Clear(552, 306);
        Label(T("setup"), 0, 74, 552, 21, Muted, true);
        Label(T("path"), 28, 109, 450, 23);
        pathBox = new TextBox { Text = InstallerEngine.DefaultRoot, BackColor = Color.FromArgb(24, 33, 47), ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle };
        pathBox.SetBounds(28, 138, 438, 27);
        Controls.Add(pathBox);
        page.Add(pathBox);
        Button("…", 475, 136, 47, 29, false, () =>
        {
            // The folder dialog opens at whatever path is currently typed, and only writes back on
            // OK.
            using var dialog = new FolderBrowserDialog { Description = T("path"), UseDescriptionForTitle = true, SelectedPath = pathBox.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) pathBox.Text = dialog.SelectedPath;
        });
        shortcuts = new CheckBox { Text = T("links"), Checked = true, ForeColor = Muted, BackColor = BackColor, AutoSize = true };
        shortcuts.SetBounds(28, 188, 450, 24);
        Controls.Add(shortcuts);
        page.Add(shortcuts);
        // Install reports its own failures through message boxes, so this handler only awaits it.
        Button(T("install"), 150, 244, 143, 37, true, async () => await Install());
        Button(T("cancel"), 306, 244, 112, 37, false, Close);
        // Brings the × button that Clear created to the top of the z-order above this page's
        // controls; First would throw if Clear had not created it, which cannot happen on step 1.
        page.OfType<SetupButton>().First(b => b.Text == "×").BringToFront();
    }

    private async Task Install()
    {
        // Both values are read before ShowProgress runs, because Clear disposes pathBox and
        // shortcuts.
        string root = pathBox!.Text;
        bool links = shortcuts!.Checked;
        try
        {
            // Validation and the running-launcher check happen before the page changes, so a bad
            // folder only shows a message and leaves the options page in place.
            root = InstallerEngine.ValidateRoot(root);
            if (InstallerEngine.IsRunning(root)) throw new IOException("Feche o launcher para continuar.");
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "IXTERIO");
            return;
        }
        ShowProgress();
        // Set after ShowProgress, so the progress page, which has no × button, is already showing
        // when closing becomes blocked.
        installing = true;
        try
        {
            // The Progress instance is created on the UI thread, so its callbacks run there. The
            // IsDisposed guard drops reports that arrive after the window is gone.
            var progress = new Progress<SetupProgress>(p =>
            {
                if (IsDisposed) return;
                // For example, Done 30 and Total 120 give 25; a Total of 0 gives 0 instead of
                // dividing by zero.
                percent = p.Total > 0 ? p.Done * 100d / p.Total : 0;
                Invalidate();
            });
            var result = await InstallerEngine.Install(AppContext.BaseDirectory, root, links, progress, lifetime.Token);
            // The chosen root is recorded under the current user's hive once the engine has
            // finished; a null key skips the write.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IXTERIO\Launcher")) key?.SetValue("InstallPath", root);
            progressText!.Text = T("open");
            percent = 100;
            Invalidate();
            // The short delays keep "Opening launcher…" and the full bar visible before the
            // launcher starts and the wizard closes.
            await Task.Delay(500);
            Process.Start(new ProcessStartInfo(result.Executable) { WorkingDirectory = root, UseShellExecute = true });
            await Task.Delay(650);
            // Cleared before Close, otherwise the FormClosing handler would cancel this close.
            installing = false;
            Close();
        }
        catch (Exception error)
        {
            // On failure the flag is cleared, the error is logged and shown, and the options page
            // is rebuilt so the user can retry.
            installing = false;
            HubFiles.Log(error);
            MessageBox.Show(this, $"{T("fail")}\n{error.Message}", "IXTERIO");
            ShowInstall();
        }
    }

    internal void ShowProgress()
    {
        step = 2;
        Clear(480, 193);
        progressText = Label(T("copy"), 26, 104, 428, 24, ForeColor, true);
    }

    /// <summary>
    /// The logo position and divider height depend on step (divider y of 78, 97 or 89). The bar is
    /// only drawn on the progress page.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        if (step == 0) e.Graphics.DrawImage(logo, 21, 9, 100, 67);
        else if (step == 1) e.Graphics.DrawImage(logo, 234, 7, 84, 56);
        else e.Graphics.DrawImage(logo, 190, 9, 100, 67);
        using var line = new Pen(Color.FromArgb(48, 59, 75));
        e.Graphics.DrawLine(line, 24, step == 0 ? 78 : step == 1 ? 97 : 89, ClientSize.Width - 24, step == 0 ? 78 : step == 1 ? 97 : 89);
        if (step == 2)
        {
            using var track = new Pen(Color.FromArgb(34, 44, 60), 8);
            using var fill = new Pen(Gold, 8);
            fill.StartCap = fill.EndCap = track.EndCap = track.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            e.Graphics.DrawLine(track, 44, 140, 436, 140);
            // The fill spans 392 pixels from x 44: at 42 percent it ends at 44 + 164.64 = 208.64.
            if (percent > 0) e.Graphics.DrawLine(fill, 44, 140, 44 + (float)(392 * Math.Clamp(percent, 0, 100) / 100), 140);
        }
    }

    /// <summary>
    /// Blocks on the message loop until the wizard closes, then always reports exit code 0.
    /// </summary>
    internal static int Run()
    {
        Application.Run(new InstallerWizard());
        return 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The logo bitmap and the token source are owned by this form and released with it.
            logo.Dispose();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds an off-flow wizard, forces each page through layout with DoEvents and saves each page
    /// to the given directory as a numbered PNG. The progress shot is taken with percent set to 42
    /// so the bar shows partial fill.
    /// </summary>
    internal static int Preview(string directory)
    {
        Directory.CreateDirectory(directory);
        using var window = new InstallerWizard();
        void Capture(string name)
        {
            Application.DoEvents();
            using var bitmap = new Bitmap(window.Width, window.Height);
            window.DrawToBitmap(bitmap, window.ClientRectangle);
            bitmap.Save(Path.Combine(directory, $"{name}.png"));
        }
        window.Show();
        Application.DoEvents();
        Capture("01-idioma");
        window.ShowInstall();
        Capture("02-instalar");
        window.ShowProgress();
        window.percent = 42;
        Capture("03-progresso");
        window.Close();
        return 0;
    }
}
