/*
 * Holds the fixed lower-case, underscore-separated strings that request errors carry, grouped
 * under comment headings; callers pass one to ProtocolException together with a readable message,
 * as HidSelector.NormalizeId does with BadRequest.
 */
using System.Runtime.CompilerServices;

namespace RalmeRex.Core.Protocol;

/// <summary>Canonical request-error codes; <see cref="ProtocolException.Code"/> may carry any of these (or a future one).</summary>
public static class ErrorCodes
{
    /// <summary>
    /// HidSelector.NormalizeId throws with this code when an id is not one to four hex digits, with
    /// or without a 0x prefix.
    /// </summary>
    public const string BadRequest = "bad_request";
    public const string UnknownCall = "unknown_call";
    public const string NotAllowed = "not_allowed";
    // envelope trust
    public const string InvalidSignature = "invalid_signature";
    public const string Replay = "replay";
    public const string Expired = "expired";
    // printing
    public const string PrinterNotFound = "printer_not_found";
    public const string AliasUnassigned = "alias_unassigned";
    public const string PrintFailed = "print_failed";
    public const string PrinterOffline = "printer_offline";
    public const string PaperOut = "paper_out";
    public const string PrinterError = "printer_error";
    public const string DriverRejected = "driver_rejected";
    public const string DownloadFailed = "download_failed";
    public const string Unsupported = "unsupported";
    public const string Timeout = "timeout";
    public const string RateLimited = "rate_limited";
    public const string InvalidGrant = "invalid_grant";
    public const string GrantExpired = "grant_expired";
    public const string ScopeRequired = "scope_required";
    /// <summary>
    /// The device codes come after the printer codes and follow the same lower-case,
    /// underscore-separated form as every value in this class.
    /// </summary>
    public const string DeviceNotFound = "device_not_found";
    public const string DeviceBusy = "device_busy";
    public const string Internal = "internal";
}
