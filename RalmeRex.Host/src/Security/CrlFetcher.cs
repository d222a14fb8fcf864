/*
 * Downloads the CRLs listed in the current policy, either on a timer or on demand. Each CRL that
 * parses and is signed by a store root or intermediate is written to the cache directory under a
 * name derived from its URL. Each URL succeeds or fails on its own: failures are gathered into
 * LastError, and LastSuccess moves forward when at least one URL succeeded.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace RalmeRex.Host.Security;

/// <summary>
/// Keeps the local CRL cache current. Fetches happen only from policy-listed https URLs, and every
/// CRL is checked for a signature by a trusted CA before it is written to the cache.
/// </summary>
public sealed class CrlFetcher : IDisposable
{
    private readonly PolicyHolder _policy;
    private readonly string _cacheDir;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ILogger _log;
    private readonly Timer _timer;
    private int _running;

    public DateTimeOffset? LastSuccess { get; private set; }
    public string? LastError { get; private set; }

    public CrlFetcher(PolicyHolder policy, string cacheDir, ILogger<CrlFetcher> log)
    {
        _policy = policy;
        _cacheDir = cacheDir;
        _log = log;
        // The first pass runs after 5 seconds and then every hour, but each hourly tick still
        // returns early unless the policy's refresh interval has passed since LastSuccess.
        _timer = new Timer(_ => _ = RefreshAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromHours(1));
    }

    public async Task RefreshAsync(bool force = false)
    {
        var policy = _policy.Policy;
        // A pass is skipped when no URLs are listed or, unless forced, when the interval has not
        // yet elapsed; a CrlRefreshHours of 0 or less counts as 1 hour.
        if (policy.CrlUrls.Count == 0
            || (!force && LastSuccess is { } last
                && DateTimeOffset.Now - last < TimeSpan.FromHours(Math.Max(1, policy.CrlRefreshHours))))
            return;
        // Only one pass runs at a time: a call that finds one running returns at once instead of
        // waiting, and the finally clears the flag.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            Directory.CreateDirectory(_cacheDir);
            var roots = _policy.Store.Roots.Concat(_policy.Store.Intermediates).ToList();
            var failures = new List<string>();
            foreach (var url in policy.CrlUrls)
            {
                try
                {
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https")
                        throw new InvalidOperationException("CRL URLs must be https.");
                    var der = await _http.GetByteArrayAsync(uri).ConfigureAwait(false);
                    if (der.Length > 10 * 1024 * 1024)
                        throw new InvalidOperationException("CRL is larger than 10 MB.");
                    var crl = RalmeRex.Core.Security.RevocationList.Parse(der);
                    if (!roots.Any(crl.IsSignedBy))
                        throw new InvalidOperationException($"CRL from {crl.Issuer.Name} is not signed by a trusted CA.");
                    // The name is the first 16 hex characters of SHA-256 over the URL text, so the
                    // same URL always maps to the same cache file.
                    var file = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(url)))[..16] + ".crl";
                    // The CRL is written to a temporary file and then moved over the target, so
                    // the final name holds either the previous CRL or the complete new one.
                    var tmp = Path.Combine(_cacheDir, file + ".tmp");
                    await File.WriteAllBytesAsync(tmp, der).ConfigureAwait(false);
                    File.Move(tmp, Path.Combine(_cacheDir, file), overwrite: true);
                    _log.LogInformation("Fetched CRL {Url}: {Count} revoked, next update {Next:u}",
                        url, crl.RevokedSerials.Count, crl.NextUpdate);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                    or InvalidOperationException or IOException or System.Security.Cryptography.CryptographicException
                    or AsnContentException)
                {
                    failures.Add($"{url}: {ex.Message}");
                    _log.LogWarning("CRL fetch failed for {Url}: {Message}", url, ex.Message);
                }
            }
            LastError = failures.Count == 0 ? null : string.Join("; ", failures);
            // With three URLs and one failure, LastError holds that one message and LastSuccess is
            // updated; LastSuccess keeps its old value only when all three fail.
            if (failures.Count < policy.CrlUrls.Count) LastSuccess = DateTimeOffset.Now;
        }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }
}
