using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using RalmeRex.Core.Protocol;
using RalmeRex.Tests.Host;

namespace RalmeRex.Tests.EndToEnd;

/// <summary>
/// Runs after the parallel collections, so the Host tests' in-process agent on the same ports is
/// gone before this one starts, and this one is gone before the run ends.
/// </summary>
[CollectionDefinition("wine", DisableParallelization = true)]
public sealed class WineCollection : ICollectionFixture<WineAgentFixture>;

/// <summary>
/// A test of the program under Wine. It runs where scripts/wine-env.sh can make the machine ready:
/// on Linux, with Wine installed or as root (which installs it, as CI does); elsewhere it is skipped.
/// </summary>
public sealed class WineFactAttribute : FactAttribute
{
    public static readonly bool CanRun = OperatingSystem.IsLinux() && (Environment.IsPrivilegedProcess || File.Exists("/usr/bin/wine"));

    public WineFactAttribute()
    {
        if (!CanRun) Skip = "Wine is missing and installing it needs root: run scripts/wine-env.sh's wine_env_setup as root first.";
    }
}

/// <summary>
/// RalmeRex.exe published and started once under Wine as start.sh does (scripts/wine-env.sh), in
/// the tray, with a policy that lets <see cref="Origin"/> print unsigned; CUPS's raw queue "Label"
/// is the default printer and appends what it receives to <see cref="LabelOut"/>.
/// </summary>
public sealed class WineAgentFixture : IAsyncLifetime
{
    public const string Origin = "https://shop.example";

    private readonly string _root = Directory.CreateTempSubdirectory("ralmerex-e2e-").FullName;
    private readonly StringBuilder _output = new();
    private Process? _agent;
    private string _prefix = "";
    public string LabelOut { get; private set; } = "";
    public int Port { get; private set; }

    /// <summary>%LOCALAPPDATA%\RalmeRex\history.jsonl inside the prefix (AgentPaths.HistoryFile).</summary>
    private string HistoryFile => Path.Combine(_prefix, "drive_c", "users", Environment.UserName, "AppData", "Local", "RalmeRex", "history.jsonl");

    public async Task InitializeAsync()
    {
        if (!WineFactAttribute.CanRun) return;
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "scripts", "wine-env.sh"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'))!;

        using var setup = Bash(repo, """source scripts/wine-env.sh && wine_env_setup && wine_env_publish && printf '%s\n' "$WINEPREFIX" "$LABEL_OUT" """);
        var said = setup.StandardOutput.ReadToEndAsync();
        var errors = await setup.StandardError.ReadToEndAsync();
        await setup.WaitForExitAsync();
        Assert.True(setup.ExitCode == 0, "wine-env setup failed:\n" + errors);
        var lines = (await said).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        (_prefix, LabelOut) = (lines[^2], lines[^1]);

        var policy = Path.Combine(_root, "policy.json");
        File.WriteAllText(policy, new JsonObject { ["mode"] = "Strict", ["allowedUnsignedOrigins"] = new JsonArray(Origin) }.ToJsonString());
        // Wine's drive Z: is the Linux root.
        _agent = Bash(repo, """source scripts/wine-env.sh && wine_env_run --tray --policy "$1" """, "Z:" + policy.Replace('/', '\\'));
        _agent.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _agent.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _agent.BeginOutputReadLine();
        _agent.BeginErrorReadLine();
        Port = await BannerPortAsync();
    }

    private static Process Bash(string repo, string script, params string[] args)
    {
        var start = new ProcessStartInfo("bash") { WorkingDirectory = repo, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in (string[])["-c", script, "bash", .. args]) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    /// <summary>The first of the agent's ports whose banner names RalmeRex, within two minutes.</summary>
    private async Task<int> BannerPortAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var deadline = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < deadline && !_agent!.HasExited; await Task.Delay(500))
        {
            foreach (var port in ProtocolInfo.InsecurePorts)
            {
                try
                {
                    if ((string?)JsonNode.Parse(await http.GetStringAsync($"http://localhost:{port}/"))?["name"] == "RalmeRex") return port;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
            }
        }
        lock (_output) throw new InvalidOperationException("RalmeRex.exe did not answer under Wine:\n" + _output);
    }

    public Task<AgentClient> ConnectAsync() => AgentClient.ConnectAsync(Port, Origin);

    public long LabelLength => Length(LabelOut);
    public long HistoryLength => Length(HistoryFile);

    /// <summary>
    /// Waits until what the label printer received after <paramref name="from"/> holds
    /// <paramref name="expected"/>, and returns all of it (the file is shared with other jobs).
    /// </summary>
    public async Task<byte[]> LabelReceivesAsync(long from, string expected)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(250))
        {
            var received = ReadFrom(LabelOut, from);
            if (received.AsSpan().IndexOf(Encoding.ASCII.GetBytes(expected)) >= 0) return received;
            Assert.True(DateTime.UtcNow < deadline, $"\"{expected}\" did not reach the label printer; it got {received.Length} bytes");
        }
    }

    /// <summary>The job records the agent filed after <paramref name="from"/>.</summary>
    public List<JsonNode> HistorySince(long from) =>
        Encoding.UTF8.GetString(ReadFrom(HistoryFile, from)).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToList();

    private static long Length(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private static byte[] ReadFrom(string path, long from)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        file.Position = from;
        using var rest = new MemoryStream();
        file.CopyTo(rest);
        return rest.ToArray();
    }

    public async Task DisposeAsync()
    {
        if (_agent is not null)
        {
            // Ends every Wine process of this prefix, RalmeRex.exe among them; xvfb-run then ends too.
            using (var kill = Process.Start(new ProcessStartInfo("wineserver", "-k") { Environment = { ["WINEPREFIX"] = _prefix } })!)
                await kill.WaitForExitAsync();
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try { await _agent.WaitForExitAsync(wait.Token); }
            catch (OperationCanceledException) { _agent.Kill(entireProcessTree: true); }
            _agent.Dispose();
        }
        Directory.Delete(_root, true);
    }
}
