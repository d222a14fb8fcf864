/*
 * Maps each bridge call name to the scope a grant must hold for it, and lists the known scopes.
 * ForCall looks a call up in the private table below and throws when the call is absent; a null
 * entry means the call needs no scope at all. IsKnown checks ordinal membership in All.
 */
namespace RalmeRex.Core.Security;

/// <summary>
/// The rights a grant can give an origin, and the scope each call needs.
/// </summary>
public static class Scopes
{
	/// <summary>
	/// These strings are what signed grants carry; SessionGrant.Verify drops any scope name that
	/// IsKnown does not match exactly, case included.
	/// </summary>
	public const string PrintersRead = "printers.read";
	public const string Print = "print";
	public const string PrintersConfigure = "printers.configure";
	public const string DevicesNfc = "devices.nfc";
	public const string DevicesHid = "devices.hid";
	public const string DevicesList = "devices.list";

	/// <summary>All scopes in a fixed order, so a grant serializes the same way every time.</summary>
	public static readonly IReadOnlyList<string> All =
	[
		PrintersRead,
		Print,
		PrintersConfigure,
		DevicesNfc,
		DevicesHid,
		DevicesList
	];

	/// <summary>Scopes a page may be prompted for.</summary>
	public static readonly IReadOnlySet<string> Promptable = new HashSet<string>(StringComparer.Ordinal)
	{
		PrintersRead,
		Print
	};

	public static bool IsKnown(string scope) => All.Contains(scope, StringComparer.Ordinal);

	/// <summary>
	/// For example, "session.open" yields null, while an unmapped name such as "hid.foo" throws
	/// instead of passing unchecked.
	/// </summary>
	public static string ForCall(string call)
	{
		if (!CallScopes.TryGetValue(call, out var scope))
		{
			throw new InvalidOperationException($"Call '{call}' has no scope mapping in {nameof(Scopes)}.");
		}
		return scope;
	}

	public static IReadOnlyDictionary<string, string?> Calls => CallScopes;

	/// <summary>
	/// Keys are case-sensitive, so a new call must be added here or ForCall throws for it.
	/// </summary>
	private static readonly Dictionary<string, string?> CallScopes = new(StringComparer.Ordinal)
	{
		["getVersion"] = null,
		["session.open"] = null,
		["session.authorize"] = null,
		["printers.stopListening"] = null,
		["networking.hostname"] = PrintersRead,
		["printers.getDefault"] = PrintersRead,
		["printers.find"] = PrintersRead,
		["printers.details"] = PrintersRead,
		["printers.getStatus"] = PrintersRead,
		["printers.startListening"] = PrintersRead,
		["printers.presets"] = PrintersRead,
		["printers.aliases"] = PrintersRead,
		["printers.clearQueue"] = Print,
		["print"] = Print,
		["printers.setAlias"] = PrintersConfigure,
		["hid.listDevices"] = DevicesHid,
		["hid.claimDevice"] = DevicesHid,
		["hid.openStream"] = DevicesHid,
		["hid.closeStream"] = null,
		["hid.releaseDevice"] = null,
		["nfc.listReaders"] = DevicesNfc,
		["nfc.startListening"] = DevicesNfc,
		["nfc.stopListening"] = null,
		["devices.list"] = DevicesList,
	};
}
