using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRex.Core.Protocol;

namespace RalmeRex.Core.Security;

/// <summary>
/// What a site's own certificate is allowed to do on this computer. A signed grant names rights for one
/// origin and connection challenge within a time window, and is checked against <c>policy.json</c>.
/// </summary>
/// <param name="Origin">Canonical origin of whoever signed and is allowed to act.</param>
/// <param name="Scopes">Known scopes this grant gives.</param>
/// <param name="Subject">Optional label for the consent dialog (e.g. a company name); never trusted for authorization.</param>
/// <param name="IssuedAt">When the grant was issued.</param>
/// <param name="ExpiresAt">When the grant expires.</param>
public sealed record SessionGrant(string Origin, IReadOnlySet<string> Scopes, string? Subject, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt)
{
	public const int Version = 2;

	/// <summary>Envelope size, checked before anything is hashed or verified: a grant is small JSON.</summary>
	private const int MaxGrantChars = 8 * 1024;

	/// <summary>Length cap on the subject label; overlong subjects are cut rather than refused, so the dialog
	/// stays readable.</summary>
	private const int MaxSubjectChars = 120;

	public bool Allows(string scope) => Scopes.Contains(scope);

	/// <summary>Expiry is exclusive.</summary>
	public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;

	/// <summary>The UTF-8 JSON a site signs: origin, channel challenge, scopes, timestamps.</summary>
	public static string Create(string origin, string challenge, IEnumerable<string> scopes, DateTimeOffset issuedAt, TimeSpan lifetime, string? subject = null)
	{
		var json = new JsonObject
		{
			["v"] = Version,
			["origin"] = origin,
			["challenge"] = challenge,
			["scopes"] = new JsonArray(scopes.Select(s => (JsonNode)s).ToArray()),
			["sub"] = subject,
			["iat"] = issuedAt.ToUnixTimeSeconds(),
			["exp"] = (issuedAt + lifetime).ToUnixTimeSeconds()
		};
		// Setting a null node leaves "sub": null in the JSON, so the key is removed to keep the
		// signed text free of it.
		if (subject == null)
		{
			json.Remove("sub");
		}
		return json.ToJsonString();
	}

	/// <summary>Check <paramref name="grantJson"/> against the certificate chained for this session's origin,
	/// then against this agent's own policy and the present time; throws from the failed condition.</summary>
	public static SessionGrant Verify(string grantJson, string signature, string algorithm, SessionSecurity session, TrustPolicy policy, DateTimeOffset now)
	{
		var validation = session.Certificate;
		// Signature checks need the session's chained leaf; without a trusted certificate no grant
		// can be verified.
		if (!validation.IsTrusted || validation.Leaf == null)
		{
			throw Invalid($"Grants need a session opened with the site's trusted certificate. This session: {validation.Message}");
		}
		if (string.IsNullOrEmpty(grantJson))
		{
			throw Invalid("No grant was given.");
		}
		// The size cap comes before the signature check so oversized input is never hashed or
		// verified.
		if (grantJson.Length > MaxGrantChars)
		{
			throw Invalid("The grant is too large.");
		}
		// The signature covers the exact text received, so it is checked before parsing; any
		// re-serialization would break the match.
		if (!RequestSigning.Verify(validation.Leaf, grantJson, signature, algorithm))
		{
			throw Invalid("The grant's signature does not match the site certificate.");
		}

		JsonElement root;
		try
		{
			using var document = JsonDocument.Parse(grantJson);
			// Cloned so the element outlives the disposed document.
			root = document.RootElement.Clone();
		}
		catch (JsonException)
		{
			throw Invalid("The grant is not valid JSON.");
		}
		if (root.ValueKind != JsonValueKind.Object)
		{
			throw Invalid("The grant must be a JSON object.");
		}
		// Numbers that are not whole int64 values read as null and fail this check too.
		if (Number(root, "v") is not (int)Version)
		{
			throw Invalid($"Unsupported grant version '{Number(root, "v")?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}'; this agent understands version {Version}.");
		}

		// A grant is bound to this session: its origin must match this session's origin and its challenge
		// must match this connection's challenge.
		var origin = Text(root, "origin");
		// Both sides are normalized before comparing, so a different spelling of the same origin
		// still matches.
		if (session.Origin is not { } sessionOrigin || !OriginMatcher.TryParseOrigin(origin, out var grantOrigin) || OriginMatcher.Normalize(grantOrigin) != OriginMatcher.Normalize(sessionOrigin))
		{
			throw Invalid($"The grant is for {origin ?? "no origin"}, but this page is {session.OriginText}.");
		}
		var challenge = Text(root, "challenge");
		// Fixed-time comparison over UTF-8 bytes, so how long the check takes does not reveal how
		// much of the challenge matched.
		if (challenge == null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(challenge), Encoding.UTF8.GetBytes(session.Challenge)))
		{
			throw Invalid("The grant was made for another connection (challenge mismatch). Ask the site for a grant for this connection's challenge.");
		}

		var issued = Number(root, "iat") ?? throw Invalid("The grant needs whole-number 'iat' and 'exp' times (seconds since 1970).");
		var expires = Number(root, "exp") ?? throw Invalid("The grant needs whole-number 'iat' and 'exp' times (seconds since 1970).");
		DateTimeOffset issuedAt, expiresAt;
		try
		{
			issuedAt = DateTimeOffset.FromUnixTimeSeconds(issued);
			expiresAt = DateTimeOffset.FromUnixTimeSeconds(expires);
		}
		catch (ArgumentOutOfRangeException)
		{
			throw Invalid("The grant's 'iat' or 'exp' is out of range.");
		}
		// At least 30 seconds of skew is allowed even when the policy says less or zero.
		var skew = TimeSpan.FromSeconds(Math.Max(30, policy.ClockSkewSeconds));
		if (issuedAt > now + skew)
		{
			throw Invalid("The grant was issued in the future. Check the clocks on this computer and the server.");
		}
		// Expiry gets no skew allowance; only the issue time does.
		if (expiresAt <= now)
		{
			throw Invalid("The grant has already expired.");
		}
		if (expiresAt <= issuedAt)
		{
			throw Invalid("The grant expires before it was issued.");
		}
		// Short windows beat revocation lag, so a longer signed lifetime is refused.
		var maximumLifetime = TimeSpan.FromMinutes(Math.Max(1, policy.MaxGrantMinutes));
		if (expiresAt - issuedAt > maximumLifetime)
		{
			throw Invalid($"The grant lasts {(expiresAt - issuedAt).TotalMinutes:0} minutes; this computer allows at most {maximumLifetime.TotalMinutes:0}.");
		}

		if (!root.TryGetProperty("scopes", out var scopes) || scopes.ValueKind != JsonValueKind.Array)
		{
			throw Invalid("The grant needs a 'scopes' array.");
		}
		var granted = new HashSet<string>(StringComparer.Ordinal);
		// Unknown or non-string scopes are dropped rather than refused, so a newer site's grant
		// still works here; an empty array yields a grant with no rights.
		foreach (var scope in scopes.EnumerateArray())
		{
			if (scope.ValueKind == JsonValueKind.String &&
				scope.GetString() is { } name &&
				RalmeRex.Core.Security.Scopes.IsKnown(name))
			{
				granted.Add(name);
			}
		}

		// A blank subject becomes null, so the dialog shows no empty label.
		var subject = Text(root, "sub")?.Trim();
		if (subject?.Length == 0)
		{
			subject = null;
		}
		if (subject is { Length: > MaxSubjectChars })
		{
			subject = subject[..MaxSubjectChars];
		}

		return new SessionGrant(OriginMatcher.Normalize(grantOrigin), granted, subject, issuedAt, expiresAt);
	}

	private static ProtocolException Invalid(string message) =>
		new(ErrorCodes.InvalidGrant, message);

	private static string? Text(JsonElement root, string name) =>
		root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
			? element.GetString()
			: null;

	private static long? Number(JsonElement root, string name) =>
		root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var result)
			? result
			: null;
}
