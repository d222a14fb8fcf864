using System.Formats.Asn1;
using RalmeRex.Core.Protocol;

namespace RalmeRex.Core.Security;

/// <summary>Applies the trust policy to a session: certificate validation, origin binding,
/// session grants, signatures, replay protection, rate limiting and user-prompt fallback.</summary>
public sealed class AccessGate
{
    private readonly Func<TrustPolicy> _policy;
    private readonly Func<CertificateValidator> _validator;
    private readonly IDecisionStore _decisions;
    private readonly IUserPrompt _prompt;
    private readonly TimeProvider _clock;

    /// <summary>Creates a gate over the supplied policy, certificate validator, decision store
    /// and user prompt, reading the current time from <paramref name="clock"/> (defaults to the
    /// system clock; pass an injected <see cref="TimeProvider"/> for testability).</summary>
    public AccessGate(Func<TrustPolicy> policy, Func<CertificateValidator> validator, IDecisionStore decisions, IUserPrompt prompt, TimeProvider? clock = null)
    {
        _policy = policy;
        _validator = validator;
        _decisions = decisions;
        _prompt = prompt;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Validates <paramref name="certificatePem"/> against the session origin and caches
    /// the result on the session.</summary>
    public CertificateValidation OpenSession(SessionSecurity session, string certificatePem)
    {
        // A new certificate voids any earlier prompt answer or grant, which belonged to the old
        // certificate. Otherwise the new certificate could reuse an approval it never earned.
        var validation = _validator().Validate(certificatePem, session.Origin);
        session.Certificate = validation;
        session.Decision = null;
        session.Grant = null;
        return validation;
    }

    /// <summary>Authorizes a session by a session grant the page built and the certificate key
    /// signed — the way to call a capable page (no per-request signing needed). Fails unless the
    /// certificate is trusted and <paramref name="grant"/>'s signature and claims check out.</summary>
    public SessionGrant AuthorizeSession(SessionSecurity session, string grant, string signature, string? algorithm)
    {
        // The policy and validator are read through delegates on every call, so a policy reload
        // takes effect from the next request.
        var policy = _policy();
        var now = _clock.GetUtcNow();

        // Each grant costs a signature check, so a page opening connections in a loop is
        // throttled before anything else is done.
        if (policy.MaxRequestsPerMinute > 0 && !session.TryConsumeRate(policy.MaxRequestsPerMinute, now))
        {
            throw new ProtocolException(ErrorCodes.RateLimited, $"Too many requests from {session.OriginText}; slow down and retry in a moment.", null);
        }

        // The block list is checked before the grant signature, so a blocked origin never reaches
        // verification.
        if (IsBlocked(session, policy))
        {
            throw new ProtocolException(ErrorCodes.NotAllowed, $"{session.OriginText} is blocked by policy.", null);
        }

        var verified = SessionGrant.Verify(grant, signature, algorithm, session, policy, now);
        // Storing the grant sends every later AuthorizeAsync call down the grant path. That path
        // never re-checks signatures, so Access is set to Granted only here.
        session.Grant = verified;
        session.Access = SessionAccess.Granted;
        return verified;
    }

    /// <summary>Authorizes an envelope request. On success sets <see cref="SessionSecurity.Access"/>.</summary>
    /// <param name="scope">The permission the request needs, from <see cref="Scopes"/> ("print",
    /// "printers.read"…). It is checked against a session grant; null for the request that opens a
    /// session (no operation yet), which makes no use of the computer.</param>
    /// <param name="action">Human description of the request, used to ask the user when a page can't authorize itself.</param>
    public async Task AuthorizeAsync(SessionSecurity session, RequestEnvelope envelope, RequestPayload payload, string? scope, string action, CancellationToken ct)
    {
        var policy = _policy();
        var now = _clock.GetUtcNow();

        // Replay protection applies on every request, whatever scope it carries.
        var skew = TimeSpan.FromSeconds(Math.Max(30, policy.ClockSkewSeconds));
        // The window is at least 30 seconds either way, since Duration ignores sign. With
        // ClockSkewSeconds of 10, a stamp 25 seconds ahead still passes.
        var stamp = DateTimeOffset.FromUnixTimeMilliseconds(payload.Timestamp);
        if ((now - stamp).Duration() > skew)
        {
            throw new ProtocolException(ErrorCodes.Expired, "Request timestamp is outside the allowed window. Check the computer's clock.", null);
        }
        // A request without a nonce skips replay tracking here. The signed path below refuses such
        // requests.
        if (!string.IsNullOrEmpty(payload.Nonce) && !session.Nonces.TryUse(payload.Nonce))
        {
            throw new ProtocolException(ErrorCodes.Replay, "This request was already processed (replayed nonce).", null);
        }

        // The session-opening request ends after the timestamp and nonce checks. It is not
        // rate-limited here and does not refresh the session's activity time.
        if (scope is null)
        {
            return;
        }

        session.Touch(now);

        // Allowed scoped requests and grant authorizations draw on the same per-minute budget.
        if (policy.MaxRequestsPerMinute > 0 && !session.TryConsumeRate(policy.MaxRequestsPerMinute, now))
        {
            throw new ProtocolException(ErrorCodes.RateLimited, $"Too many requests from {session.OriginText}; slow down and retry in a moment.", null);
        }

        // A block applies even to a session that already holds a valid grant.
        if (IsBlocked(session, policy))
        {
            throw Refuse(session, $"{session.OriginText} is blocked by policy.");
        }

        // A session grant authorizes the operations it permits, and they can be run with no
        // signature at all.
        if (session.Grant is { } grant)
        {
            // The grant's expiry is re-checked on every request, because it was only verified once
            // when stored.
            if (grant.IsExpired(now))
            {
                throw new ProtocolException(ErrorCodes.GrantExpired, "This page's print session has expired. The page needs a new grant from its site.", null);
            }
            if (!grant.Allows(scope))
            {
                throw new ProtocolException(ErrorCodes.ScopeRequired, $"This page may not {action}: its session doesn't include the '{scope}' permission. Sign in with an account that has it.", null);
            }
            return;
        }

        // A trusted certificate without a grant must sign each request. Failing that is an error,
        // not a fall-through to the allowlist or the prompt.
        if (session.Certificate.IsTrusted)
        {
            if (!policy.AllowRequestSigning)
            {
                throw Refuse(session, $"{session.OriginText} must authorize its session with a grant; this computer no longer accepts per-request signatures.");
            }
            if (string.IsNullOrEmpty(payload.Nonce))
            {
                throw new ProtocolException(ErrorCodes.InvalidSignature, "Signed requests must include a nonce.", null);
            }
            // The signature covers the raw envelope payload as received, not the parsed payload.
            if (!RequestSigning.Verify(session.Certificate.Leaf, envelope.Payload, envelope.Signature, envelope.Algorithm))
            {
                throw new ProtocolException(ErrorCodes.InvalidSignature, "The request signature is missing or does not match the site certificate. Sign each request, or authorize the session with a grant.", null);
            }
            session.Access = SessionAccess.Signed;
            return;
        }

        // Pages without an Origin can never match the allowlist.
        if (session.Origin is not null && policy.AllowedUnsignedOrigins.Any(o => SameOrigin(o, session.Origin)))
        {
            session.Access = SessionAccess.PolicyAllowed;
            return;
        }

        // In strict mode, untrusted pages end here, with no user prompt.
        if (policy.Mode == TrustMode.Strict)
        {
            throw Refuse(session, $"{session.OriginText} is not trusted ({session.Certificate.Message}). This computer only accepts signed requests from trusted sites.");
        }

        // Prompting can only authorize the scopes the user is allowed to approve; everything
        // else needs the site's proof.
        if (!Scopes.Promptable.Contains(scope))
        {
            throw new ProtocolException(ErrorCodes.NotAllowed, $"{session.OriginText} can't {action}: only trusted sites with a session grant can.", null);
        }

        // Concurrent requests on one session queue here, so the user is asked at most once. The
        // second waiter finds Decision already set.
        await session.PromptGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (session.Decision is null)
            {
                var fingerprint = session.Certificate.Fingerprint!;
                // Remembered answers are keyed by origin and certificate fingerprint. A new
                // certificate for the same origin is asked about again.
                var remembered = policy.AllowRememberedDecisions ? _decisions.Find(session.OriginText, fingerprint) : null;
                if (remembered is not null)
                {
                    session.Decision = remembered;
                }
                else
                {
                    var answer = await _prompt.AskAsync(new PromptRequest(session.OriginText, session.Certificate, action), ct).ConfigureAwait(false);
                    // An answer is kept beyond this session only if both the user and the policy
                    // allow it. A refusal can be remembered too.
                    if (answer.Remember && policy.AllowRememberedDecisions)
                    {
                        _decisions.Remember(session.OriginText, fingerprint, answer.Allow);
                    }
                    session.Decision = answer.Allow;
                }
            }
        }
        finally
        {
            session.PromptGate.Release();
        }

        // Both an unanswered decision (null) and a refusal lead here.
        if (session.Decision != true)
        {
            throw Refuse(session, $"Access was blocked for {session.OriginText}.");
        }
        session.Access = SessionAccess.UserAllowed;
    }

    /// <summary>
    /// This marks the session refused as a side effect and returns the exception for the caller to
    /// throw.
    /// </summary>
    private static ProtocolException Refuse(SessionSecurity session, string message)
    {
        session.Access = SessionAccess.Refused;
        return new ProtocolException(ErrorCodes.NotAllowed, message, null);
    }

    private static bool IsBlocked(SessionSecurity session, TrustPolicy p)
    {
        return session.Origin is not null && p.BlockedOrigins.Any(o => SameOrigin(o, session.Origin));
    }

    private static bool SameOrigin(string configured, Uri origin)
    {
        // Entries that parse as origins compare by normalized form; anything else is treated as a
        // pattern.
        return OriginMatcher.TryParseOrigin(configured, out var parsed)
            ? OriginMatcher.Normalize(parsed) == OriginMatcher.Normalize(origin)
            : OriginMatcher.MatchesOriginPattern(configured, origin);
    }
}
