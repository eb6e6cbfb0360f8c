/*
 * Test helpers: LocalServer is an HttpListener on a free loopback port that answers by exact path
 * from a route table, records every request, and can point official hosts at itself through the
 * launcher's mirror settings. TempDir gives each test its own folder under the system temp path.
 * Routes and extra headers may change while the loop runs, since both sit in concurrent
 * dictionaries read per request. Disposing LocalServer empties mirror.custom and reloads mirrors,
 * so later tests go back to the default sources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Tests;

/// <summary>测试用的本机 HTTP 服务（127.0.0.1 的空闲端口）。按路径返回内容，记下收到的请求。</summary>
public sealed class LocalServer : IDisposable
{
    public record Request(string Method, string Path, string Query, string Body, NameValueHeaders Headers);
    public sealed class NameValueHeaders : Dictionary<string, string> { public NameValueHeaders() : base(StringComparer.OrdinalIgnoreCase) { } }

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Func<Request, (int status, byte[] body)>> _routes = new();
    public ConcurrentQueue<Request> Requests { get; } = new();
    public string Url { get; }

    public LocalServer()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped at once so HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The accept loop runs in the background, unawaited, and ends when the listener stops.
        _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// A later Serve on the same path replaces the route; the same bytes are returned on every
    /// call.
    /// </summary>
    public void Serve(string path, byte[] body, int status = 200) => _routes[path] = _ => (status, body);
    public void Serve(string path, string body, int status = 200) => Serve(path, Encoding.UTF8.GetBytes(body), status);
    public void Serve(string path, JNode json) => Serve(path, json.ToJson());
    public void Handle(string path, Func<Request, (int status, string body)> handler) =>
        _routes[path] = r => { var (s, b) = handler(r); return (s, Encoding.UTF8.GetBytes(b ?? "")); };
    public void Remove(string path) => _routes.TryRemove(path, out _);
    private readonly ConcurrentDictionary<string, (string name, string value)> _headers = new();
    /// <summary>
    /// One extra header per path; a second call for the same path replaces it.
    /// </summary>
    public void Header(string path, string name, string value) => _headers[path] = (name, value);
    public int Count(string path) => Requests.Count(r => r.Path == path);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped or closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try
            {
                string body;
                // The body is read in full before routing, so handlers such as the hash lookup can
                // parse it from Request.Body.
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                var headers = new NameValueHeaders();
                foreach (string k in ctx.Request.Headers.AllKeys) headers[k] = ctx.Request.Headers[k];
                var req = new Request(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, ctx.Request.Url.Query, body, headers);
                // Requests are queued before routing, so Count also counts requests that got a
                // 404.
                Requests.Enqueue(req);
                // Routes match on AbsolutePath only, so the query string is ignored; an unmatched
                // path gets 404 with body "{}".
                var (status, bytes) = _routes.TryGetValue(req.Path, out var h) ? h(req) : (404, Encoding.UTF8.GetBytes("{}"));
                ctx.Response.StatusCode = status;
                if (_headers.TryGetValue(req.Path, out var hd)) ctx.Response.Headers[hd.name] = hd.value;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch { }
            finally { try { ctx.Response.Close(); } catch { } }
        }
    }

    /// <summary>把 official 前缀改写到本服务的 /prefix/，下载源设为镜像优先。</summary>
    public void Mirror(string official, string prefix, string group = "game")
    {
        var custom = Settings.GetNode("mirror.custom").IsArr ? Settings.GetNode("mirror.custom").Clone() : JNode.Arr();
        custom.Add(new MirrorRule(group, "test-" + prefix, official, Url + "/" + prefix + "/").ToJson());
        Settings.Set("mirror.custom", custom);
        // Both sources are set to MirrorFirst so downloads go through the new rule.
        Settings.GameSource = SourceMode.MirrorFirst;
        Settings.ModSource = SourceMode.MirrorFirst;
        Mirrors.Reload();
    }

    public void Dispose()
    {
        // Replaces mirror.custom with an empty array, which drops every custom rule, not only this
        // server's.
        Settings.Set("mirror.custom", JNode.Arr());
        Mirrors.Reload();
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}

/// <summary>每个测试一个临时目录。</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each instance gets a folder name of
    /// its own.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ol-test-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    public string File(string rel, string text)
    {
        // rel may hold subfolders; missing parents are created and the full path is returned.
        var p = System.IO.Path.Combine(Path, rel);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
        System.IO.File.WriteAllText(p, text);
        return p;
    }
    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
        // Windows 形式的路径（PathGuard、Maven 拼的反斜杠）在这里落成了目录旁边名字带反斜杠的文件
        foreach (var f in Directory.GetFiles(System.IO.Path.GetDirectoryName(Path)))
            if (f.StartsWith(Path + "\\")) try { System.IO.File.Delete(f); } catch { }
    }
}
