/*
 * Holds the security state of one client session: a normalized origin label, or a placeholder when
 * there is no origin, a certificate result that starts as "no certificate", a replay cache sized
 * by the given window, and a random challenge. Callers record activity through Touch and limit
 * request rates through TryConsumeRate, which shares one lock with LastRequestAt.
 */
using System.Security.Cryptography;

namespace RalmeRex.Core.Security;

/// <summary>What the user is asked to approve for an origin.</summary>
public sealed record PromptRequest(string Origin, CertificateValidation Certificate, string Action);

/// <summary>The user's answer to a prompt.</summary>
public sealed record PromptResult(bool Allow, bool Remember);

/// <summary>
/// Security state of one client session: its origin, certificate check, replay cache,
/// challenge, grant and a per-minute request limit.
/// </summary>
public sealed class SessionSecurity
{
    private int _requests;
    /// <summary>
    /// Arrival times of accepted requests within the last minute, oldest first, guarded by
    /// _rateGate.
    /// </summary>
    private readonly Queue<DateTimeOffset> _recent = new();
    private readonly Lock _rateGate = new();

    public SessionSecurity(Uri? origin, TimeSpan replayWindow)
    {
        Origin = origin;
        OriginText = origin is null ? "(no origin: local program)" : OriginMatcher.Normalize(origin);
        Certificate = new CertificateValidation(CertificateStatus.NoCertificate, "No certificate was provided.", null, null, null, null, null);
        Nonces = new NonceCache(replayWindow, null);
        // 32 random bytes encode to 44 Base64 characters ending in one '=', so the challenge is 43
        // URL-safe characters.
        Challenge = Base64Url(RandomNumberGenerator.GetBytes(32));
    }

    public Uri? Origin { get; }
    public string OriginText { get; }
    public CertificateValidation Certificate { get; internal set; }
    public NonceCache Nonces { get; }
    public string Challenge { get; }
    public SessionGrant Grant { get; internal set; }
    public SessionAccess Access { get; internal set; }
    public DateTimeOffset? LastRequestAt
    {
        get { using (_rateGate.EnterScope()) return field; }
        private set { using (_rateGate.EnterScope()) field = value; }
    }
    public int Requests => _requests;

    internal bool? Decision { get; set; }
    internal SemaphoreSlim PromptGate { get; } = new(1, 1);

    internal void Touch(DateTimeOffset now)
    {
        // Atomic, so concurrent requests never lose a count.
        Interlocked.Increment(ref _requests);
        LastRequestAt = now;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal bool TryConsumeRate(int perMinute, DateTimeOffset now)
    {
        using (_rateGate.EnterScope())
        {
            // The strict comparison keeps an entry that is exactly one minute old; with a limit of
            // 2 and hits at 0s and 30s, a request at 60s is rejected but one at 61s is accepted.
            while (_recent.Count > 0 && now - _recent.Peek() > TimeSpan.FromMinutes(1))
                _recent.Dequeue();
            // Rejected attempts are not queued, and a limit of zero or less rejects every request.
            if (_recent.Count >= perMinute)
                return false;
            _recent.Enqueue(now);
            return true;
        }
    }
}
