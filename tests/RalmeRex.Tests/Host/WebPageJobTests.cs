/*
 * Drives the agent end to end as a browser page would. Each test opens WebSocket connections
 * through the shared agent fixture, authorizes scopes with a grant signed for the fixture's leaf
 * certificate, then calls named jobs and checks the replies, error codes and pushed events. The
 * fixture's printer listener, print backend, HID report channel and NFC watcher let a test feed
 * input and inspect what the agent did. All tests in the collection share one agent, so a test
 * that changes policy or backend jobs restores them in a finally block.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using RalmeRex.Core.Security;

namespace RalmeRex.Tests.Host;

/// <summary>One test per job a web page asks of the agent, over a real WebSocket to the agent.</summary>
[Collection("agent")]
public sealed class WebPageJobTests(AgentFixture agent)
{
    /// <summary>
    /// Copies every scope into an array so that one AuthorizeAsync call can request all of them, as
    /// the alias test needs both alias and print jobs.
    /// </summary>
    private static readonly string[] AllScopes = [.. Scopes.All];

    [Fact]
    public async Task BannerAndVersionAnswerAndTheGateRefusesStaleReplayedBlockedAndForeign()
    {
        using var http = new HttpClient();
        // The plain HTTP root answers with a JSON banner that carries the agent name and protocol
        // number.
        var banner = JsonNode.Parse(await http.GetStringAsync($"http://localhost:{agent.Port}/"))!;
        Assert.Equal("RalmeRex", (string?)banner["name"]);
        Assert.Equal(2, (int?)banner["protocol"]);

        // Connects by IP but sends a foreign Host header, as a rebinding page would; the agent
        // answers 421 Misdirected Request instead of the banner.
        using var foreign = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{agent.Port}/") { Headers = { Host = "rebind.example" } };
        Assert.Equal(HttpStatusCode.MisdirectedRequest, (await http.SendAsync(foreign)).StatusCode);

        await using var page = await agent.ConnectAsync();
        var version = await page.CallAsync("getVersion");
        Assert.Equal(2, (int?)version!["protocol"]);
        Assert.False((bool?)version["secure"]);
        // A request stamped five minutes in the past gets the error code expired.
        Assert.Equal("expired", await page.ErrorAsync("getVersion", timestamp: DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeMilliseconds()));
        // ErrorAsync returns null when the call succeeds: the first use of nonce n-1 passes and
        // the second use on the same socket is refused as replay, so these two lines must stay in
        // this order.
        Assert.Null(await page.ErrorAsync("getVersion", nonce: "n-1"));
        Assert.Equal("replay", await page.ErrorAsync("getVersion", nonce: "n-1"));

        // An origin that is not allowed is rejected at the WebSocket handshake with HTTP 403,
        // which surfaces as a WebSocketException whose message carries the status.
        var blocked = await Assert.ThrowsAsync<WebSocketException>(() => AgentClient.ConnectAsync(agent.Port, "https://evil.example"));
        Assert.Contains("403", blocked.Message);
    }

    [Fact]
    public async Task SessionOpensTrustedOnlyForTheTrustFoldersCaAndAuthorizesOnlyAnIntactGrant()
    {
        await using var stranger = await agent.ConnectAsync();
        var untrusted = await stranger.OpenAsync(agent.Stranger);
        Assert.False((bool?)untrusted["trusted"]);
        Assert.Equal("untrusted", (string?)untrusted["status"]);

        await using var page = await agent.ConnectAsync();
        var open = await page.OpenAsync(agent.Leaf);
        // The agent's message is the assertion text, so a failed trust check shows its reason.
        Assert.True((bool?)open["trusted"], (string?)open["message"]);
        Assert.Equal("Shop", (string?)open["certificate"]!["commonName"]);
        Assert.Equal("strict", (string?)open["mode"]);

        // The grant is signed over this session's challenge and covers only the print scope.
        var (grant, signature) = AgentClient.Grant(agent.Leaf, (string)open["challenge"]!, Scopes.Print);
        // Swapping the scope text after signing breaks the signature, so the agent answers
        // invalid_grant and does not grant the HID scope.
        var tampered = grant.Replace("\"print\"", "\"devices.hid\"");
        Assert.Equal("invalid_grant", await page.ErrorAsync("session.authorize", new() { ["grant"] = tampered, ["signature"] = signature, ["algorithm"] = "SHA256" }));

        // The untouched grant on the same session yields exactly the print scope, the subject
        // named in the grant and an expiry still in the future.
        var granted = await page.CallAsync("session.authorize", new() { ["grant"] = grant, ["signature"] = signature, ["algorithm"] = "SHA256" });
        Assert.Equal(new[] { "print" }, granted!["scopes"]!.AsArray().Select(s => (string)s!));
        Assert.Equal("clerk@shop", (string?)granted["subject"]);
        Assert.True(DateTimeOffset.Parse((string)granted["expires"]!) > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task PrintToANetworkPrinterArrivesByteForByteAndStrictModeRefusesWithoutAGrant()
    {
        // The network printer is a TCP listener on a port the fixture chose, and the job addresses
        // it by host and port.
        var port = ((IPEndPoint)agent.NetworkPrinter.LocalEndpoint).Port;
        var job = new JsonObject
        {
            ["printer"] = new JsonObject { ["host"] = "127.0.0.1", ["port"] = port },
            ["data"] = new JsonArray(new JsonObject { ["type"] = "raw", ["format"] = "command", ["flavor"] = "plain", ["data"] = "^XA^FO20,20^FDHello^FS^XZ" }),
        };

        await using var anonymous = await agent.ConnectAsync();
        // A socket that has not authorized is refused print with not_allowed. A JsonNode can
        // belong to only one parent, so each call gets its own deep copy of the job.
        Assert.Equal("not_allowed", await anonymous.ErrorAsync("print", job.DeepClone().AsObject()));

        await using var page = await agent.ConnectAsync();
        await page.AuthorizeAsync(agent.Leaf, Scopes.Print);
        // Accepting starts before the print call, so the listener is already waiting when the
        // agent connects. The task finishes once the agent closes its side.
        var received = ReceiveAsync();
        var outcome = await page.CallAsync("print", job.DeepClone().AsObject());
        Assert.Equal("raw-tcp", (string?)outcome!["mode"]);
        Assert.Equal("^XA^FO20,20^FDHello^FS^XZ", Encoding.ASCII.GetString(await received));

        // A printer that resets the connection once it has the job has printed it; one that
        // resets it while the job is being written has not.
        received = ReceiveAsync(reset: true);
        Assert.Equal("raw-tcp", (string?)(await page.CallAsync("print", job.DeepClone().AsObject()))!["mode"]);
        Assert.Equal("^XA^FO20,20^FDHello^FS^XZ", Encoding.ASCII.GetString(await received));
        // A 32 MiB payload (32 << 20 = 33,554,432 characters) keeps the agent writing long after
        // the printer resets following its first byte.
        job["data"]![0]!["data"] = new string('A', 32 << 20);
        // Started before the call so that the reset races the write; this last job is sent without
        // a copy because nothing reuses it.
        var refused = ResetMidJobAsync();
        Assert.Equal("print_failed", await page.ErrorAsync("print", job));
        // Awaited after the error check so that an accept or read failure in the helper still
        // fails the test.
        await refused;

        // Accepts one connection and reads to end of stream. With reset set, it then closes with a
        // zero timeout, which aborts with a TCP reset instead of a normal close.
        async Task<byte[]> ReceiveAsync(bool reset = false)
        {
            using var printer = await agent.NetworkPrinter.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await printer.GetStream().CopyToAsync(bytes);
            if (reset) printer.Client.Close(0);
            return bytes.ToArray();
        }

        // Reads exactly one byte, so the agent has begun writing, then resets while the rest of
        // the job is still unsent.
        async Task ResetMidJobAsync()
        {
            using var printer = await agent.NetworkPrinter.AcceptTcpClientAsync();
            await printer.GetStream().ReadExactlyAsync(new byte[1]);
            printer.Client.Close(0);
        }
    }

    [Fact]
    public async Task AnAliasIsAssignedListedAndPrintedToUnlessThePolicyLocksUserSettings()
    {
        await using var page = await agent.ConnectAsync();
        await page.AuthorizeAsync(agent.Leaf, AllScopes);
        // setAlias answers with the whole alias map, which is checked here and again through
        // printers.aliases.
        var aliases = await page.CallAsync("printers.setAlias", new() { ["alias"] = "shipping", ["name"] = AgentFixture.Printer });
        Assert.Equal(AgentFixture.Printer, (string?)aliases!["shipping"]);
        Assert.Equal(AgentFixture.Printer, (string?)(await page.CallAsync("printers.aliases"))!["shipping"]);

        // The job names only the alias and leaves out type, format and flavor. The backend's sent
        // list shows that the bytes reached the mapped printer unchanged.
        await page.CallAsync("print", new()
        {
            ["printer"] = new JsonObject { ["alias"] = "shipping" },
            ["data"] = new JsonArray(new JsonObject { ["data"] = "^XA^FDalias^FS^XZ" }),
        });
        Assert.Contains(agent.Backend.Sent, j => j.Printer == AgentFixture.Printer && Encoding.ASCII.GetString(j.Data) == "^XA^FDalias^FS^XZ");

        // The policy is shared fixture state, so the finally block restores it even when the
        // assertion fails.
        await agent.SetPolicyAsync("lockUserSettings", true);
        try
        {
            // With lockUserSettings on, the same authorized socket is refused a new alias.
            Assert.Equal("not_allowed", await page.ErrorAsync("printers.setAlias", new() { ["alias"] = "returns", ["name"] = AgentFixture.Printer }));
        }
        finally { await agent.SetPolicyAsync("lockUserSettings", false); }
    }

    [Fact]
    public async Task AHidScaleIsListedClaimedStreamedAndReleasedWhenItsSocketCloses()
    {
        var scale = new JsonObject { ["vendorId"] = "0922", ["productId"] = "8003" };
        // The second socket is authorized before the first one claims the device, so it can
        // observe device_busy and later claim the device itself.
        await using var other = await agent.ConnectAsync();
        await other.AuthorizeAsync(agent.Leaf, Scopes.DevicesHid);

        await using (var page = await agent.ConnectAsync())
        {
            await page.AuthorizeAsync(agent.Leaf, Scopes.DevicesHid, Scopes.DevicesList);
            Assert.Equal("8003", (string?)(await page.CallAsync("hid.listDevices"))![0]!["productId"]);
            Assert.Equal("Scale", (string?)(await page.CallAsync("devices.list"))!["hid"]![0]!["product"]);
            await page.CallAsync("hid.claimDevice", scale.DeepClone().AsObject());
            Assert.Equal("device_busy", await other.ErrorAsync("hid.claimDevice", scale.DeepClone().AsObject()));

            // A responseSize of 3 trims each report to its first three bytes, so the five-byte
            // report 03 02 0b ff 10 arrives as 03, 02, 0b.
            await page.CallAsync("hid.openStream", new() { ["vendorId"] = "0922", ["productId"] = "8003", ["responseSize"] = 3, ["interval"] = 20 });
            await agent.Hid.Reports.Writer.WriteAsync([0x03, 0x02, 0x0b, 0xff, 0x10]);
            var data = await page.EventAsync("hid.data");
            Assert.Equal(new[] { "03", "02", "0b" }, data["output"]!.AsArray().Select(b => (string)b!));
        }

        // Closing the socket released the claim and stopped the stream.
        for (var i = 0; i < 50 && (agent.Devices.Claims().Count > 0 || agent.Hid.OpenStreams > 0); i++) await Task.Delay(100);
        // The poll above waits up to 50 × 100 ms = 5 s for the claim and stream counts to reach
        // zero, because the test does not assume that release has finished when DisposeAsync
        // returns.
        Assert.Equal(0, agent.Hid.OpenStreams);
        // The other socket can now claim the scale, which shows that the first claim was released.
        Assert.Equal("0922", (string?)(await other.CallAsync("hid.claimDevice", scale))!["vendorId"]);
        await other.CallAsync("hid.releaseDevice", scale.DeepClone().AsObject());
    }

    [Fact]
    public async Task NfcReadersAreListedCardsPushedAndTheWatchStopsWhenTheSocketCloses()
    {
        await using (var page = await agent.ConnectAsync())
        {
            await page.AuthorizeAsync(agent.Leaf, Scopes.DevicesNfc);
            Assert.Equal("ACS ACR122U 0", (string?)(await page.CallAsync("nfc.listReaders"))![0]!["name"]);
            await page.CallAsync("nfc.startListening");
            // Waits up to ten seconds for startListening to start the fixture's NFC watch, whose
            // observer is then used to present a card.
            var observer = await agent.Nfc.Watching.Task.WaitAsync(TimeSpan.FromSeconds(10));
            observer.CardPresented("ACS ACR122U 0", "04A1B2C3D4E5F6");
            var card = await page.EventAsync("nfc.card");
            Assert.Equal("04A1B2C3D4E5F6", (string?)card["uid"]);
        }
        // Disposing the page socket must end the watch: Stopped completes, and no NFC listener
        // remains registered.
        await agent.Nfc.Stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, agent.Devices.NfcListenerCount);
    }

    [Fact]
    public async Task ListeningPushesPrinterStatusAndJobChangesUntilTheJobLeaves()
    {
        await using var page = await agent.ConnectAsync();
        await page.AuthorizeAsync(agent.Leaf, Scopes.PrintersRead);
        // startListening answers with the names it now watches, and the first pushed
        // printer.status reports the printer online.
        var watched = await page.CallAsync("printers.startListening", new() { ["names"] = new JsonArray(AgentFixture.Printer) });
        Assert.Equal(AgentFixture.Printer, (string?)watched![0]);
        Assert.True((bool?)(await page.EventAsync("printer.status"))["online"]);

        // Putting job 7 in the backend's list makes the agent push a job.status for it, and the
        // finally block empties the list again for the other tests.
        agent.Backend.Jobs = [new(7, AgentFixture.Printer, "label", ["printing"], 0, 1, false, false)];
        try
        {
            Assert.Equal(7, (int?)(await page.EventAsync("job.status"))["jobId"]);
        }
        finally { agent.Backend.Jobs = []; }
        // Once the job leaves the list, the next job.status carries only the removed flag with
        // done set to true.
        var gone = await page.EventAsync("job.status");
        Assert.Equal(new[] { "removed" }, gone["flags"]!.AsArray().Select(f => (string)f!));
        Assert.True((bool?)gone["done"]);
        await page.CallAsync("printers.stopListening");
    }
}
