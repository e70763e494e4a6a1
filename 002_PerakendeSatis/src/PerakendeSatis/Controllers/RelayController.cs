/*
 * Relays browser HTTP traffic to a center PC through an in-process hub: the public routes accept
 * any method and path under a center id, pack the method, path, query, allow-listed headers and a
 * base64 body into an envelope, and await the center's reply envelope from the hub. The center
 * side long-polls the next route for pending envelopes and posts results to the complete route.
 * Terminal and request codes are gathered from a header, query or cookie, echoed back as cookies
 * and remembered per center and client address in a static, lock-guarded dictionary. HTML replies
 * are rewritten so root-relative URLs stay under the relay prefix and carry those codes.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PerakendeSatis.Models;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers;

[ApiController]
[Route("api/relay")]
public sealed class RelayController : ControllerBase
{
    /// <summary>
    /// Query parameter names for the access codes: they are stripped from the forwarded query and
    /// appended to rewritten relay URLs.
    /// </summary>
    internal const string TerminalCodeQueryName = "__terminalCode";
    internal const string RequestCodeQueryName = "__requestCode";
    internal const string TerminalCodeCookieName = "PerakendeTerminalCode";
    internal const string RequestCodeCookieName = "PerakendeRequestCode";
    /// <summary>
    /// Added only when the registry reports active support access; they are not in the request
    /// allow-list, so a client cannot supply them itself.
    /// </summary>
    private const string SupportModeHeaderName = "X-Perakende-Support-Mode";
    private const string SupportCenterIdHeaderName = "X-Perakende-Support-CenterId";
    private const string SupportRequestIdHeaderName = "X-Perakende-Support-RequestId";
    /// <summary>
    /// Dropped from both directions: from client headers before forwarding and from center headers
    /// before copying them back. Content-Length is left out because it is recomputed from the
    /// final, possibly rewritten, byte count.
    /// </summary>
    private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection",
        "Keep-Alive",
        "Proxy-Authenticate",
        "Proxy-Authorization",
        "TE",
        "Trailer",
        "Transfer-Encoding",
        "Upgrade",
        "Host",
        "Content-Length",
        "Accept-Encoding"
    };

    /// <summary>
    /// Dropped only when the HTML body is rewritten, because the rewritten bytes no longer match
    /// the encoding, range, hash or validators the center reported.
    /// </summary>
    private static readonly HashSet<string> BodySpecificHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Encoding",
        "Content-Language",
        "Content-Location",
        "Content-MD5",
        "Content-Range",
        "ETag",
        "Last-Modified"
    };

    /// <summary>
    /// Allow-list for client request headers; any header not named here never reaches the center.
    /// </summary>
    private static readonly HashSet<string> ForwardedRequestHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Accept",
        "Accept-Language",
        "Content-Type",
        "Cookie",
        "Origin",
        "Referer",
        "RequestVerificationToken",
        "User-Agent",
        "X-Requested-With",
        "X-Request-Code",
        "X-Terminal-Code"
    };

    /// <summary>
    /// Keyed by "centerId|remoteIp" and static, so it is shared by all controller instances. An
    /// expired entry is only removed when it is next looked up.
    /// </summary>
    private static readonly Dictionary<string, TerminalAccessSnapshot> RememberedTerminalAccess = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object TerminalAccessLock = new();

    private readonly InMemoryPairingRegistryService _pairingRegistry;
    private readonly InMemoryRelayHubService _relayHub;
    private readonly RelayPhotoTrafficService _photoTraffic;

    public RelayController(
        InMemoryPairingRegistryService pairingRegistry,
        InMemoryRelayHubService relayHub,
        RelayPhotoTrafficService photoTraffic)
    {
        _pairingRegistry = pairingRegistry;
        _relayHub = relayHub;
        _photoTraffic = photoTraffic;
    }

    /// <summary>
    /// The Order -1 templates must win over the catch-all so that path excludes "api/remote". For
    /// /api/relay/C1/api/remote/x, path is "x" and BuildForwardPath restores "/api/remote/x". If
    /// the catch-all matched instead, path would be "api/remote/x" and the prefix would be doubled.
    /// </summary>
    [HttpGet("{centerId}/api/remote/{**path}", Order = -1)]
    [HttpPost("{centerId}/api/remote/{**path}", Order = -1)]
    [HttpPut("{centerId}/api/remote/{**path}", Order = -1)]
    [HttpPatch("{centerId}/api/remote/{**path}", Order = -1)]
    [HttpDelete("{centerId}/api/remote/{**path}", Order = -1)]
    [HttpGet("{centerId}/{**path}", Order = 0)]
    [HttpPost("{centerId}/{**path}", Order = 0)]
    [HttpPut("{centerId}/{**path}", Order = 0)]
    [HttpPatch("{centerId}/{**path}", Order = 0)]
    [HttpDelete("{centerId}/{**path}", Order = 0)]
    public async Task<IActionResult> ForwardToCenter(string centerId, string? path, CancellationToken cancellationToken)
    {
        if (!_pairingRegistry.IsCenterOnline(centerId))
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { Message = "Merkez PC cevrimici degil." });
        }

        var isPhoto = RelayPhotoTrafficService.IsPhoto(path);
        // A null lease means no slot was granted. The second argument is true for every method
        // except GET. The lease is held by the using scope until the whole round trip to the
        // center returns.
        using var photoLease = isPhoto ? await _photoTraffic.EnterAsync(centerId, HttpContext.Request.Method != HttpMethods.Get, cancellationToken) : null;
        if (isPhoto && photoLease == null)
        {
            Response.Headers["Retry-After"] = "5";
            return StatusCode(StatusCodes.Status429TooManyRequests, new { Message = "Fotograf aktarimi sirada bekliyor." });
        }

        // Rejects a declared length above 2 MiB (2,097,152 bytes) before any reading. A request
        // without Content-Length passes this check and is caught by the maxBytes limit in
        // ReadBodyBase64Async.
        if (isPhoto && HttpContext.Request.ContentLength > 2L * 1024 * 1024)
        {
            return StatusCode(StatusCodes.Status413PayloadTooLarge, new { Message = "Fotograf aktarim boyutu asildi." });
        }

        var originalPath = HttpContext.Request.Path.Value ?? string.Empty;
        // Uses the raw request path, because the route value has already lost the "api/remote"
        // segment. The center id is escaped the same way the relay links are built.
        var isRemoteApiRequest = originalPath.StartsWith($"/api/relay/{Uri.EscapeDataString(centerId)}/api/remote", StringComparison.OrdinalIgnoreCase);

        var request = new RelayRequestEnvelope
        {
            RequestId = Guid.NewGuid().ToString("N"),
            Method = HttpContext.Request.Method,
            PathAndQuery = BuildForwardPath(path, isRemoteApiRequest) + BuildForwardQueryString(HttpContext.Request.Query),
            Headers = CopyHeaders(HttpContext.Request.Headers),
            BodyBase64 = await ReadBodyBase64Async(HttpContext.Request, cancellationToken, isPhoto ? 2 * 1024 * 1024 : null)
        };

        // Replaces any copied Content-Type values with the single string ASP.NET parsed, so the
        // center sees exactly one value.
        if (!string.IsNullOrWhiteSpace(HttpContext.Request.ContentType))
        {
            request.Headers["Content-Type"] = [HttpContext.Request.ContentType];
        }

        // The order matters. The codes are resolved first, possibly from memory. The cookies and
        // the link query are then built from those same resolved headers, so remembered codes also
        // refresh the cookies.
        ApplyTerminalAccessFromRequest(centerId, HttpContext.Request, request.Headers);
        PersistTerminalAccessCookies(HttpContext.Response, request.Headers);
        var terminalAccessQuery = BuildTerminalAccessQuery(request.Headers);

        if (_pairingRegistry.HasActiveSupportAccess(centerId))
        {
            request.Headers[SupportModeHeaderName] = ["support"];
            request.Headers[SupportCenterIdHeaderName] = [centerId.Trim()];
            request.Headers[SupportRequestIdHeaderName] = [request.RequestId];
        }

        // Awaits the center's reply for this request id; the reply is then turned into the HTTP
        // response.
        var response = await _relayHub.EnqueueAsync(centerId, request, cancellationToken);
        return await BuildResponseAsync(centerId, response, terminalAccessQuery, cancellationToken);
    }

    [HttpGet("center/{centerId}/next")]
    public async Task<IActionResult> GetNextForCenter(string centerId, CancellationToken cancellationToken)
    {
        if (!_pairingRegistry.IsCenterOnline(centerId))
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { Message = "Merkez kaydi aktif degil." });
        }

        // Returns 204 when the hub hands back no request, and the center is expected to poll
        // again.
        var request = await _relayHub.WaitForNextAsync(centerId, cancellationToken);
        return request == null ? NoContent() : Ok(request);
    }

    [HttpPost("center/{centerId}/complete")]
    public IActionResult CompleteFromCenter(string centerId, [FromBody] RelayResponseEnvelope response)
    {
        if (!_pairingRegistry.IsCenterOnline(centerId))
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { Message = "Merkez kaydi aktif degil." });
        }

        // False means the hub did not accept the reply for this request id, and the center gets
        // 404.
        if (!_relayHub.Complete(response))
        {
            return NotFound(new { Message = "Relay istegi bulunamadi veya suresi doldu." });
        }

        return Ok(new { Message = "Relay cevabi teslim edildi." });
    }

    private async Task<IActionResult> BuildResponseAsync(string centerId, RelayResponseEnvelope response, string terminalAccessQuery, CancellationToken cancellationToken)
    {
        // A whitespace or missing body becomes zero bytes. Invalid base64 makes
        // Convert.FromBase64String throw a FormatException.
        var bytes = string.IsNullOrWhiteSpace(response.BodyBase64)
            ? Array.Empty<byte>()
            : Convert.FromBase64String(response.BodyBase64);

        var shouldRewriteHtml = IsHtmlResponse(response.ContentType) && bytes.Length > 0;

        foreach (var header in response.Headers)
        {
            if (HopByHopHeaders.Contains(header.Key))
            {
                continue;
            }

            if (shouldRewriteHtml && BodySpecificHeaders.Contains(header.Key))
            {
                continue;
            }

            // Skipped here because Content-Type is set once below from response.ContentType, with
            // a binary default.
            if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only Location values are changed; every other header is copied through as sent.
            HttpContext.Response.Headers[header.Key] = RewriteResponseHeaderValues(centerId, header.Key, header.Value, terminalAccessQuery);
        }

        if (shouldRewriteHtml)
        {
            bytes = RewriteHtmlForRelay(centerId, bytes, terminalAccessQuery);
        }

        HttpContext.Response.StatusCode = response.StatusCode;
        HttpContext.Response.ContentType = response.ContentType ?? "application/octet-stream";
        // Set after rewriting, so the length always matches the bytes actually written.
        HttpContext.Response.ContentLength = bytes.Length;

        if (bytes.Length > 0)
        {
            await HttpContext.Response.Body.WriteAsync(bytes, cancellationToken);
        }

        // The body has already been written directly, so no further result output is wanted.
        return new EmptyResult();
    }

    private static Dictionary<string, string[]> CopyHeaders(IHeaderDictionary headers)
    {
        // A header must be both outside the hop-by-hop set and on the allow-list. Null entries
        // inside a header's values are removed.
        return headers
            .Where(header => !HopByHopHeaders.Contains(header.Key) && ForwardedRequestHeaders.Contains(header.Key))
            .ToDictionary(
                header => header.Key,
                header => header.Value.Where(value => value != null).Select(value => value!).ToArray(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Examples: ("x/y", false) gives "/x/y", (null, true) gives "/api/remote", and ("/x", true)
    /// gives "/api/remote/x".
    /// </summary>
    private static string BuildForwardPath(string? path, bool isRemoteApiRequest)
    {
        var normalized = (path ?? string.Empty).TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return isRemoteApiRequest ? "/api/remote" : "/";
        }

        return isRemoteApiRequest ? "/api/remote/" + normalized : "/" + normalized;
    }

    private static QueryString BuildForwardQueryString(IQueryCollection query)
    {
        // Only the two access-code parameters are removed, and repeated keys keep every value. For
        // example, "?a=1&__terminalCode=T&a=2" forwards as "?a=1&a=2".
        var pairs = query
            .Where(item => !string.Equals(item.Key, TerminalCodeQueryName, StringComparison.OrdinalIgnoreCase) &&
                           !string.Equals(item.Key, RequestCodeQueryName, StringComparison.OrdinalIgnoreCase))
            .SelectMany(item => item.Value.Where(value => value != null).Select(value => new KeyValuePair<string, string>(item.Key, value!)));

        return QueryString.Create(pairs);
    }

    /// <summary>
    /// A pair is remembered only when both codes are present and non-empty. If either is missing, a
    /// live remembered pair replaces both headers, so a lone terminal code is overwritten by the
    /// remembered one.
    /// </summary>
    private static void ApplyTerminalAccessFromRequest(string centerId, HttpRequest request, Dictionary<string, string[]> headers)
    {
        var terminalCode = ResolveTerminalAccessValue(request, "X-Terminal-Code", TerminalCodeQueryName, TerminalCodeCookieName);
        var requestCode = ResolveTerminalAccessValue(request, "X-Request-Code", RequestCodeQueryName, RequestCodeCookieName);
        // Remembered codes belong to the client address that sent them, so no other caller of this center gets them.
        var accessKey = centerId.Trim() + "|" + request.HttpContext.Connection.RemoteIpAddress;

        if (!string.IsNullOrWhiteSpace(terminalCode))
        {
            headers["X-Terminal-Code"] = [terminalCode.Trim()];
        }

        if (!string.IsNullOrWhiteSpace(requestCode))
        {
            headers["X-Request-Code"] = [requestCode.Trim()];
        }

        if (headers.TryGetValue("X-Terminal-Code", out var terminalValues) &&
            headers.TryGetValue("X-Request-Code", out var requestValues))
        {
            var resolvedTerminalCode = terminalValues.FirstOrDefault();
            if (!string.IsNullOrEmpty(resolvedTerminalCode))
            {
                var resolvedRequestCode = requestValues.FirstOrDefault();
                if (!string.IsNullOrEmpty(resolvedRequestCode))
                {
                    RememberTerminalAccess(accessKey, resolvedTerminalCode, resolvedRequestCode);
                    return;
                }
            }
        }

        if (TryResolveRememberedTerminalAccess(accessKey, out var rememberedAccess))
        {
            headers["X-Terminal-Code"] = [rememberedAccess.TerminalCode];
            headers["X-Request-Code"] = [rememberedAccess.RequestCode];
        }
    }

    internal static string? ResolveTerminalAccessValue(HttpRequest request, string headerName, string queryName, string cookieName)
    {
        // Precedence is header, then query, then cookie. Multiple header or query values come back
        // comma-joined through StringValues.ToString, and untrimmed; callers trim.
        if (request.Headers.TryGetValue(headerName, out var headerValue) && !string.IsNullOrWhiteSpace(headerValue.ToString()))
        {
            return headerValue.ToString();
        }

        if (request.Query.TryGetValue(queryName, out var queryValue) && !string.IsNullOrWhiteSpace(queryValue.ToString()))
        {
            return queryValue.ToString();
        }

        return request.Cookies.TryGetValue(cookieName, out var cookieValue) && !string.IsNullOrWhiteSpace(cookieValue)
            ? cookieValue
            : null;
    }

    /// <summary>
    /// Runs on every relayed request that carries a code, so each call sets a fresh 12-hour MaxAge.
    /// </summary>
    private static void PersistTerminalAccessCookies(HttpResponse response, Dictionary<string, string[]> headers)
    {
        if (headers.TryGetValue("X-Terminal-Code", out var terminalValues))
        {
            var terminalCode = terminalValues.FirstOrDefault();
            if (!string.IsNullOrEmpty(terminalCode))
            {
                response.Cookies.Append(TerminalCodeCookieName, terminalCode, BuildTerminalCookieOptions());
            }
        }

        if (headers.TryGetValue("X-Request-Code", out var requestValues))
        {
            var requestCode = requestValues.FirstOrDefault();
            if (!string.IsNullOrEmpty(requestCode))
            {
                response.Cookies.Append(RequestCodeCookieName, requestCode, BuildTerminalCookieOptions());
            }
        }
    }

    private static string BuildTerminalAccessQuery(Dictionary<string, string[]> headers)
    {
        // Returns "?__terminalCode=T&__requestCode=R" with both values escaped by
        // QueryString.Create, or an empty string unless both codes are present.
        if (!headers.TryGetValue("X-Terminal-Code", out var terminalValues) ||
            !headers.TryGetValue("X-Request-Code", out var requestValues))
        {
            return string.Empty;
        }

        var terminalCode = terminalValues.FirstOrDefault();
        var requestCode = requestValues.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(terminalCode) || string.IsNullOrWhiteSpace(requestCode))
        {
            return string.Empty;
        }

        return QueryString.Create(
            new[]
            {
                new KeyValuePair<string, string>(TerminalCodeQueryName, terminalCode.Trim()),
                new KeyValuePair<string, string>(RequestCodeQueryName, requestCode.Trim())
            }).Value ?? string.Empty;
    }

    private static CookieOptions BuildTerminalCookieOptions()
    {
        // HttpOnly keeps page scripts from reading the codes. Secure limits the cookies to HTTPS.
        // Lax still sends them on top-level navigations into the relay.
        return new CookieOptions
        {
            HttpOnly = true,
            IsEssential = true,
            SameSite = SameSiteMode.Lax,
            Secure = true,
            MaxAge = TimeSpan.FromHours(12)
        };
    }

    private static void RememberTerminalAccess(string accessKey, string terminalCode, string requestCode)
    {
        lock (TerminalAccessLock)
        {
            // Overwrites any earlier pair for the same key and restarts its 12-hour lifetime.
            RememberedTerminalAccess[accessKey.Trim()] = new TerminalAccessSnapshot(
                terminalCode.Trim(),
                requestCode.Trim(),
                DateTimeOffset.UtcNow.AddHours(12));
        }
    }

    private static bool TryResolveRememberedTerminalAccess(string accessKey, out TerminalAccessSnapshot snapshot)
    {
        lock (TerminalAccessLock)
        {
            // The check and the removal run under one lock, so a lookup never sees a half-written
            // entry.
            if (RememberedTerminalAccess.TryGetValue(accessKey.Trim(), out snapshot) && snapshot.ExpiresAt > DateTimeOffset.UtcNow)
            {
                return true;
            }

            // Reached for both missing and expired entries. Removing a missing key is harmless,
            // and snapshot is reset so callers never see stale data.
            RememberedTerminalAccess.Remove(accessKey.Trim());
            snapshot = default;
            return false;
        }
    }

    private static async Task<string?> ReadBodyBase64Async(
        HttpRequest request,
        CancellationToken cancellationToken,
        int? maxBytes = null)
    {
        // Only an explicit zero means no body. A null length, as with chunked uploads, still goes
        // through the read loop.
        if (request.ContentLength == 0)
        {
            return null;
        }

        if (request.HasFormContentType)
        {
            // Buffering makes a form body seekable, so it can be rewound here and read again later
            // by form parsing.
            request.EnableBuffering();
        }

        if (request.Body.CanSeek)
        {
            // Rewinds in case something earlier in the pipeline already read the seekable stream.
            request.Body.Position = 0;
        }

        using var memory = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await request.Body.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            // Checked before the chunk is stored. With a limit of 2,097,152, a buffer holding
            // 2,090,000 bytes and a 16,384-byte read would reach 2,106,384, so the method throws a
            // 413 request exception.
            if (maxBytes.HasValue && memory.Length + read > maxBytes.Value)
            {
                throw new BadHttpRequestException("Fotograf aktarim boyutu asildi.", StatusCodes.Status413PayloadTooLarge);
            }

            await memory.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }

        if (memory.Length > 0)
        {
            // Rewinds again so any later reader of the request body starts from the beginning.
            if (request.Body.CanSeek)
            {
                request.Body.Position = 0;
            }

            return Convert.ToBase64String(memory.ToArray());
        }

        // An empty stream with form content means the body was already consumed. In that case the
        // parsed form is re-encoded instead.
        if (!request.HasFormContentType)
        {
            return null;
        }

        var form = await request.ReadFormAsync(cancellationToken);
        var rebuiltBody = RebuildUrlEncodedFormBody(form);
        return string.IsNullOrWhiteSpace(rebuiltBody) ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(rebuiltBody));
    }

    private static string RebuildUrlEncodedFormBody(IFormCollection form)
    {
        var pairs = form
            .SelectMany(item => item.Value
                .Where(value => value != null)
                .Select(value => new KeyValuePair<string, string>(item.Key, value!)));

        // Enumerating the form yields only fields, not uploaded files. The result is url-encoded
        // without the leading '?', for example "a=1&b=x%20y".
        return QueryString.Create(pairs).Value?.TrimStart('?') ?? string.Empty;
    }

    private static bool IsHtmlResponse(string? contentType)
    {
        // A substring test, so "text/html; charset=utf-8" also matches.
        return !string.IsNullOrWhiteSpace(contentType) &&
               contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase);
    }

    private static byte[] RewriteHtmlForRelay(string centerId, byte[] bytes, string terminalAccessQuery)
    {
        // The body is always decoded and re-encoded as UTF-8, whatever charset the center
        // declared.
        var html = Encoding.UTF8.GetString(bytes);
        var relayPrefix = $"/api/relay/{Uri.EscapeDataString(centerId)}/";
        var baseTag = $"<base href=\"{relayPrefix}\">";
        var relayRoot = $"/api/relay/{Uri.EscapeDataString(centerId)}";

        // Root-relative URLs are prefixed first so that the code-appending step, which only
        // matches relay-prefixed URLs, can see them.
        html = RewriteAbsolutePaths(html, relayRoot);
        html = AppendTerminalAccessToRelayUrls(html, relayRoot, terminalAccessQuery);

        // An existing base tag of any kind is kept, and no second one is inserted.
        if (html.Contains("<base ", StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.UTF8.GetBytes(html);
        }

        var headIndex = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
        if (headIndex >= 0)
        {
            // The base tag is placed right after the first '>' that follows the first "<head"
            // match.
            var closingTag = html.IndexOf('>', headIndex);
            if (closingTag >= 0)
            {
                html = html.Insert(closingTag + 1, baseTag);
                return Encoding.UTF8.GetBytes(html);
            }
        }

        if (html.Contains("<html", StringComparison.OrdinalIgnoreCase))
        {
            // Inserts after the first '>' in the whole document. For a page starting with a
            // doctype, that is the end of the doctype.
            var htmlTag = html.IndexOf('>');
            if (htmlTag >= 0)
            {
                html = html.Insert(htmlTag + 1, $"<head>{baseTag}</head>");
                return Encoding.UTF8.GetBytes(html);
            }
        }

        html = $"<head>{baseTag}</head>{html}";
        return Encoding.UTF8.GetBytes(html);
    }

    private static string AppendTerminalAccessToRelayUrls(string html, string relayPrefix, string terminalAccessQuery)
    {
        if (string.IsNullOrWhiteSpace(terminalAccessQuery))
        {
            return html;
        }

        html = AppendTerminalAccessToRelayAttribute(html, relayPrefix, terminalAccessQuery, "href");
        html = AppendTerminalAccessToRelayAttribute(html, relayPrefix, terminalAccessQuery, "action");
        // Matches fetch calls whose first argument is a quoted string beginning with relayRoot
        // plus '/'. The URL runs up to the next quote or ')', and the opening quote is kept.
        html = Regex.Replace(
            html,
            "fetch\\(\\s*(['\"`])(" + Regex.Escape(relayPrefix) + "/[^'\"`)]+)",
            match => "fetch(" + match.Groups[1].Value + AppendTerminalAccessToUrl(match.Groups[2].Value, terminalAccessQuery),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return html;
    }

    private static string AppendTerminalAccessToRelayAttribute(string html, string relayPrefix, string terminalAccessQuery, string attributeName)
    {
        return Regex.Replace(
            html,
            $@"\b{Regex.Escape(attributeName)}\s*=\s*([""'])({Regex.Escape(relayPrefix)}/[^""']*)\1",
            match =>
            {
                var quote = match.Groups[1].Value;
                var value = AppendTerminalAccessToUrl(match.Groups[2].Value, terminalAccessQuery);
                return $"{attributeName}={quote}{value}{quote}";
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string AppendTerminalAccessToUrl(string url, string terminalAccessQuery)
    {
        // Leaves alone URLs that already carry the codes, pure fragments, absolute http(s) links
        // and mailto/tel links.
        if (string.IsNullOrWhiteSpace(url) ||
            url.Contains("__terminalCode=", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("#", StringComparison.Ordinal) ||
            url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        // The codes go before any fragment. For example, "/api/relay/C1/list?x=1#top" becomes
        // "/api/relay/C1/list?x=1&__terminalCode=T&__requestCode=R#top".
        var fragmentIndex = url.IndexOf('#');
        var fragment = fragmentIndex >= 0 ? url[fragmentIndex..] : string.Empty;
        var withoutFragment = fragmentIndex >= 0 ? url[..fragmentIndex] : url;
        var separator = withoutFragment.Contains('?', StringComparison.Ordinal) ? "&" : "?";

        return withoutFragment + separator + terminalAccessQuery.TrimStart('?') + fragment;
    }

    private static string RewriteAbsolutePaths(string html, string relayPrefix)
    {
        html = RewriteRootRelativeAttribute(html, relayPrefix, "href");
        html = RewriteRootRelativeAttribute(html, relayPrefix, "src");
        html = RewriteRootRelativeAttribute(html, relayPrefix, "action");

        // The lookahead skips protocol-relative "//" and paths already under api/relay. For
        // example, fetch('/data') becomes fetch('/api/relay/C1/data').
        html = Regex.Replace(
            html,
            "fetch\\(\\s*(['\"`])/(?!/|api/relay(?:/|$))",
            match => $"fetch({match.Groups[1].Value}{relayPrefix}/",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Catches any '=' followed by a quoted root path, including script assignments: x =
        // '/home' becomes x = '/api/relay/C1/home'. The lookbehind skips ==, !=, <= and >=, and
        // the output always uses "= " spacing.
        html = Regex.Replace(
            html,
            "(?<![=!<>])=\\s*(['\"`])/(?!/|api/relay(?:/|$))",
            match => $"= {match.Groups[1].Value}{relayPrefix}/",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return html;
    }

    private static string RewriteRootRelativeAttribute(string html, string relayPrefix, string attributeName)
    {
        return Regex.Replace(
            html,
            $@"\b{Regex.Escape(attributeName)}\s*=\s*([""'])/(?!/|api/relay(?:/|$))",
            match => $"{attributeName}={match.Groups[1].Value}{relayPrefix}/",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string[] RewriteResponseHeaderValues(string centerId, string headerName, string[] values, string terminalAccessQuery)
    {
        if (!string.Equals(headerName, "Location", StringComparison.OrdinalIgnoreCase))
        {
            return values;
        }

        var relayPrefix = $"/api/relay/{Uri.EscapeDataString(centerId)}";
        return values
            .Select(value => RewriteLocationHeader(value, relayPrefix, terminalAccessQuery))
            .ToArray();
    }

    private static string RewriteLocationHeader(string value, string relayPrefix, string terminalAccessQuery)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !value.StartsWith("/", StringComparison.Ordinal) ||
            value.StartsWith(relayPrefix + "/", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // Only root-relative targets outside the relay prefix reach this line. For example,
        // "/login" becomes "/api/relay/C1/login?__terminalCode=T&__requestCode=R". Absolute URLs
        // pass through unchanged.
        return AppendTerminalAccessToUrl(relayPrefix + value, terminalAccessQuery);
    }

    /// <summary>
    /// The expiry is stored as an absolute UTC instant and compared against the current UTC time on
    /// lookup.
    /// </summary>
    private readonly record struct TerminalAccessSnapshot(
        string TerminalCode,
        string RequestCode,
        DateTimeOffset ExpiresAt);
}
