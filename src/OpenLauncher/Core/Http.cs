using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OpenLauncher.Core;

/// <summary>
/// 共用的 HTTP 客户端。mirror 为 true 时按 <see cref="Mirrors.Expand"/> 的顺序逐个地址尝试，
/// 已经自己展开过地址的调用方传 false。非 2xx 抛 <see cref="HttpStatusException"/>，超时抛 <see cref="TimeoutException"/>，
/// 网络错误保持 <see cref="HttpRequestException"/>。
/// </summary>
public static class Http
{
    public static string UserAgent => "OpenLauncher/" + AppInfo.VersionString;

    /// <summary>
    /// One client is shared for the whole process. A 5-minute connection lifetime lets pooled
    /// connections pick up DNS changes.
    /// </summary>
    public static HttpClient Client { get; } = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,   // 超时由每个请求自己控制
        };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return c;
    }

    public static async Task<JNode> GetJsonAsync(string url, CancellationToken ct = default,
        IDictionary<string, string> headers = null, bool mirror = true, int timeoutSeconds = 30)
    {
        // A content factory returning null makes SendOnceAsync issue a GET.
        return await SendAsync(url, () => null, headers, ct, mirror, timeoutSeconds, Json).ConfigureAwait(false);
    }

    public static Task<string> GetStringAsync(string url, CancellationToken ct = default) =>
        SendAsync(url, () => null, null, ct, true, 30, text => text);

    public static async Task<JNode> PostJsonAsync(string url, JNode body, IDictionary<string, string> headers = null,
        CancellationToken ct = default, bool mirror = true, int timeoutSeconds = 30)
    {
        var json = body.ToJson(false);
        // Content is built fresh for each attempt, because disposing a request also disposes its
        // content.
        return await SendAsync(url, () => new StringContent(json, Encoding.UTF8, "application/json"),
            headers, ct, mirror, timeoutSeconds, Json).ConfigureAwait(false);
    }

    public static async Task<JNode> PostFormAsync(string url, IDictionary<string, string> form, CancellationToken ct = default)
    {
        return await SendAsync(url, () => new FormUrlEncodedContent(form), null, ct, true, 30, Json).ConfigureAwait(false);
    }

    /// <summary>空的应答（如 204）得到空节点。</summary>
    private static JNode Json(string text) => string.IsNullOrWhiteSpace(text) ? JNode.Null : JNode.Parse(text);

    /// <summary>拼查询串；值为 null 的参数省略。</summary>
    public static string Query(params (string key, string value)[] items) =>
        string.Join("&", items.Where(i => i.value != null)
            .Select(i => Uri.EscapeDataString(i.key) + "=" + Uri.EscapeDataString(i.value)));

    /// <summary>逐个地址尝试；某个镜像返回了解析不了的内容（如错误页）也换下一个。</summary>
    private static async Task<T> SendAsync<T>(string url, Func<HttpContent> content, IDictionary<string, string> headers,
        CancellationToken ct, bool mirror, int timeoutSeconds, Func<string, T> parse)
    {
        var urls = mirror ? Mirrors.Expand(url) : new List<string> { url };
        Exception last = null;
        foreach (var u in urls)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Parsing happens inside the try, so a FormatException from unexpected content
                // moves on to the next URL.
                return parse(await SendOnceAsync(u, content(), headers, ct, timeoutSeconds).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is HttpStatusException || ex is TimeoutException || ex is FormatException)
            {
                last = ex;
                if (urls.Count > 1) Log.Warn("请求失败 " + u + "：" + ex.Message);
            }
        }
        // last is null only when the URL list was empty.
        throw last ?? new HttpRequestException("没有可用的地址：" + url);
    }

    private static async Task<string> SendOnceAsync(string url, HttpContent content, IDictionary<string, string> headers,
        CancellationToken ct, int timeoutSeconds)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A timeout of zero or less falls back to 30 seconds. The deadline covers both the headers
        // and the body read.
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30));
        using var req = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = content };
        if (headers != null)
            foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
        try
        {
            using var res = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // The body is read before the status check so the exception can carry it.
            if (!res.IsSuccessStatusCode) throw new HttpStatusException(url, (int)res.StatusCode, body);
            return body;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("请求超时：" + url);
        }
    }
}

/// <summary>服务器返回了非 2xx 状态码。<see cref="Body"/> 是响应正文（OAuth、XSTS 的错误要从里面解析）。</summary>
public class HttpStatusException : Exception
{
    public string Url { get; }
    public int Status { get; }
    public string Body { get; }

    public HttpStatusException(string url, int status, string body = null)
        : base($"HTTP {status}：{url}")
    {
        Url = url;
        Status = status;
        Body = body;
    }
}
