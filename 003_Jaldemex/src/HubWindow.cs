using Microsoft.Web.WebView2.WinForms;

namespace Jaldemex;

/// <summary>
/// The hub's main window: one WebView2 showing the page that HubFiles.ExtractUi writes.
/// </summary>
internal sealed class HubWindow : Form
{
    readonly WebView2 view = new() { Dock = DockStyle.Fill };
    internal bool ReadyForLifecycleTest { get; private set; }

    internal HubWindow()
    {
        Text = LauncherEdition.Name;
        ClientSize = new(1280, 720);
        Controls.Add(view);
        Load += async (_, _) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            MinimumSize = new(Math.Min(800, area.Width), Math.Min(500, area.Height));
            Bounds = ConstrainLibraryBounds(Bounds, area);
            await view.EnsureCoreWebView2Async();
            string ui = HubFiles.ExtractUi();
            view.CoreWebView2.NavigationCompleted += (_, _) => ReadyForLifecycleTest = true;
            view.CoreWebView2.Navigate(new Uri(Path.Combine(ui, "index.html")).AbsoluteUri);
        };
    }

    /// <summary>
    /// The window never grows past the monitor's work area and always lies inside it.
    /// </summary>
    internal static Rectangle ConstrainLibraryBounds(Rectangle requested, Rectangle workArea)
    {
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
