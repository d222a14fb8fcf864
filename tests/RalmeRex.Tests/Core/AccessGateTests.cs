/*
 * Drives AccessGate one print request at a time through Send, with a clock the test moves, a test
 * PKI, an in-memory decision store and a prompt that gives a set answer. Each test changes _policy
 * or _prompt, then builds the gate with Gate(). It then checks the refusal code, the session's
 * Access and how many times the prompt was asked. The _nonce counter gives each request its own
 * nonce unless a test passes one.
 */
using System.Text.Json;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;

namespace RalmeRex.Tests.Core;

public sealed class AccessGateTests : IDisposable
{
    readonly TestPki _pki = new();
    readonly TestClock _clock = new(DateTimeOffset.UtcNow);
    /// <summary>
    /// The tests below show that a 25 s old request passes and one stamped 31 s ahead is refused as
    /// expired, with ClockSkewSeconds at 10.
    /// </summary>
    readonly TrustPolicy _policy = new() { ClockSkewSeconds = 10, MaxGrantMinutes = 10 };
    readonly FakeDecisions _decisions = new();
    /// <summary>
    /// Not readonly because tests swap in another answer. Gate() passes the instance that is
    /// current when it runs, so a swap must come before Gate().
    /// </summary>
    FakePrompt _prompt = new(true, false);
    int _nonce;

    public void Dispose() => _pki.Dispose();

    /// <summary>
    /// The policy lambda returns the one shared _policy object, so changes a test makes to it
    /// before a request are the ones the gate reads.
    /// </summary>
    AccessGate Gate() => new(() => _policy, () => new CertificateValidator(_pki.Store(), _policy, _clock), _decisions, _prompt, _clock);

    /// <summary>
    /// Each call is a new session for the test origin, standing for a new page, with its own Access
    /// state.
    /// </summary>
    static SessionSecurity Session() => new(new Uri(TestPki.Origin), TimeSpan.FromMinutes(5));

    /// <summary>Sends one request through the gate and returns the refusal code, or null when allowed.</summary>
    async Task<string?> Send(AccessGate gate, SessionSecurity session, string? scope, double ageSeconds = 0, string? nonce = "",
        Func<string, string?>? sign = null)
    {
        // Timestamp is the clock minus ageSeconds, in Unix ms, so a negative age puts it in the
        // future: -31 gives 31 s ahead. A nonce of "" (the default) becomes n1, n2 and so on; null
        // sends no nonce; any other value is sent as given.
        var payload = new RequestPayload
        {
            Call = "print",
            Timestamp = _clock.Now.AddSeconds(-ageSeconds).ToUnixTimeMilliseconds(),
            Nonce = nonce == "" ? $"n{++_nonce}" : nonce,
        };
        var text = JsonSerializer.Serialize(payload, ProtocolJson.Options);
        // The signer gets the exact serialized text that goes in Payload, so a signature covers
        // the same string the gate receives. With no signer, Signature is null.
        var envelope = new RequestEnvelope { Payload = text, Signature = sign?.Invoke(text), Algorithm = "SHA256" };
        try
        {
            await gate.AuthorizeAsync(session, envelope, payload, scope, "print a label", CancellationToken.None);
            return null;
        }
        catch (ProtocolException e)
        {
            // Only ProtocolException is turned into a code; any other exception fails the test.
            return e.Code;
        }
    }

    [Theory]
    [InlineData(25, null)]
    [InlineData(-31, ErrorCodes.Expired)]
    public async Task TimestampMustFallWithinAtLeastThirtySeconds(double ageSeconds, string? expected)
    {
        Assert.Equal(expected, await Send(Gate(), Session(), scope: null, ageSeconds));
    }

    [Fact]
    public async Task PerMinuteLimitRefusesExtraRequestsUntilTheMinutePasses()
    {
        // The limit is two per minute, and the origin is allowed unsigned, so neither prompt nor
        // signing takes part.
        _policy.MaxRequestsPerMinute = 2;
        _policy.AllowedUnsignedOrigins.Add(TestPki.Origin);
        var (gate, session) = (Gate(), Session());

        Assert.Null(await Send(gate, session, Scopes.Print));
        Assert.Null(await Send(gate, session, Scopes.Print));
        Assert.Equal(ErrorCodes.RateLimited, await Send(gate, session, Scopes.Print));
        // Being rate-limited does not change what the session was allowed.
        Assert.Equal(SessionAccess.PolicyAllowed, session.Access);

        _clock.Now = _clock.Now.AddSeconds(61);
        Assert.Null(await Send(gate, session, Scopes.Print));
    }

    [Theory]
    [InlineData(TrustMode.Strict, Scopes.Print)]
    [InlineData(TrustMode.Prompt, Scopes.DevicesHid)]
    public async Task UnsignedPageIsRefusedWithoutAskingWhenNoPromptMayApprove(TrustMode mode, string scope)
    {
        // Strict refuses printing, and Prompt mode refuses the HID scope, without asking either
        // time.
        _policy.Mode = mode;
        var session = Session();

        Assert.Equal(ErrorCodes.NotAllowed, await Send(Gate(), session, scope));
        Assert.Equal(0, _prompt.Asked);
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    public async Task PromptAsksOncePerSessionAndIsRememberedOnlyWhenPolicyAllows(bool policyAllows, bool userRemembers, bool userAllows)
    {
        _policy.AllowRememberedDecisions = policyAllows;
        _prompt = new FakePrompt(userAllows, userRemembers);
        var gate = Gate();
        var expected = userAllows ? null : ErrorCodes.NotAllowed;
        var first = Session();

        Assert.Equal(expected, await Send(gate, first, Scopes.Print));
        Assert.Equal(userAllows ? SessionAccess.UserAllowed : SessionAccess.Refused, first.Access);
        // A second request in a different scope on the same session gets the same answer without a
        // second prompt.
        Assert.Equal(expected, await Send(gate, first, Scopes.PrintersRead));
        Assert.Equal(1, _prompt.Asked);

        // The answer is stored only when both the policy and the user allow it, and then a new
        // session is not asked again.
        var remembered = policyAllows && userRemembers;
        Assert.Equal(remembered ? 1 : 0, _decisions.Saved.Count);
        // A later page of the same origin is asked again unless the answer was kept.
        Assert.Equal(expected, await Send(gate, Session(), Scopes.Print));
        Assert.Equal(remembered ? 1 : 2, _prompt.Asked);
    }

    [Fact]
    public async Task RememberedDecisionIsIgnoredWhenPolicyForbidsIt()
    {
        // A stored "allow" for the origin, under a null fingerprint, with AllowRememberedDecisions
        // left as the policy's default. The prompt is still asked, and its refusal decides.
        _decisions.Remember(TestPki.Origin, null!, true);
        _prompt = new FakePrompt(false, false);

        Assert.Equal(ErrorCodes.NotAllowed, await Send(Gate(), Session(), Scopes.Print));
        Assert.Equal(1, _prompt.Asked);
    }

    [Fact]
    public async Task GrantAuthorizesItsScopesUntilItExpires()
    {
        _policy.Mode = TrustMode.Strict;
        using var leaf = _pki.Site();
        var (gate, session) = (Gate(), Session());
        gate.OpenSession(session, TestPki.Pem(leaf));
        // The grant asks for print and "fonts.keep" for 5 minutes, with a padded subject. The
        // verified grant keeps only Print and a trimmed subject. A request with no nonce is then
        // accepted, and after 6 minutes it is refused as expired.
        var grant = SessionGrant.Create(TestPki.Origin, session.Challenge, [Scopes.Print, "fonts.keep"], _clock.Now, TimeSpan.FromMinutes(5), "  Shop Ltd ");

        var verified = gate.AuthorizeSession(session, grant, TestPki.Sign(leaf, grant), "SHA256");

        Assert.Equal([Scopes.Print], verified.Scopes);
        Assert.Equal("Shop Ltd", verified.Subject);
        Assert.Null(await Send(gate, session, Scopes.Print, nonce: null));
        Assert.Equal(SessionAccess.Granted, session.Access);
        Assert.Equal(ErrorCodes.ScopeRequired, await Send(gate, session, Scopes.DevicesHid));
        _clock.Now = _clock.Now.AddMinutes(6);
        Assert.Equal(ErrorCodes.GrantExpired, await Send(gate, session, Scopes.Print));
    }

    [Theory]
    [InlineData("signed", null)]
    [InlineData("tampered", ErrorCodes.InvalidSignature)]
    [InlineData("no-nonce", ErrorCodes.InvalidSignature)]
    [InlineData("signing-off", ErrorCodes.NotAllowed)]
    public async Task TrustedPageWithoutGrantMustSignEachRequest(string kind, string? expected)
    {
        // "tampered" signs the text plus a space, so the signature does not match. "no-nonce"
        // signs properly but leaves out the nonce. Both give InvalidSignature. "signing-off" turns
        // request signing off in policy. None of the cases asks the user.
        _policy.AllowRequestSigning = kind != "signing-off";
        using var leaf = _pki.Site();
        var (gate, session) = (Gate(), Session());
        gate.OpenSession(session, TestPki.Pem(leaf));

        var code = await Send(gate, session, Scopes.Print, nonce: kind == "no-nonce" ? null : "",
            sign: text => TestPki.Sign(leaf, kind == "tampered" ? text + " " : text));

        Assert.Equal(expected, code);
        Assert.Equal(0, _prompt.Asked);
        if (expected is null) Assert.Equal(SessionAccess.Signed, session.Access);
    }
}
