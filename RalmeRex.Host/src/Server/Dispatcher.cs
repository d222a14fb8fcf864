/*
 * Routes JSON calls from client sessions to the host's printing, settings and device services.
 * HandleAsync parses the envelope's payload, finds the call in a table built on first use, and
 * passes the call's scope and a readable description to the access gate before it awaits the
 * handler. Each table entry pairs a Describe function, which turns the arguments into that
 * description, with the Handler that does the work. When the table is built, Checked resolves the
 * scope of every call, and the static helpers turn JSON arguments into strings, ints and hex ids.
 * Print calls are written to job history whether they succeed or end in a ProtocolException.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRex.Core.Devices;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;
using RalmeRex.Host.Security;
using RalmeRex.Windows;
using Microsoft.Extensions.Logging;

namespace RalmeRex.Host.Server;

/// <summary>
/// Routes API calls to services. Host knowledge (policy, session grants) lives here; logic is in Core.
/// </summary>
public sealed class Dispatcher
{
    /// <summary>
    /// Wording for Describe that several calls share, so those calls give the same description.
    /// </summary>
    private const string UsePrinters = "see and use your printers";
    private const string UseDevices = "see your USB devices";
    private const string UseBadgeReaders = "read badges on your badge reader";

    /// <summary>
    /// These fields are assigned only in the constructor, and the handlers in the table read them.
    /// </summary>
    private AccessGate _gate;
    private PolicyHolder _policy;
    private WindowsPrintBackend _backend;
    private PrintService _printing;
    private PresetStore _presets;
    private JsonPrinterSettingsStore _printerSettings;
    private JobHistory _history;
    private DeviceHub _devices;
    private ILogger<Dispatcher> _log;

    public Dispatcher(AccessGate gate, PolicyHolder policy, WindowsPrintBackend backend, PrintService printing, PresetStore presets, JsonPrinterSettingsStore printerSettings, JobHistory history, DeviceHub devices, ILogger<Dispatcher> log)
    {
        _gate = gate;
        _policy = policy;
        _backend = backend;
        _printing = printing;
        _presets = presets;
        _printerSettings = printerSettings;
        _history = history;
        _devices = devices;
        _log = log;
    }

    /// <summary>
    /// The device hub is the only service told when a session closes; listening state is kept on
    /// the session itself.
    /// </summary>
    public void SessionClosed(ClientSession session)
    {
        _devices.Disconnect(session);
    }

    /// <summary>A session's public state changed (opened, authorized) — re-announce it.</summary>
    public event Action<ClientSession>? SessionUpdated;

    /// <summary>
    /// Stays null until Methods is first read. If Checked throws, the assignment never happens, so
    /// the next read tries to build the table again.
    /// </summary>
    private Dictionary<string, Method>? _methods;

    /// <summary>Every call, keyed — and each method's description is kept next to its code so they can't drift apart.</summary>
    private Dictionary<string, Method> Methods => _methods ??= Checked(new Dictionary<string, Method>(StringComparer.Ordinal)
    {
        ["getVersion"] = new(_ => "", (s, _, _) => Task.FromResult<JsonNode?>(new JsonObject
        {
            ["name"] = "RalmeRex",
            ["version"] = ProtocolInfo.AgentVersion,
            ["protocol"] = ProtocolInfo.ProtocolVersion,
            ["secure"] = s.IsSecure,
        })),

        ["session.open"] = new(_ => "", (s, a, _) =>
        {
            // A missing certificate argument reaches OpenSession as null. SessionUpdated fires
            // only after the gate has updated s.Security, so listeners and the reply below both
            // see the new challenge and origin.
            var validation = _gate.OpenSession(s.Security, OptionalString(a, "certificate"));
            SessionUpdated?.Invoke(s);
            // Status enum names are camel-cased, so a member named SomeStatus is sent as
            // someStatus. The certificate block is null when there is no leaf certificate, and
            // validTo is UTC in round-trip "O" format.
            return Task.FromResult<JsonNode?>(new JsonObject
            {
                ["trusted"] = validation.IsTrusted,
                ["status"] = JsonNamingPolicy.CamelCase.ConvertName(validation.Status.ToString()),
                ["message"] = validation.Message,
                ["origin"] = s.Security.OriginText,
                ["mode"] = _policy.Policy.Mode.ToString().ToLowerInvariant(),
                ["protocol"] = ProtocolInfo.ProtocolVersion,
                ["challenge"] = s.Security.Challenge,
                ["certificate"] = validation.Leaf is null ? null : new JsonObject
                {
                    ["commonName"] = validation.CommonName,
                    ["organization"] = validation.Organization,
                    ["fingerprint"] = validation.Fingerprint,
                    ["validTo"] = validation.Leaf.NotAfter.ToUniversalTime().ToString("O"),
                    ["origins"] = new JsonArray(validation.BoundOrigins.Select(o => (JsonNode)o).ToArray()),
                },
            });
        }),

        ["session.authorize"] = new(_ => "", (s, a, _) =>
        {
            SessionGrant grant;
            // Only invalid_grant refusals are logged before they are rethrown; any other exception
            // from AuthorizeSession passes up unlogged.
            try
            {
                grant = _gate.AuthorizeSession(s.Security, OptionalString(a, "grant"), OptionalString(a, "signature"), OptionalString(a, "algorithm"));
            }
            catch (ProtocolException error) when (error.Code == "invalid_grant")
            {
                _log.LogWarning("Session {Id} from {Origin}: grant refused: {Reason}", s.Id, s.Security.OriginText, error.Message);
                throw;
            }
            // Scopes are sorted ordinally so log lines are stable. An empty set prints "(no
            // scopes)", and the expiry is shown in local time as HH:mm.
            _log.LogInformation("Session {Id} from {Origin} authorized{Subject}: {Scopes} until {Expires:HH:mm}",
                s.Id, s.Security.OriginText, grant.Subject is null ? "" : " for " + grant.Subject,
                grant.Scopes.Count == 0 ? "(no scopes)" : string.Join(", ", grant.Scopes.Order(StringComparer.Ordinal)), grant.ExpiresAt.ToLocalTime());
            SessionUpdated?.Invoke(s);
            // The reply lists every entry of Scopes.All that grant.Allows accepts, in Scopes.All
            // order, rather than echoing grant.Scopes.
            return Task.FromResult<JsonNode?>(new JsonObject
            {
                ["scopes"] = new JsonArray(Scopes.All.Where(grant.Allows).Select(x => (JsonNode)x).ToArray()),
                ["subject"] = grant.Subject,
                ["expires"] = grant.ExpiresAt.ToString("O"),
            });
        }),

        ["networking.hostname"] = new(_ => "see this computer's name", static (_, _, _) =>
            Task.FromResult<JsonNode?>(Environment.MachineName)),

        ["printers.getDefault"] = new(_ => UsePrinters, (_, _, _) =>
            Task.Run<JsonNode?>(() => _backend.GetDefaultPrinter())),

        ["printers.find"] = new(_ => UsePrinters, (_, a, _) =>
            Task.Run<JsonNode?>(() =>
            {
                // A null or empty query matches every printer. Otherwise it is a case-insensitive
                // substring test on the name, so "hp" matches "Office HP 400".
                var query = OptionalString(a, "query");
                return new JsonArray(_backend.ListPrinters().Select(p => p.Name)
                    .Where(n => string.IsNullOrEmpty(query) || n.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Select(n => (JsonNode)n).ToArray());
            })),

        // With a printer: that one's details. Without: everyone's — which is what an admin console asks for.
        ["printers.details"] = new(_ => UsePrinters, (_, a, _) =>
            Task.Run<JsonNode?>(() =>
            {
                var name = OptionalString(a, "name");
                // A named printer goes through ResolvePrinter first, and any failure there fails
                // the whole call.
                if (!string.IsNullOrEmpty(name))
                    return ToJson(_backend.GetDetails(_printing.ResolvePrinter(name).Name));
                var list = new JsonArray();
                // In the all-printers list, a printer whose details throw becomes a {name, error}
                // entry, so one failing printer does not fail the list.
                foreach (var p in _backend.ListPrinters())
                    try { list.Add(ToJson(_backend.GetDetails(p.Name))); }
                    catch (Exception error) { list.Add(new JsonObject { ["name"] = p.Name, ["error"] = error.Message }); }
                return list;
            })),

        ["printers.getStatus"] = new(_ => UsePrinters, (_, a, _) =>
            Task.Run<JsonNode?>(() =>
            {
                // The name is resolved first and the backend is queried with the resolved name.
                // The job list is then added under "jobs", which overwrites any "jobs" field in
                // the serialized status.
                var name = _printing.ResolvePrinter(Required(a, "name")).Name;
                var status = ToJson(_backend.GetStatus(name)).AsObject();
                status["jobs"] = ToJson(_backend.GetJobs(name));
                return status;
            })),

        ["printers.startListening"] = new(_ => "watch your printers' status", (s, a, _) =>
        {
            // Absent → every printer.
            var names = a["names"] is JsonArray list
                ? list.Select(n => _printing.ResolvePrinter(n is JsonValue v && v.TryGetValue(out string? text)
                    ? text : throw new ProtocolException(ErrorCodes.BadRequest, "'names' must be printer names."))
                    // Tracked under its real name, so Stop — which omits names — still finds these.
                    .Name).ToList()
                : _backend.ListPrinters().Select(p => p.Name).ToList();
            // The names are either the resolved argument list or a snapshot of the printers
            // present right now. A non-string entry in names throws BadRequest before any
            // listening starts.
            s.StartListening(names);
            return Task.FromResult<JsonNode?>(new JsonArray(names.Select(n => (JsonNode)n).ToArray()));
        }),

        ["printers.stopListening"] = new(_ => "", static (s, _, _) =>
        {
            // Takes no arguments and stops whatever the session was listening to.
            s.StopListening();
            return Task.FromResult<JsonNode?>(null);
        }),

        ["printers.clearQueue"] = new(a => $"cancel jobs on {a["name"]}", (_, a, _) =>
            Task.Run<JsonNode?>(() => new JsonObject { ["deleted"] = _backend.ClearQueue(_printing.ResolvePrinter(Required(a, "name")).Name) })),

        ["printers.presets"] = new(_ => UsePrinters, (_, a, _) =>
            Task.Run<JsonNode?>(() => new JsonArray(_presets.List(_printing.ResolvePrinter(Required(a, "name")).Name)
                .Select(n => (JsonNode)n).ToArray()))),

        ["printers.aliases"] = new(_ => UsePrinters, (_, _, _) =>
            Task.FromResult<JsonNode?>(ToJson(_printerSettings.Aliases()))),

        ["printers.setAlias"] = new(a => $"assign the \"{a["alias"]}\" printer", (_, a, _) =>
        {
            // The lock is checked before any argument, so a locked policy answers NotAllowed even
            // to a malformed request.
            if (_policy.Policy.LockUserSettings)
                throw new ProtocolException(ErrorCodes.NotAllowed, "Printer settings on this computer are managed by IT.");
            var alias = Required(a, "alias");
            // Only a non-blank name is resolved; null, empty or whitespace is passed to SetAlias
            // as it is.
            var printer = OptionalString(a, "name");
            if (!string.IsNullOrWhiteSpace(printer))
                printer = _printing.ResolvePrinter(printer).Name;
            // The change always goes to the user file. The reply is the full alias set read back
            // after the write.
            _printerSettings.SetAlias(_printerSettings.UserFile, alias, printer);
            return Task.FromResult<JsonNode?>(ToJson(_printerSettings.Aliases()));
        }),

        // HID devices (see DeviceHub).
        ["hid.listDevices"] = new(_ => UseDevices, (_, _, _) =>
            Task.Run<JsonNode?>(() => ToJson(_devices.ListHid()))),

        ["hid.claimDevice"] = new(a => $"use the USB device {a["vendorId"]}:{a["productId"]}", (s, a, _) =>
            Task.Run<JsonNode?>(() => ToJson(_devices.Claim(s, HidArgs(a))))),

        ["hid.openStream"] = new(a => $"read the USB device {a["vendorId"]}:{a["productId"]}", async (s, a, ct) =>
        {
            // The token is passed to Task.Run, so it can only stop the work before it starts.
            // Absent responseSize or interval arrive as null, and the reply is null.
            await Task.Run(() => _devices.OpenStream(s, HidArgs(a), OptionalInt(a, "responseSize"), OptionalInt(a, "interval")), ct).ConfigureAwait(false);
            return null;
        }),

        ["hid.closeStream"] = new(_ => "", (s, a, _) =>
        {
            // Close and release run on the calling thread and return null.
            _devices.CloseStream(s, HidArgs(a));
            return Task.FromResult<JsonNode?>(null);
        }),

        ["hid.releaseDevice"] = new(_ => "", (s, a, _) =>
        {
            _devices.Release(s, HidArgs(a));
            return Task.FromResult<JsonNode?>(null);
        }),

        // NFC badge readers.
        ["nfc.listReaders"] = new(_ => UseBadgeReaders, (_, _, _) =>
            Task.Run<JsonNode?>(() => ToJson(_devices.ListReaders()))),

        ["nfc.startListening"] = new(_ => UseBadgeReaders, (s, _, _) =>
        {
            // StartNfc receives no arguments beyond the session; the stop call mirrors it.
            _devices.StartNfc(s);
            return Task.FromResult<JsonNode?>(null);
        }),

        ["nfc.stopListening"] = new(_ => "", (s, _, _) =>
        {
            _devices.StopNfc(s);
            return Task.FromResult<JsonNode?>(null);
        }),

        // Every USB and HID device — enumerate only (see DeviceHub).
        ["devices.list"] = new(_ => "see which USB devices are connected", (_, _, _) =>
            Task.Run<JsonNode?>(() => new JsonObject { ["usb"] = ToJson(_devices.ListUsb()), ["hid"] = ToJson(_devices.ListHid()) })),

        ["print"] = new(a => a["printer"] is JsonObject printer
                ? $"print to {printer["name"] ?? printer["alias"] ?? printer["host"] ?? (JsonNode)"a printer"}"
                : "print to a printer",
            async (s, a, ct) =>
            {
                PrintParams request;
                try
                {
                    // A JSON literal null deserializes to null and is turned into a JsonException,
                    // so it and malformed input both end as the same BadRequest.
                    request = a.Deserialize<PrintParams>(ProtocolJson.Options) ?? throw new JsonException("empty");
                }
                catch (JsonException error)
                {
                    throw new ProtocolException(ErrorCodes.BadRequest, "Invalid print request: " + error.Message);
                }
                // The timestamp is taken after parsing, so the recorded duration covers only
                // PrintAsync.
                var started = Stopwatch.GetTimestamp();
                try
                {
                    // The host of the session's origin, or null when there is none, goes to the
                    // print service in PrintContext.
                    var outcome = await _printing.PrintAsync(request, _policy.Policy, ct, new PrintContext(s.Security.Origin?.Host)).ConfigureAwait(false);
                    // The job is recorded before the result is returned, with no error.
                    Record(s, request, started, outcome, null);
                    return ToJson(outcome);
                }
                catch (ProtocolException error)
                {
                    // Only ProtocolExceptions are recorded; other exceptions, such as a
                    // cancellation, leave no history entry.
                    Record(s, request, started, null, error);
                    throw;
                }
            }),
    });

    /// <summary>File one job — what the printer gets, through which grant, and how long — in the job history.</summary>
    private void Record(ClientSession session, PrintParams request, long started, PrintOutcome? outcome, ProtocolException? error) =>
        _history.Add(new JobRecord(
            At: DateTimeOffset.Now,
            Origin: session.Security.OriginText,
            Site: session.Security.Certificate.IsTrusted ? session.Security.Certificate.CommonName : null,
            User: session.Security.Grant?.Subject,
            Printer: outcome?.Printer ?? request.Printer.Name ?? request.Printer.Host ?? "",
            Alias: request.Printer.Alias,
            Mode: outcome?.Mode ?? (request.Data.FirstOrDefault()?.IsRaw == true ? "raw" : "pixel"),
            Language: outcome?.Language,
            Pages: outcome?.Pages ?? 0,
            Bytes: outcome?.Bytes ?? 0,
            DurationMs: (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            Status: outcome?.Status ?? "failed",
            ErrorCode: error?.Code,
            Error: error?.Message,
            JobIds: outcome?.JobIds ?? [],
            WarningCount: outcome?.Warnings.Count ?? 0));

    /// <summary>The methods you can call.</summary>
    public IReadOnlyCollection<string> Calls => Methods.Keys;

    /// <summary>Handle one request end to end: parse, authorize, dispatch, respond.</summary>
    public async Task<JsonNode?> HandleAsync(ClientSession session, RequestEnvelope envelope, CancellationToken ct)
    {
        // Both a null and an empty payload are rejected before any parsing.
        if (string.IsNullOrEmpty(envelope.Payload))
            throw new ProtocolException(ErrorCodes.BadRequest, "Missing 'payload'.");

        RequestPayload request;
        try
        {
            // Payload is itself a JSON string inside the envelope and is parsed a second time
            // here. A literal null becomes the same BadRequest as malformed JSON.
            request = JsonSerializer.Deserialize<RequestPayload>(envelope.Payload, ProtocolJson.Options)
                      ?? throw new JsonException("empty payload");
        }
        catch (JsonException error)
        {
            throw new ProtocolException(ErrorCodes.BadRequest, "Payload is not valid JSON: " + error.Message);
        }

        // Lookup is ordinal and case-sensitive, so "GetVersion" is an unknown call.
        if (!Methods.TryGetValue(request.Call, out var method))
            throw new ProtocolException("unknown_call", $"Unknown call '{request.Call}'.");

        // Absent params become an empty object, so Describe and the handlers can index it without
        // null checks.
        var args = request.Params ?? new JsonObject();
        // The scope and the description are computed, and the gate awaited, before the handler
        // runs; if the gate throws, the handler never starts. Descriptions come from the raw
        // arguments, so clearQueue with name "Lab" is described as "cancel jobs on Lab".
        await _gate.AuthorizeAsync(session.Security, envelope, request, Scopes.ForCall(request.Call), method.Describe(args), ct)
            .ConfigureAwait(false);
        return await method.Run(session, args, ct).ConfigureAwait(false);
    }

    /// <summary>Every method's scope must resolve when the table is built — not the first time someone calls it.</summary>
    private static Dictionary<string, Method> Checked(Dictionary<string, Method> methods)
    {
        // ForCall is called only for its side effect: any call without a scope throws here, the
        // first time Methods is read.
        foreach (var call in methods.Keys)
            Scopes.ForCall(call);
        return methods;
    }

    /// <summary>
    /// Null or empty counts as missing and throws BadRequest. Whitespace-only values pass through.
    /// </summary>
    private static string Required(JsonObject args, string key)
    {
        var value = OptionalString(args, key);
        return string.IsNullOrEmpty(value) ? throw new ProtocolException(ErrorCodes.BadRequest, $"Missing '{key}'.") : value;
    }

    /// <summary>
    /// An absent key and a JSON null both give null. Numbers, booleans, arrays and objects throw
    /// BadRequest instead of being converted.
    /// </summary>
    private static string? OptionalString(JsonObject args, string key) =>
        args[key] is { } node
            ? node is JsonValue value && value.TryGetValue(out string? text)
                ? text
                : throw new ProtocolException(ErrorCodes.BadRequest, $"'{key}' must be a string.")
            : null;

    /// <summary>The vendorId/productId/usagePage/serial a device is picked by.</summary>
    private static HidSelector HidArgs(JsonObject args) => HidSelector.Create(
        OptionalId(args, "vendorId") ?? throw new ProtocolException(ErrorCodes.BadRequest, "Missing 'vendorId'."),
        OptionalId(args, "productId") ?? throw new ProtocolException(ErrorCodes.BadRequest, "Missing 'productId'."),
        OptionalId(args, "usagePage"),
        OptionalString(args, "serial"));

    /// <summary>Ids travel as hex strings; an integer number is converted to its hex rendering.</summary>
    private static string? OptionalId(JsonObject args, string key) =>
        args[key] is JsonValue v && v.TryGetValue(out int i) ? i.ToString("x", CultureInfo.InvariantCulture) : OptionalString(args, key);

    /// <summary>
    /// Integers are taken as they are and other numbers are truncated toward zero, so 2.9 becomes
    /// 2. Absent or null gives null, and anything else throws BadRequest.
    /// </summary>
    private static int? OptionalInt(JsonObject args, string key) => args[key] is JsonValue v && v.TryGetValue(out int i)
        ? i
        : args[key] is JsonValue d && d.TryGetValue(out double f)
            ? (int)f
            : args[key] is null ? null : throw new ProtocolException(ErrorCodes.BadRequest, $"'{key}' must be a number.");

    /// <summary>
    /// Uses the protocol's serializer options so replies follow the same naming as the parsed
    /// requests.
    /// </summary>
    private static JsonNode? ToJson<T>(T value) => JsonSerializer.SerializeToNode(value, ProtocolJson.Options);

    /// <summary>
    /// Every table entry runs through this signature: the calling session, its non-null arguments,
    /// and the request's cancellation token.
    /// </summary>
    private delegate Task<JsonNode?> Handler(ClientSession session, JsonObject args, CancellationToken ct);

    /// <summary>A method's two halves, kept together: how it's described in the card (<see cref="Describe"/>) and how it runs.</summary>
    private sealed record Method(Func<JsonObject, string> Describe, Handler Run);
}
