using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace ObveLia
{
    /// <summary>
    /// Desktop backup manager.
    ///
    /// Asks the server for a backup by running a same-origin fetch of /api/backup in the page
    /// context via Runtime.evaluate, so the page's own cookies are used and HttpOnly cookies
    /// never have to be touched from managed code.
    ///
    /// The snapshot is then downloaded and saved to the "backups" folder under the config
    /// directory as a rolling set: the most recent N local copies are kept, the rest pruned.
    /// </summary>
    public class BackupManager
    {
        private readonly WebView2 _web;
        private readonly string   _baseUrl;
        private readonly string   _backupsDir;
        private readonly Func<string> _getSlug;
        private Timer  _timer;
        private bool   _busy;

        /// <summary>Raised with a status string ("● Backing up…", "Backup failed (500)", etc.)</summary>
        public event Action<string> StatusMessage;

        public BackupManager(WebView2 web, string baseUrl, string configDir, Func<string> getSlug)
        {
            _web        = web;
            // Stripping the trailing slash lets later paths be appended with a leading slash
            // without doubling it.
            _baseUrl    = baseUrl.TrimEnd('/');
            _getSlug    = getSlug;
            _backupsDir = Path.Combine(configDir, "backups");
            try { Directory.CreateDirectory(_backupsDir); } catch { }
        }

        public string BackupsDir => _backupsDir;

        /// <summary>Kick off a delayed/daily backup. Safe to call once at startup.</summary>
        public void StartAuto()
        {
            // First backup 5 minutes after launch, then every 24h.
            try
            {
                // The timer ticks on a pool thread and the web view is usable only on the UI
                // thread, so the backup is handed to it. Any exception is swallowed, because an
                // unhandled one in a timer callback would end the process.
                _timer = new Timer(_ =>
                {
                    try { _web.BeginInvoke(new Action(async () => { try { await RunBackupAsync(automatic: true); } catch { } })); } catch { }
                }, null, TimeSpan.FromMinutes(5), TimeSpan.FromHours(24));
            }
            catch { }
        }

        public void Stop()
        {
            try { _timer?.Dispose(); } catch { }
        }

        /// <summary>One backup attempt. Returns true on success.</summary>
        public async Task<bool> RunBackupAsync(bool automatic)
        {
            // Re-entry guard between the timer and a manual request; a second call while one runs
            // returns false at once rather than queueing. Not atomic, so it relies on both callers
            // reaching here on the same thread.
            if (_busy) return false;
            if (_web?.CoreWebView2 == null) { Report("Backup: app not ready"); return false; }
            var slug = _getSlug?.Invoke();
            if (string.IsNullOrEmpty(slug)) { Report("Backup: sign in first"); return false; }
            _busy = true;
            try
            {
                Report("● Backing up…");

                // Page-context POST to /api/backup.
                var postJs = @"(async () => {
  try {
    const r = await fetch('" + EscapeJs("/t/" + slug + "/api/backup") + @"', {
      method:'POST', headers:{'Content-Type':'application/json'},
      credentials:'include',
      body: JSON.stringify({ source:'desktop', note:'" + EscapeJs("Desktop " + (automatic?"auto":"manual")) + @"' })
    });
    const t = await r.text();
    return JSON.stringify({ status: r.status, body: t });
  } catch(e) { return JSON.stringify({ status: 0, body: String(e) }); }
})()";
                // The script itself returns a JSON string, which is parsed again.
                var postResult = await EvaluateAsync(postJs);
                var el = JsonDocument.Parse(postResult).RootElement;
                int status = el.GetProperty("status").GetInt32();
                string body = el.GetProperty("body").GetString();
                if (status != 200)
                {
                    Report("Backup failed (" + status + ")");
                    return false;
                }

                // Backup recorded server-side. Pull the .db too, so the app keeps a local copy.
                string id = null;
                // A body that isn't JSON or lacks data.id is not a failure: the server already
                // recorded the backup, so only the local copy is skipped.
                try
                {
                    var doc = JsonDocument.Parse(body).RootElement;
                    if (doc.TryGetProperty("data", out var dataEl))
                    {
                        if (dataEl.TryGetProperty("id", out var idEl)) id = idEl.GetString();
                    }
                }
                catch { }

                if (string.IsNullOrEmpty(id))
                {
                    Report("Backup made (server only)");
                    return true;
                }

                // Fetch the .db bytes (page-context GET → base64 → C# bytes → file).
                var getJs = @"(async () => {
  try {
    const r = await fetch('" + EscapeJs("/t/" + slug + "/api/backup/" + id + "/download") + @"', { credentials:'include' });
    if (!r.ok) return JSON.stringify({ ok:false, status:r.status });
    const buf = await r.arrayBuffer();
    let bin=''; const bytes=new Uint8Array(buf);
    for (let i=0;i<bytes.length;i++) bin += String.fromCharCode(bytes[i]);
    return JSON.stringify({ ok:true, b64: btoa(bin) });
  } catch(e) { return JSON.stringify({ ok:false, error:String(e) }); }
})()";
                var downloadResult = await EvaluateAsync(getJs);
                var download = JsonDocument.Parse(downloadResult).RootElement;
                if (download.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
                {
                    var b64 = download.GetProperty("b64").GetString();
                    var bytes = Convert.FromBase64String(b64);
                    var path = Path.Combine(_backupsDir, slug + "_" + id + ".db");
                    // The id comes from the server and goes into a file name; this check keeps the
                    // resolved path inside the backups folder, so an id with ".." or separators is
                    // not written. If it fails, the result is still reported as a cloud success.
                    if (IsInBackupsDir(path))
                    {
                        File.WriteAllBytes(path, bytes);
                        // Prune: keep newest 30 local copies.
                        TrimLocal(slug, keep: 30);
                        Report("✓ Backed up (local + cloud)");
                        return true;
                    }
                }
                Report("✓ Backed up (cloud)");
                return true;
            }
            catch (Exception ex)
            {
                Report("Backup error: " + ex.Message);
                return false;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Runs the script in the page and returns the string its promise resolves to. This goes
        /// through the DevTools protocol because ExecuteScriptAsync does not wait for a promise.
        /// </summary>
        private async Task<string> EvaluateAsync(string js)
        {
            var raw = await _web.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                JsonSerializer.Serialize(new { expression = js, awaitPromise = true, returnByValue = true }));
            return JsonDocument.Parse(raw).RootElement.GetProperty("result").GetProperty("value").GetString();
        }

        private bool IsInBackupsDir(string path)
        {
            // The trailing separator stops a sibling such as "backups2" from matching the
            // "backups" prefix; the length check rejects the folder itself.
            var dir = Path.GetFullPath(_backupsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.Length > dir.Length && full.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only files matching this slug's pattern, with no further '_' in the id, are pruned, so
        /// other companies' copies are left alone ("acme_eu_7.db" too when pruning "acme"). Files
        /// are ordered by creation time, newest first, and every file past index keep is deleted;
        /// with keep 30 and 32 files, the two oldest go. A failed delete is skipped and retried on
        /// the next run.
        /// </summary>
        private void TrimLocal(string slug, int keep)
        {
            try
            {
                var di = new DirectoryInfo(_backupsDir);
                var files = Array.FindAll(di.GetFiles(slug + "_*.db"), f => f.Name.IndexOf('_', slug.Length + 1) < 0);
                Array.Sort(files, (a, b) => b.CreationTimeUtc.CompareTo(a.CreationTimeUtc));
                for (int i = keep; i < files.Length; i++)
                {
                    try { files[i].Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>Open the local backups folder in Explorer.</summary>
        public void OpenBackupsFolder()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_backupsDir) { UseShellExecute = true });
            }
            catch { }
        }

        private void Report(string msg)
        {
            try { StatusMessage?.Invoke(msg); } catch { }
        }

        /// <summary>
        /// Escapes for use inside a single-quoted JS string literal: backslash first per char,
        /// quotes, CR and LF. Other characters pass unchanged.
        /// </summary>
        private static string EscapeJs(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"':  sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
    }
}
