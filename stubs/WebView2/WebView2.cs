// A plain stand-in for the WebView2 control, whose Edge engine exists only on Windows. It loads
// pages with an HttpClient that keeps their cookies, paints the address and the answer's status,
// and runs page scripts with Jint; there is no rendering. Only the members ObveLia calls.
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Jint;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly HttpClient Http = new(new HttpClientHandler { CookieContainer = new CookieContainer() });
        private Uri? _source;
        private string _status = "";

        private CoreWebView2? _core;

        /// <summary>As with the real control, usable only on the thread that made the window.</summary>
        public CoreWebView2? CoreWebView2 => InvokeRequired
            ? throw new InvalidOperationException("CoreWebView2 can only be accessed from the UI thread.") : _core;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async()
        {
            _core ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public Uri? Source
        {
            get => _source;
            set { _source = value; _status = "loading…"; Invalidate(); if (value != null) Task.Run(() => Navigate(value)); }
        }

        private async Task Navigate(Uri page)
        {
            int status = 0;
            try { status = (int)(await Http.GetAsync(page)).StatusCode; }
            catch (Exception ex) { _status = ex.GetBaseException().Message; }
            if (status > 0) _status = "HTTP " + status;
            var args = new CoreWebView2NavigationCompletedEventArgs(status > 0 && status < 400);
            // A control with no window (as in the tests) has no UI thread to hand the event to.
            if (!IsHandleCreated) { NavigationCompleted?.Invoke(this, args); return; }
            BeginInvoke(new Action(() => { Invalidate(); NavigationCompleted?.Invoke(this, args); }));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawString(_source + "\n" + _status, Font, Brushes.Black, 8, 8);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        // fetch() as the page has it, over the .NET call __fetch(url, initJson).
        private const string Prelude = @"var fetch = async (url, init) => {
  const r = __fetch(String(url), JSON.stringify(init || {}));
  return { status: r.Status, ok: r.Status >= 200 && r.Status < 300, text: async () => r.Text,
    arrayBuffer: async () => { const a = new Uint8Array(r.Latin1.length);
      for (let i = 0; i < a.length; i++) a[i] = r.Latin1.charCodeAt(i); return a.buffer; } };
};";
        // One char a byte: how arrayBuffer() and btoa() carry binary data through a JS string.
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly WinForms.WebView2 _web;

        internal CoreWebView2(WinForms.WebView2 web) { _web = web; }

        /// <summary>Only Runtime.evaluate: the expression runs in the page's context, its promise
        /// is awaited if awaitPromise is set, and the value comes back under result.value.</summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.Run(() =>
        {
            if (methodName != "Runtime.evaluate") throw new NotSupportedException(methodName);
            var ps = JsonDocument.Parse(parametersAsJson).RootElement;
            var engine = new Engine(o => o.CatchClrExceptions());
            engine.SetValue("__fetch", new Func<string, string, FetchResult>(Fetch));
            engine.SetValue("btoa", new Func<string, string>(s => Convert.ToBase64String(Latin1.GetBytes(s))));
            engine.Execute(Prelude);
            var value = engine.Evaluate(ps.GetProperty("expression").GetString()!);
            if (ps.TryGetProperty("awaitPromise", out var wait) && wait.GetBoolean()) value = value.UnwrapIfPromise();
            return JsonSerializer.Serialize(new { result = new { type = value.Type.ToString().ToLowerInvariant(), value = value.ToObject() } });
        });

        private FetchResult Fetch(string url, string initJson)
        {
            var init = JsonDocument.Parse(initJson).RootElement;
            var req = new HttpRequestMessage(
                new HttpMethod(init.TryGetProperty("method", out var m) ? m.GetString()! : "GET"),
                new Uri(_web.Source!, url));
            if (init.TryGetProperty("body", out var body)) req.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body.GetString()!));
            if (init.TryGetProperty("headers", out var headers))
                foreach (var h in headers.EnumerateObject())
                    if (!req.Headers.TryAddWithoutValidation(h.Name, h.Value.GetString()))
                        req.Content?.Headers.TryAddWithoutValidation(h.Name, h.Value.GetString());
            var res = _web.Http.SendAsync(req).GetAwaiter().GetResult();
            var bytes = res.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            return new FetchResult { Status = (int)res.StatusCode, Text = Encoding.UTF8.GetString(bytes), Latin1 = Latin1.GetString(bytes) };
        }

        public class FetchResult
        {
            public int Status { get; set; }
            public string Text { get; set; } = "";
            public string Latin1 { get; set; } = "";
        }
    }
}
