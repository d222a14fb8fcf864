using System.Net;
using System.Text;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;

namespace RalmeRex.Core.Printing;

/// <summary>Turns the protocol's polymorphic <c>Data</c> field into raw bytes or text.</summary>
/// <remarks>
/// Data comes as plain text, base64 (bare or as a <c>data:</c> URI), hex, or a URL the agent
/// downloads itself; all are normalised here to bytes. Unknown flavours and encodings are a hard
/// error, not papered over.
/// </remarks>
public sealed class DataLoader
{
    /// <summary>How many redirects a URL download is allowed to follow.</summary>
    private const int MaxRedirects = 5;

    private readonly HttpClient http;

    /// <summary>Creates a loader that downloads through <paramref name="http"/>.</summary>
    public DataLoader(HttpClient http) => this.http = http;

    /// <summary>
    /// Registration is process-wide and must happen before any GetEncoding call, which the static
    /// constructor guarantees for this class.
    /// </summary>
    static DataLoader() =>
        // .NET ships only a handful of encoding names on its own; the code-page provider fills in
        // the rest of the legacy IANA table (windows-1252, Shift_JIS, ...) that printer jobs ask for.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Resolves an encoding name, rejecting anything the runtime does not know.</summary>
    /// <param name="name">The name to resolve; blank means UTF-8.</param>
    /// <returns>The matching encoding.</returns>
    /// <exception cref="ProtocolException"><paramref name="name"/> is not a known encoding.</exception>
    public static Encoding ResolveEncoding(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // Without a byte order mark, because a BOM would be sent to the printer as content.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }

        try
        {
            return Encoding.GetEncoding(name.Trim());
        }
        catch (ArgumentException)
        {
            // GetEncoding throws ArgumentException for unknown names; it is mapped to a protocol
            // error so the caller gets bad_request rather than a crash.
            throw new ProtocolException(ErrorCodes.BadRequest, $"Unknown text encoding '{name}'.");
        }
    }

    /// <summary>Decodes a print data object to the bytes that get submitted to the printer.</summary>
    /// <param name="item">The data envelope.</param>
    /// <param name="encodingName">Text encoding to use for text jobs; null uses UTF-8.</param>
    /// <param name="policy">Trust policy, consulted for <c>file</c> entries.</param>
    /// <param name="context">Request context (its origin host may always be downloaded from).</param>
    /// <param name="ct">Cancellation.</param>
    /// <exception cref="ProtocolException">The flavor, payload, encoding, or URL is unusable.</exception>
    public async Task<byte[]> LoadBytesAsync(PrintData item, string? encodingName, TrustPolicy policy,
        PrintContext context, CancellationToken ct)
    {
        // Flavor matching ignores case and surrounding spaces; an empty flavor is treated as plain
        // text.
        var flavor = item.Flavor.Trim().ToLowerInvariant();

        try
        {
            return flavor switch
            {
                "plain" or "" => ResolveEncoding(item.Options?.Encoding ?? encodingName)
                    .GetBytes(NormalizeLineEndings(item.Data, item.Options?.LineEndings)),

                "base64" => Convert.FromBase64String(StripDataUri(item.Data)),

                "hex" => Convert.FromHexString(CleanHex(item.Data)),

                "file" or "url" => await DownloadAsync(item.Data, policy, context, ct).ConfigureAwait(false),

                _ => throw new ProtocolException(ErrorCodes.BadRequest,
                    $"Unknown data flavor '{item.Flavor}'. Use plain, base64, hex or file."),
            };
        }
        catch (FormatException error)
        {
            // Both base64 and hex decoding raise FormatException, so one handler reports either
            // with the flavor named.
            throw new ProtocolException(ErrorCodes.BadRequest, $"Print data is not valid {flavor}: {error.Message}", error);
        }
    }

    /// <summary>Returns a plain string's text, decoding other flavours as UTF-8.</summary>
    public async Task<string> LoadTextAsync(PrintData item, TrustPolicy policy, PrintContext context,
        CancellationToken ct)
    {
        // Matched as in LoadBytesAsync, so " Plain" also keeps its text rather than being encoded
        // in its own encoding and then decoded as UTF-8.
        if (item.Flavor.Trim().ToLowerInvariant() is "plain" or "")
        {
            return item.Data;
        }

        var bytes = await LoadBytesAsync(item, "utf-8", policy, context, ct).ConfigureAwait(false);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Checks a URL against the agent's URL-fetch policy.
    /// </summary>
    /// <remarks>
    /// Fetching an arbitrary URL from a local agent would be an SSRF vector, so only http(s) URLs
    /// are accepted, and only from the requesting origin's own host or a host listed in
    /// <c>urlFetchAllowedHosts</c> (<c>*</c> allows any host).
    /// </remarks>
    public static void EnsureUrlAllowed(Uri uri, TrustPolicy policy, PrintContext context)
    {
        if (!policy.AllowUrlFetch)
        {
            throw new ProtocolException(ErrorCodes.NotAllowed,
                "Downloading print data from URLs is disabled by policy. Send the data as base64 instead.");
        }

        if (uri.Scheme is not ("http" or "https"))
        {
            throw new ProtocolException(ErrorCodes.BadRequest, "File data must be an absolute http(s) URL.");
        }

        var host = uri.Host;

        // Always trusted: the origin that made the request.
        if (context.OriginHost is { } origin && host.Equals(origin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A single "*" entry allows every host; other entries go through the host matcher.
        if (policy.UrlFetchAllowedHosts.Any(p => p.Trim() == "*" || OriginMatcher.HostMatches(p, host)))
        {
            return;
        }

        throw new ProtocolException(ErrorCodes.NotAllowed,
            $"Downloading from {host} is not allowed. Send the data as base64, or add the host to urlFetchAllowedHosts in policy.json.");
    }

    /// <summary>Downloads a file, following redirects manually so each hop can be SSRF-checked.</summary>
    /// <remarks>
    /// The whole download, redirects included, is limited to 60 seconds by a linked
    /// CancellationTokenSource; the shared client itself has no timeout. At most
    /// <see cref="MaxRedirects"/> redirects are followed.
    /// </remarks>
    private async Task<byte[]> DownloadAsync(string address, TrustPolicy policy, PrintContext context,
        CancellationToken ct)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            throw new ProtocolException(ErrorCodes.BadRequest, "File data must be an absolute http(s) URL.");
        }

        // Linked to the caller's token so either the caller or the 60-second limit ends the
        // download.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(60));

        var hop = 0;
        while (true)
        {
            // Checked on every pass so each redirect target faces the same scheme and host rules
            // as the first URL.
            EnsureUrlAllowed(uri, policy, context);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            HttpResponseMessage response;
            try
            {
                // Headers-only completion lets the size check and capped read run before the body
                // is buffered.
                response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException error)
            {
                throw new ProtocolException(
                    ErrorCodes.DownloadFailed,
                    $"Downloading {uri.Host} failed: {error.Message}",
                    error);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ProtocolException(ErrorCodes.DownloadFailed, $"Downloading {uri} timed out.");
            }
            // Disposes this hop's response at the end of the loop iteration, including when a
            // redirect continues.
            using var hopResponse = response;

            if (IsRedirect(response.StatusCode))
            {
                var next = response.Headers.Location;
                // With the limit at 5, the sixth redirect that has a Location throws.
                if (next is not null && hop >= MaxRedirects)
                {
                    throw new ProtocolException(ErrorCodes.DownloadFailed, $"Too many redirects downloading {uri}.");
                }
                if (next is not null)
                {
                    // A relative Location is resolved against the URL that returned it.
                    uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
                    hop++;
                    continue;
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new ProtocolException(ErrorCodes.DownloadFailed,
                    $"Downloading {uri} failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            // An early refusal when the declared size is already too big; the capped read below
            // still enforces the limit.
            if (response.Content.Headers.ContentLength is { } length && length > policy.UrlFetchMaxBytes)
            {
                throw new ProtocolException(ErrorCodes.BadRequest,
                    $"{uri} is larger than the {policy.UrlFetchMaxBytes / (1024 * 1024)} MB limit.");
            }

            // Stream with a hard cap rather than trusting Content-Length alone — it may be absent
            // (chunked) or a lie.
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];

            int read;
            while ((read = await stream.ReadAsync(chunk, deadline.Token).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // Checked after each write, so the buffer can exceed the limit by at most one
                // chunk before the throw.
                if (buffer.Length > policy.UrlFetchMaxBytes)
                {
                    throw new ProtocolException(ErrorCodes.BadRequest,
                        $"{uri} is larger than the {policy.UrlFetchMaxBytes / (1024 * 1024)} MB limit.");
                }
            }

            return buffer.ToArray();
        }
    }

    /// <summary>Converts every line break to CRLF or LF as <paramref name="mode"/> asks; a blank
    /// mode leaves the text unchanged.</summary>
    public static string NormalizeLineEndings(string text, string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            return text;
        }

        // CRLF is collapsed first so it is not turned into two line breaks; lone CRs are then
        // unified too.
        var unified = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        return mode.Trim().ToLowerInvariant() switch
        {
            "crlf" => unified.Replace("\n", "\r\n", StringComparison.Ordinal),
            "lf" => unified,
            _ => throw new ProtocolException(ErrorCodes.BadRequest, $"Unknown lineEndings '{mode}'. Use crlf or lf."),
        };
    }

    /// <summary>Whether an HTTP status code is one of the redirect codes the downloader follows.</summary>
    /// <remarks>
    /// Any 3xx status counts; one without a Location header falls through to the success check.
    /// </remarks>
    private static bool IsRedirect(HttpStatusCode status) =>
        (int)status is >= 300 and < 400;

    /// <summary>
    /// True if the data has a line feed that is not preceded by a carriage return.
    /// </summary>
    public static bool HasBareLineFeed(ReadOnlySpan<byte> data)
    {
        for (var i = 0; i < data.Length; i++)
        {
            // A line feed at index 0 has no preceding byte and so always counts as bare.
            if (data[i] == (byte)'\n' && (i == 0 || data[i - 1] != (byte)'\r'))
            {
                return true;
            }
        }
        return false;
    }

    private static string StripDataUri(string data)
    {
        // Accept a full data: URI as well as bare base64.
        var comma = data.IndexOf(',', StringComparison.Ordinal);
        // Only when the text starts with "data:" and has a comma; everything after the first comma
        // is taken as the payload.
        return data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0
            ? data[(comma + 1)..] : data;
    }

    private static string CleanHex(string data)
    {
        // Tolerate 0x prefixes, commas and whitespace between bytes.
        var sb = new StringBuilder(data.Length);
        for (var i = 0; i < data.Length; i++)
        {
            var c = data[i];
            // The "0x" pair is skipped in full, so its zero is not kept as a hex digit.
            if (c == '0' && i + 1 < data.Length && (data[i + 1] == 'x' || data[i + 1] == 'X'))
            {
                i++;
                continue;
            }

            // Any other non-hex character, such as a comma or space, is dropped, so stray text
            // vanishes rather than failing.
            if (Uri.IsHexDigit(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>Creates the client the agent shares for downloads.</summary>
    public static HttpClient CreateHttpClient() => new(new SocketsHttpHandler
    {
        // We follow redirects ourselves so each hop can be SSRF-checked.
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    })
    {
        // Per-operation timeouts, not one client-wide.
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders = { UserAgent = { new System.Net.Http.Headers.ProductInfoHeaderValue(ProtocolInfo.ProductName, ProtocolInfo.AgentVersion) } },
    };
}
