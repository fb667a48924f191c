// A small working replacement for the online app's server, enough for the desktop client to sign
// in and back up: a page under /t/{slug}/ signs in (an HttpOnly session cookie) and creates the
// workspace database {data}/{slug}.db from schema.sql; POST /t/{slug}/api/backup copies it under a
// fresh id; GET /t/{slug}/api/backup/{id}/download returns the copy. Sessions and copies live in
// memory, so a restart forgets them.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Server;

public class OnlineServer
{
    private readonly HttpListener _listener = new();
    private readonly string _dataDir;
    private readonly HashSet<string> _sessions = new();
    private readonly Dictionary<string, byte[]> _backups = new();

    public OnlineServer(int port, string dataDir)
    {
        _dataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public static void Main(string[] args)
    {
        new OnlineServer(int.Parse(args[0]), args[1]).Start();
        Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                try { Handle(ctx); } catch { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop() => _listener.Close();

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url.AbsolutePath;
        var slug = Regex.Match(path, @"^/t/([a-z0-9_-]+)/", RegexOptions.IgnoreCase).Groups[1].Value;
        if (slug == "") { Send(ctx, 200, "text/html", "<html><body>Open a workspace: /t/{slug}/</body></html>"); return; }
        var db = Path.Combine(_dataDir, slug + ".db");
        if (!path.Contains("/api/"))
        {
            var sid = Guid.NewGuid().ToString("N");
            _sessions.Add(sid);
            ctx.Response.Headers.Add("Set-Cookie", "sid=" + sid + "; Path=/; HttpOnly");
            if (!File.Exists(db))
            {
                using var con = new SqliteConnection("Data Source=" + db);
                con.Open();
                using var cmd = con.CreateCommand();
                cmd.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
                cmd.ExecuteNonQuery();
            }
            Send(ctx, 200, "text/html", "<html><body>Signed in to " + slug + "</body></html>");
            return;
        }
        var cookie = ctx.Request.Cookies["sid"]?.Value;
        if (cookie == null || !_sessions.Contains(cookie)) { Send(ctx, 401, "application/json", "{\"error\":\"sign in required\"}"); return; }
        if (ctx.Request.HttpMethod == "POST" && path == "/t/" + slug + "/api/backup")
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 12);
            _backups[slug + "/" + id] = File.ReadAllBytes(db);
            Send(ctx, 200, "application/json", "{\"data\":{\"id\":\"" + id + "\"}}");
            return;
        }
        var download = Regex.Match(path, @"^/t/[^/]+/api/backup/([^/]+)/download$");
        if (download.Success && _backups.TryGetValue(slug + "/" + download.Groups[1].Value, out var bytes))
            Send(ctx, 200, "application/octet-stream", bytes);
        else Send(ctx, 404, "application/json", "{\"error\":\"Not found\"}");
    }

    private static void Send(HttpListenerContext ctx, int status, string type, string body) =>
        Send(ctx, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(body));

    private static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
    }
}
