/*
 * Gathers agent state into one zip for support. ExportAsync runs on a thread-pool thread and
 * writes a JSON summary first, then copies config, history and recent log files under fixed entry
 * names. BuildSummary queries the injected services live: listener, policy, certificate store, CRL
 * fetcher and printer backend. AddFile skips any source file that does not exist, so the archive
 * holds only what was found on disk.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;
using RalmeRex.Host.Security;
using RalmeRex.Host.Server;
using RalmeRex.Windows;

namespace RalmeRex.Host.Diagnostics;

/// <summary>
/// Builds a support zip: summary + policy + printer settings + history + recent logs.
/// </summary>
public sealed class DiagnosticsExporter
{
    private readonly AgentPaths _paths;
    private readonly PolicyHolder _policy;
    private readonly WindowsPrintBackend _backend;
    private readonly PrintService _printing;
    private readonly JsonPrinterSettingsStore _printerSettings;
    private readonly CrlFetcher _crls;
    private readonly AgentServer _server;
    private readonly ListenerSupervisor _supervisor;

    public DiagnosticsExporter(AgentPaths paths, PolicyHolder policy, WindowsPrintBackend backend,
        PrintService printing, JsonPrinterSettingsStore printerSettings, CrlFetcher crls,
        AgentServer server, ListenerSupervisor supervisor)
    {
        _paths = paths;
        _policy = policy;
        _backend = backend;
        _printing = printing;
        _printerSettings = printerSettings;
        _crls = crls;
        _server = server;
        _supervisor = supervisor;
    }

    /// <summary>
    /// Task.Run keeps the synchronous zip and file I/O off the caller's thread; any exception
    /// surfaces through the returned task.
    /// </summary>
    public Task ExportAsync(string zipPath) => Task.Run(() =>
    {
        // ZipArchiveMode.Create opens the target with FileMode.CreateNew, so an existing file
        // would make ZipFile.Open throw; deleting it first lets a repeat export overwrite the old
        // archive.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // In Create mode only one entry may be open at a time, so WriteText and AddFile each close
        // their entry before returning.
        WriteText(zip, "summary.json", BuildSummary().ToJsonString(Indented));

        AddFile(zip, _paths.PolicyFile, "config/policy.json");
        AddFile(zip, _paths.MachinePrintersFile, "config/printers.machine.json");
        AddFile(zip, _paths.UserPrintersFile, "config/printers.user.json");
        AddFile(zip, _paths.HistoryFile, "history/history.jsonl");
        // This picks up the rotated history file next to the live one, e.g. history.jsonl maps to
        // history.1.jsonl; if it is absent, nothing is added.
        AddFile(zip, Path.ChangeExtension(_paths.HistoryFile, ".1.jsonl"), "history/history.1.jsonl");

        // Only the last week of logs.
        foreach (var log in Directory.EnumerateFiles(_paths.LogsDir, "divergence-*.log")
                     .Where(f => File.GetLastWriteTime(f) > DateTime.Now.AddDays(-7)))
        {
            // Only the file name is kept, so every log lands flat under logs/ regardless of where
            // LogsDir is.
            AddFile(zip, log, "logs/" + Path.GetFileName(log));
        }
    });

    private JsonObject BuildSummary()
    {
        var now = DateTimeOffset.UtcNow;
        var store = _policy.Store;

        var printers = new JsonArray();
        try
        {
            // A failure in ListPrinters or in building any entry ends the loop; entries already
            // added stay, and the catch below appends an error object after them.
            foreach (var p in _backend.ListPrinters())
            {
                JsonNode? status;
                try
                {
                    status = JsonSerializer.SerializeToNode(_backend.GetStatus(p.Name), ProtocolJson.Options);
                }
                catch (Exception ex)
                {
                    // A failing status query is stored as its message string, so that printer
                    // still gets an entry with its other fields.
                    status = ex.Message;
                }

                printers.Add(new JsonObject
                {
                    ["name"] = p.Name,
                    ["driver"] = p.Driver,
                    ["port"] = p.Port,
                    ["default"] = p.IsDefault,
                    ["profile"] = JsonSerializer.SerializeToNode(_printing.ProfileFor(p), ProtocolJson.Options),
                    ["settings"] = JsonSerializer.SerializeToNode(_printerSettings.Get(p.Name), ProtocolJson.Options),
                    ["status"] = status,
                });
            }
        }
        catch (Exception ex)
        {
            printers.Add(new JsonObject { ["error"] = ex.Message });
        }

        // WebView2 runtime version; null if the runtime is absent.
        string? webView2Version;
        try
        {
            webView2Version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            webView2Version = null;
        }

        // The summary takes one pass over live state, so values may come from slightly different
        // moments; "session" holds the process id.
        return new JsonObject
        {
            ["generated"] = now.ToString("O"),
            ["agent"] = ProtocolInfo.AgentVersion,
            ["protocol"] = ProtocolInfo.ProtocolVersion,
            ["os"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            ["dotnet"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            ["webView2"] = webView2Version,
            ["machine"] = Environment.MachineName,
            ["session"] = Environment.ProcessId,
            ["listener"] = new JsonObject
            {
                ["state"] = _supervisor.Describe(),
                ["ws"] = _server.InsecurePort,
                ["wss"] = _server.SecurePort,
                ["pages"] = _server.Sessions.Count,
            },
            ["policyFile"] = File.Exists(_paths.PolicyFile) ? _paths.PolicyFile : "(defaults)",
            ["policy"] = JsonSerializer.SerializeToNode(_policy.Policy, TrustPolicy.SerializerOptions),
            ["trust"] = new JsonObject
            {
                ["roots"] = new JsonArray(store.Roots.Select(Describe).ToArray()),
                ["intermediates"] = new JsonArray(store.Intermediates.Select(Describe).ToArray()),
                ["crls"] = new JsonArray(store.RevocationLists.Select(c => new JsonObject
                {
                    ["issuer"] = c.Issuer.Name,
                    ["thisUpdate"] = c.ThisUpdate.ToString("O"),
                    ["nextUpdate"] = c.NextUpdate?.ToString("O"),
                    ["stale"] = c.NextUpdate < now,
                    ["revoked"] = c.RevokedSerials.Count,
                }).ToArray()),
                ["crlFetch"] = new JsonObject
                {
                    ["lastSuccess"] = _crls.LastSuccess?.ToString("O"),
                    ["lastError"] = _crls.LastError,
                },
                ["loadErrors"] = new JsonArray(store.LoadErrors.Select(e => (JsonNode?)e).ToArray()),
            },
            ["aliases"] = JsonSerializer.SerializeToNode(_printerSettings.Aliases(), ProtocolJson.Options),
            ["printers"] = printers,
        };
    }

    private static JsonNode Describe(System.Security.Cryptography.X509Certificates.X509Certificate2 c) => new JsonObject
    {
        ["subject"] = c.Subject,
        ["sha256"] = PemUtil.Sha256Fingerprint(c),
        ["notAfter"] = c.NotAfter.ToUniversalTime().ToString("O"),
    };

    private static void WriteText(ZipArchive zip, string entry, string text)
    {
        var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
        // Disposing the writer flushes the text and closes the entry stream, which must happen
        // before the next entry is created.
        using var writer = new StreamWriter(e.Open());
        writer.Write(text);
    }

    private static void AddFile(ZipArchive zip, string path, string entry)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // FileShare.ReadWrite and FileShare.Delete let the file be read while another writer, such
        // as the logger, still holds it open or rotates it.
        using var src = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var dst = zip.CreateEntry(entry, CompressionLevel.Optimal).Open();
        src.CopyTo(dst);
    }

    /// <summary>
    /// The copy constructor clones the protocol serializer settings and adds indentation only for
    /// the human-read summary, leaving ProtocolJson.Options unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(ProtocolJson.Options) { WriteIndented = true };
}
