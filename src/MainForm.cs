using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ObveLia;

/// <summary>
/// The window: the online app in a WebView2, with the offline LocalServer and the BackupManager
/// behind it.
/// </summary>
public class MainForm : Form
{
    public const int LocalPort = 47251;

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel _status = new();
    private readonly string _token = Guid.NewGuid().ToString("N");
    private readonly LocalServer _server;
    private readonly BackupManager _backup;

    public MainForm(string address)
    {
        Text = "ObveLia";
        Width = 1000; Height = 700;
        var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObveLia");
        _server = new LocalServer(LocalPort, _token, Path.Combine(config, "public"), Path.Combine(config, "data"));
        _backup = new BackupManager(_web, address, config, () => SlugOf(_web.Source));
        _backup.StatusMessage += msg => BeginInvoke(new Action(() => _status.Text = msg));

        var menu = new MenuStrip();
        menu.Items.Add("Back up now", null, async (_, _) => await _backup.RunBackupAsync(automatic: false));
        menu.Items.Add("Open backups folder", null, (_, _) => _backup.OpenBackupsFolder());
        var bar = new StatusStrip();
        bar.Items.Add(_status);
        Controls.Add(_web);
        Controls.Add(menu);
        Controls.Add(bar);
        MainMenuStrip = menu;

        // Offline: a page that fails to load is asked of the LocalServer instead, with the token
        // the cached shell needs for the offline API.
        _web.NavigationCompleted += (_, e) =>
        {
            var page = _web.Source;
            if (!e.IsSuccess && page != null && !page.ToString().StartsWith(_server.BaseUrl))
                _web.Source = new Uri(_server.BaseUrl + page.AbsolutePath + "?agent=" + _token);
        };
        Load += async (_, _) =>
        {
            _server.Start();
            _backup.StartAuto();
            await _web.EnsureCoreWebView2Async();
            _web.Source = new Uri(address);
        };
        FormClosed += (_, _) => { _backup.Stop(); _server.Stop(); };
    }

    /// <summary>The workspace of a page under /t/{slug}/; null on any other page.</summary>
    public static string SlugOf(Uri? page)
    {
        var m = Regex.Match(page?.AbsolutePath ?? "", @"^/t/([a-z0-9_-]+)/", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null!;
    }
}
