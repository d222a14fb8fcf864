using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRex.Core.Security;

/// <summary>
/// The computer's policy.json: trust mode, origin and certificate block lists, feature switches and limits.
/// </summary>
public sealed class TrustPolicy
{
	/// <summary>
	/// Web defaults give camelCase, case-insensitive property names; comments and trailing commas
	/// are tolerated in hand-edited files.
	/// </summary>
	public static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
	{
		WriteIndented = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true
	};

	/// <summary>
	/// The mode is read and written by name rather than by number.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter<TrustMode>))]
	public TrustMode Mode { get; set; }

	public List<string> AllowedUnsignedOrigins { get; set; } = [];

	public List<string> BlockedOrigins { get; set; } = [];

	/// <summary>SHA-256 fingerprints of blocked certificates, as hex.</summary>
	public List<string> BlockedCertificateFingerprints { get; set; } = [];

	public bool AllowHttpOrigins { get; set; }

	public bool RequireOriginBinding { get; set; }

	/// <summary>Require the code-signing Extended Key Usage on leaf certificates.</summary>
	public bool RequireSigningEku { get; set; }

	/// <summary>Allowed clock skew, in seconds.</summary>
	public int ClockSkewSeconds { get; set; }

	/// <summary>Whether past consent decisions are saved for later pages.</summary>
	public bool AllowRememberedDecisions { get; set; }

	public bool AllowUrlFetch { get; set; }

	/// <summary>Host globs whose URLs may be fetched.</summary>
	public List<string> UrlFetchAllowedHosts { get; set; } = [];

	public long UrlFetchMaxBytes { get; set; }

	public bool AllowRawTcp { get; set; }

	public List<int> RawTcpAllowedPorts { get; set; } = [];

	/// <summary>Whether a site may print into a plain file.</summary>
	public bool AllowPrintToFile { get; set; }

	public bool LockUserSettings { get; set; }

	/// <summary>Whether to serve the bridge over <c>wss://</c>.</summary>
	public bool EnableWss { get; set; }

	/// <summary>CRL download endpoints, tried in order.</summary>
	public List<string> CrlUrls { get; set; } = [];

	public int CrlRefreshHours { get; set; }

	/// <summary>Refuse an Origin connection whose revocation status is unknown (no CRL on file, or it is stale).</summary>
	public bool RequireFreshCrl { get; set; }

	/// <summary>Requests accepted from one page per minute.</summary>
	public int MaxRequestsPerMinute { get; set; }

	public bool AllowRequestSigning { get; set; }

	/// <summary>Longest signed grant lifetime accepted, in minutes.</summary>
	public int MaxGrantMinutes { get; set; }

	/// <summary>The launcher's policy once code signing is deployed: Strict mode plus every hardening switch on.</summary>
	public static TrustPolicy Hardened() => new()
	{
		Mode = TrustMode.Strict,
		AllowRequestSigning = false,
		AllowRememberedDecisions = false,
		AllowedUnsignedOrigins = [],
		AllowHttpOrigins = false,
		AllowPrintToFile = false,
		RequireOriginBinding = true,
		RequireSigningEku = true
	};

	public static TrustPolicy Load(string path)
	{
		// A missing file gives default values, not the hardened policy.
		if (!File.Exists(path))
		{
			return new TrustPolicy();
		}
		using var stream = File.OpenRead(path);
		// A file holding only "null" also gives defaults; malformed JSON throws JsonException to
		// the caller.
		return JsonSerializer.Deserialize<TrustPolicy>(stream, SerializerOptions) ?? new TrustPolicy();
	}
}
