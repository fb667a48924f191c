using System.Reflection;
using Microsoft.Web.WebView2.WinForms;
using ObveLia;
using Server;
using Xunit;

namespace ObveLia.Tests;

public class BackupTests : IDisposable
{
    private readonly int _port = LocalServerTests.FreePort();
    private readonly string _serverData = LocalServerTests.TempDir();
    private readonly string _config = LocalServerTests.TempDir();
    private OnlineServer _server;
    private readonly WebView2 _web;
    private readonly BackupManager _backup;
    private readonly List<string> _messages = new();

    public BackupTests()
    {
        // No message loop runs here to take awaits posted to a WinForms context.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        _web = new WebView2();
        _server = new OnlineServer(_port, _serverData);
        _server.Start();
        _backup = new BackupManager(_web, "http://127.0.0.1:" + _port + "/", _config, () => MainForm.SlugOf(_web.Source));
        _backup.StatusMessage += _messages.Add;
    }

    public void Dispose() => _server.Stop();

    private Task Open(string path)
    {
        var done = new TaskCompletionSource<bool>();
        _web.NavigationCompleted += (_, e) => done.TrySetResult(e.IsSuccess);
        _web.Source = new Uri("http://127.0.0.1:" + _port + path);
        return done.Task;
    }

    private async Task<string> Backup()
    {
        await _backup.RunBackupAsync(automatic: false);
        return _messages.Last();
    }

    [Fact]
    public async Task BackupSavesTheWorkspaceLocally()
    {
        await _web.EnsureCoreWebView2Async();
        await Open("/t/acme/");
        Assert.Equal("✓ Backed up (local + cloud)", await Backup());
        var copy = Assert.Single(Directory.GetFiles(_backup.BackupsDir, "acme_*.db"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_serverData, "acme.db")), File.ReadAllBytes(copy));
    }

    [Fact]
    public void AutoBackupRunsOnTheWindowThread()
    {
        // This thread makes the web view's window and pumps its messages, as the app's UI thread.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
        try
        {
            _ = _web.Handle;
            _web.EnsureCoreWebView2Async().Wait();
            var opened = Open("/t/acme/");
            Pump(() => opened.IsCompleted);
            _backup.StartAuto();
            // The first tick is due in 5 minutes; bring it forward.
            ((Timer)typeof(BackupManager).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_backup)).Change(0, Timeout.Infinite);
            Pump(() => _messages.Contains("✓ Backed up (local + cloud)"));
            Assert.Single(Directory.GetFiles(_backup.BackupsDir, "acme_*.db"));
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    private static void Pump(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end; Thread.Sleep(10))
            System.Windows.Forms.Application.DoEvents();
    }

    [Fact]
    public async Task BackupIsRefusedWhenNotReady()
    {
        Assert.Equal("Backup: app not ready", await Backup());
        await _web.EnsureCoreWebView2Async();
        await Open("/");
        Assert.Equal("Backup: sign in first", await Backup());
        await Open("/t/acme/");
        _server.Stop();
        _server = new OnlineServer(_port, _serverData);
        _server.Start();
        Assert.Equal("Backup failed (401)", await Backup());
    }

    [Fact]
    public async Task OnlyTheNewest30CopiesOfTheSlugStay()
    {
        var old = new List<string>();
        for (int i = 0; i <= 31; i++)
        {
            var file = Path.Combine(_backup.BackupsDir, (i == 31 ? "other" : "acme") + "_old" + i + ".db");
            File.WriteAllText(file, "");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(i - 40));
            File.SetCreationTimeUtc(file, DateTime.UtcNow.AddDays(i - 40));
            old.Add(file);
        }
        await _web.EnsureCoreWebView2Async();
        await Open("/t/acme/");
        Assert.Equal("✓ Backed up (local + cloud)", await Backup());
        Assert.Equal(30, Directory.GetFiles(_backup.BackupsDir, "acme_*.db").Length);
        Assert.False(File.Exists(old[0]) || File.Exists(old[1]));
        Assert.True(File.Exists(old[2]) && File.Exists(old[31]));
    }
}
