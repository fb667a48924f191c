/*
 * Runs a loopback-only HTTP server that answers two kinds of request: read-only JSON API calls
 * under /t/{slug}/api/..., read from a per-workspace SQLite file in the data directory, and
 * everything else as static files from the public directory. Start opens the listener and starts a
 * background thread. That thread's loop accepts each request and hands it to the thread pool,
 * where Handle routes it by path. API calls are checked against the shared token when one is set,
 * and HTML pages get an offline banner injected after the opening body tag. Stop clears the
 * running flag and closes the listener, which makes the pending accept throw and ends the loop.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ObveLia;

public class LocalServer
{
    private readonly int _port;
    private readonly string _token;
    private readonly string _publicDir;
    private readonly string _dataDir;
    private HttpListener? _listener;
    private System.Threading.Thread? _thread;
    /// <summary>
    /// Read by the accept loop on its own thread, hence volatile, so Stop's write is seen there
    /// without a lock.
    /// </summary>
    private volatile bool _running;

    public LocalServer(int port, string token, string publicDir, string dataDir)
    {
        _port = port; _token = token; _publicDir = publicDir; _dataDir = dataDir;
        // A failure here is ignored; HandleApi then finds no database file and answers 404.
        try { Directory.CreateDirectory(_dataDir); } catch { }
    }

    public string BaseUrl => "http://127.0.0.1:" + _port;
    public bool IsRunning => _running;

    public void Start()
    {
        // A second call while running does nothing, so each instance has one listener and one loop
        // thread at a time.
        if (_running) return;
        _listener = new HttpListener();
        _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
        // If binding fails, Start returns silently with IsRunning still false, so callers learn
        // the outcome only from IsRunning.
        try { _listener.Start(); } catch { return; }
        _running = true;
        // A background thread does not keep the process alive at exit.
        _thread = new System.Threading.Thread(Loop) { IsBackground = true };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
    }

    private void Loop()
    {
        while (_running)
        {
            HttpListenerContext ctx;
            // Blocks until a request arrives; any exception, including the one raised when Stop
            // closes the listener, ends the loop.
            try { ctx = _listener!.GetContext(); }
            catch { break; }
            // A failing request gets a 500 and is closed; exceptions are swallowed here so it
            // can't crash the process.
            ThreadPool.QueueUserWorkItem(_ => { try { Handle(ctx); } catch { try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { } } });
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        var qs = ctx.Request.QueryString;

        // The health probe is answered before any token check, so it needs no credentials.
        if (path == "/_agent/health")
        {
            Json(ctx, "{\"ok\":true,\"agent\":\"evvarix-csharp\",\"mode\":\"offline-read\",\"phase\":\"2.0\"}");
            return;
        }
        // Captures the workspace slug and the resource after /api/, e.g. /t/acme/api/invoices/42
        // gives acme and invoices/42.
        var m = Regex.Match(path, @"^/t/([a-z0-9_-]+)/api/(.+)$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            // An empty token turns the check off; when both are sent, the agent query parameter
            // wins over the X-Agent-Token header.
            if (!string.IsNullOrEmpty(_token))
            {
                var supplied = qs["agent"] ?? ctx.Request.Headers["X-Agent-Token"];
                if (supplied != _token) { Json(ctx, "{\"error\":\"agent token required\"}", 401); return; }
            }
            // Trailing slashes are trimmed so that invoices/ and invoices reach the same case.
            HandleApi(ctx, m.Groups[1].Value, m.Groups[2].Value.TrimEnd('/'));
            return;
        }
        ServeStatic(ctx, path);
    }

    // ---------- offline read-only API (from local mirror) ----------

    private void HandleApi(HttpListenerContext ctx, string slug, string resource)
    {
        // Only letters, digits, '-' and '_' reach the file name, so the slug cannot add path
        // separators.
        var safe = Sanitize(slug);
        var db = Path.Combine(_dataDir, safe + ".db");
        if (!File.Exists(db))
        {
            Json(ctx, "{\"error\":\"No local data for this workspace yet. Connect online once to sync.\"}", 404);
            return;
        }
        // Opened read-only so the API cannot change the mirror; the connection is disposed when
        // the method returns.
        using var con = new SqliteConnection("Data Source=" + db + ";Mode=ReadOnly");
        con.Open();

        // A single invoice by numeric id is matched before the switch because its resource text
        // varies.
        var invId = Regex.Match(resource, @"^invoices/(\d+)$");
        if (invId.Success)
        {
            // The pattern guarantees digits, but a number beyond long range throws here, and the
            // pool callback in Loop turns that into a 500.
            long id = long.Parse(invId.Groups[1].Value);
            var row = QueryOne(con, "SELECT * FROM invoices WHERE id=$id", ("$id", id));
            if (row == null) { Json(ctx, "{\"error\":\"Not found\"}", 404); return; }
            var lines = QueryAll(con, "SELECT * FROM invoice_lines WHERE invoice_id=$id", ("$id", id));
            // Line items are nested as an array under lines in the returned object.
            row["lines"] = lines;
            Json(ctx, JsonSerializer.Serialize(row));
            return;
        }

        switch (resource)
        {
            // Serializes as an empty object rather than null when no company row exists.
            case "company": Json(ctx, JsonSerializer.Serialize(QueryOne(con, "SELECT * FROM company LIMIT 1") ?? new())); break;
            // open_balance sums total minus paid over the customer's invoices not marked Paid,
            // with COALESCE giving 0 when there are none; e.g. invoices of 100 (30 paid) and 50 (0
            // paid) give 120.
            case "customers": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT c.*, (SELECT COALESCE(SUM(total - paid),0) FROM invoices WHERE customer_id=c.id AND status!='Paid') AS open_balance FROM customers c ORDER BY c.name"))); break;
            case "vendors": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT * FROM vendors ORDER BY name"))); break;
            case "items": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT * FROM items ORDER BY name"))); break;
            case "accounts": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT * FROM accounts ORDER BY code"))); break;
            // LEFT JOIN keeps invoices whose customer row is missing, with customer_name null;
            // newest issue date comes first and id breaks ties.
            case "invoices": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT i.*, c.name AS customer_name FROM invoices i LEFT JOIN customers c ON c.id=i.customer_id ORDER BY i.issue_date DESC, i.id DESC"))); break;
            case "bills": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT b.*, v.name AS vendor_name FROM bills b LEFT JOIN vendors v ON v.id=b.vendor_id ORDER BY b.issue_date DESC, b.id DESC"))); break;
            case "quotes": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT q.*, c.name AS customer_name FROM quotes q LEFT JOIN customers c ON c.id=q.customer_id ORDER BY q.issue_date DESC, q.id DESC"))); break;
            case "payments-ar": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT p.*, c.name AS customer_name FROM payments_ar p LEFT JOIN customers c ON c.id=p.customer_id ORDER BY p.date DESC, p.id DESC"))); break;
            case "payments-ap": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT p.*, v.name AS vendor_name FROM payments_ap p LEFT JOIN vendors v ON v.id=p.vendor_id ORDER BY p.date DESC, p.id DESC"))); break;
            case "journals": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT * FROM journals ORDER BY date DESC, id DESC"))); break;
            case "projects": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT * FROM projects ORDER BY name"))); break;
            case "banking": Json(ctx, JsonSerializer.Serialize(QueryAll(con, "SELECT * FROM bank_accounts ORDER BY name"))); break;
            case "dashboard":
            {
                // Every figure comes from ScalarD, so the counts are serialized as doubles too.
                var d = new Dictionary<string, object?>
                {
                    ["offline"] = true,
                    ["receivables"] = ScalarD(con, "SELECT COALESCE(SUM(total - paid),0) FROM invoices WHERE status!='Paid'"),
                    ["payables"] = ScalarD(con, "SELECT COALESCE(SUM(total - paid),0) FROM bills WHERE status!='Paid'"),
                    ["invoice_count"] = ScalarD(con, "SELECT COUNT(*) FROM invoices"),
                    ["customer_count"] = ScalarD(con, "SELECT COUNT(*) FROM customers")
                };
                Json(ctx, JsonSerializer.Serialize(d)); break;
            }
            default:
                // Unknown resources still return 200, with a marker naming the resource.
                Json(ctx, "{\"offline\":true,\"unavailable\":\"" + resource + "\"}");
                break;
        }
    }

    /// <summary>
    /// Turns each row into a column-name-to-value dictionary, with SQL NULL stored as null so it
    /// serializes as JSON null. Parameters are bound by name, e.g. ("$id", 42). If two columns
    /// share a name, the later one overwrites the earlier.
    /// </summary>
    private static List<Dictionary<string, object?>> QueryAll(SqliteConnection con, string sql, params (string, object?)[] ps)
    {
        var list = new List<Dictionary<string, object?>>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < r.FieldCount; i++)
                row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            list.Add(row);
        }
        return list;
    }

    private static Dictionary<string, object?>? QueryOne(SqliteConnection con, string sql, params (string, object?)[] ps)
    {
        // Reads every matching row, then returns the first, or null when there are none.
        var l = QueryAll(con, sql, ps);
        return l.Count > 0 ? l[0] : null;
    }

    private static double ScalarD(SqliteConnection con, string sql)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        var v = cmd.ExecuteScalar();
        // Null or DBNull becomes 0; other results are converted, so an integer COUNT comes back as
        // a double.
        return v == null || v is DBNull ? 0 : Convert.ToDouble(v);
    }

    // ---------- static file serving ----------

    private void ServeStatic(HttpListenerContext ctx, string path)
    {
        // Without a public directory no static content exists, so every non-API request gets 503.
        if (string.IsNullOrEmpty(_publicDir) || !Directory.Exists(_publicDir))
        {
            Text(ctx, "Offline shell not available", 503);
            return;
        }
        // Workspace page routes such as /t/acme/invoices get the shell page so the client can
        // route them itself.
        if (Regex.IsMatch(path, @"^/t/[a-z0-9_-]+/", RegexOptions.IgnoreCase) && !path.Contains("/api/"))
        {
            ServeFile(ctx, Path.Combine(_publicDir, "proqbs.html"));
            return;
        }
        string rel = path.TrimStart('/');
        if (string.IsNullOrEmpty(rel)) rel = "proqbs.html";
        // Resolving the full path collapses .. segments, so the prefix test below compares actual
        // locations.
        string full = Path.GetFullPath(Path.Combine(_publicDir, rel));
        if (!full.StartsWith(Path.GetFullPath(_publicDir)))
        {
            Text(ctx, "Forbidden", 403);
            return;
        }
        // Missing files also fall back to the shell page, so unknown client routes still load the
        // app.
        if (File.Exists(full)) ServeFile(ctx, full);
        else ServeFile(ctx, Path.Combine(_publicDir, "proqbs.html"));
    }

    /// <summary>
    /// A fixed banner, plus top padding on body so the page content starts below it.
    /// </summary>
    private const string OfflineBadge = "<style>#pqbOfflineBadge{position:fixed;top:0;left:0;right:0;z-index:99999;" +
        "background:#f59e0b;color:#1f2937;font:600 12.5px -apple-system,Segoe UI,Roboto,sans-serif;" +
        "text-align:center;padding:5px 8px;box-shadow:0 1px 4px rgba(0,0,0,.15)}" +
        "body{padding-top:28px !important}</style>" +
        "<div id=\"pqbOfflineBadge\">● Offline — showing your last synced data (read-only). Reconnect to sync.</div>";

    private void ServeFile(HttpListenerContext ctx, string file)
    {
        try
        {
            if (!File.Exists(file)) { Text(ctx, "Not found", 404); return; }
            string ctype = MimeFor(file);
            ctx.Response.ContentType = ctype;

            byte[] bytes;
            // Only HTML is rewritten; all other types are sent byte for byte.
            if (ctype.StartsWith("text/html"))
            {
                string html = File.ReadAllText(file);
                // The banner goes right after the '>' that closes the first <body tag, or at the
                // very start when there is no body tag.
                int i = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                {
                    int close = html.IndexOf('>', i);
                    if (close >= 0) html = html.Insert(close + 1, OfflineBadge);
                }
                else html = OfflineBadge + html;
                bytes = Encoding.UTF8.GetBytes(html);
            }
            else bytes = File.ReadAllBytes(file);

            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
        catch
        {
            // Headers may already have gone out if the write failed midway, so setting the status
            // is attempted and any failure is ignored.
            try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Picks the content type by extension, ignoring case, and falls back to octet-stream;
    /// ServeFile treats anything starting with text/html as a page for banner injection.
    /// </summary>
    private static string MimeFor(string f) => Path.GetExtension(f).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "application/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".ico" => "image/x-icon",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Sends the whole body with an explicit length and closes the stream, which finishes the
    /// response, so callers return right after.
    /// </summary>
    private static void Json(HttpListenerContext ctx, string body, int status = 200)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    private static void Text(HttpListenerContext ctx, string body, int status = 200)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    private static string Sanitize(string slug)
    {
        var sb = new StringBuilder();
        // Other characters are dropped, not rejected, e.g. "a.b/c" becomes "abc";
        // char.IsLetterOrDigit also admits non-ASCII letters.
        foreach (var ch in slug) if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
        return sb.ToString();
    }
}
