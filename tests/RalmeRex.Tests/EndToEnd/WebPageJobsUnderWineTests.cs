/*
 * Drives the agent running under Wine through a page connection, then checks what reaches the
 * label printer's output file and what the agent writes to its job history. Both files keep
 * growing across tests that share one fixture. Each test therefore records their lengths before
 * acting and reads only the bytes added after that offset. Job wraps one data item with a printer
 * and job name into a print request. Pdf builds a one-page document with correct cross-reference
 * offsets for the pixel path.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace RalmeRex.Tests.EndToEnd;

/// <summary>
/// The web-page print jobs against RalmeRex.exe under Wine: its spooler, GDI and PDFium paths, with
/// Wine's spooler and CUPS delivering to the stand-in label printer.
/// </summary>
[Collection("wine")]
public sealed class WebPageJobsUnderWineTests(WineAgentFixture agent)
{
    /// <summary>An 8x8 black square, 8-bit grey.</summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAAAAADhZOFXAAAADElEQVR42mNgoA4AAABIAAEQRe/SAAAAAElFTkSuQmCC";

    [WineFact]
    public async Task PrinterCallsNameTheLabelQueueAndAnswerForIt()
    {
        await using var page = await agent.ConnectAsync();
        Assert.Contains("Label", (await page.CallAsync("printers.find"))!.AsArray().Select(n => (string?)n));
        Assert.Equal("Label", (string?)await page.CallAsync("printers.getDefault"));
        // The lookup is made with lowercase "label", and the test expects the reply to carry the
        // queue's own spelling, "Label".
        var details = await page.CallAsync("printers.details", new() { ["name"] = "label" });
        Assert.Equal("Label", (string?)details!["name"]);
        Assert.True((bool?)details["isDefault"]);
        var status = await page.CallAsync("printers.getStatus", new() { ["name"] = "Label" });
        Assert.Equal("Label", (string?)status!["name"]);
        Assert.NotNull(status["jobs"]);
    }

    [WineFact]
    public async Task RawZplArrivesByteForByteAndAPngAsRawGraphicsArrivesAsAZplGraphic()
    {
        await using var page = await agent.ConnectAsync();
        var history = agent.HistoryLength;
        // A fresh GUID makes this ZPL unique, so LabelReceivesAsync cannot match bytes left by an
        // earlier job in the shared output file.
        var zpl = $"^XA^FO20,20^FD{Guid.NewGuid():N}^FS^XZ";
        var from = agent.LabelLength;
        Assert.Equal("raw", (string?)(await page.CallAsync("print", Job(new() { ["data"] = zpl })))!["mode"]);
        await agent.LabelReceivesAsync(from, zpl);

        from = agent.LabelLength;
        var image = await page.CallAsync("print", Job(new()
        {
            ["format"] = "image", ["flavor"] = "base64", ["data"] = Png,
            // A queue named Label is an unbranded label printer whose language Guess can't tell.
            ["options"] = new JsonObject { ["language"] = "zpl" },
        }));
        Assert.Equal("zpl", (string?)image!["language"]);
        // Waits for the graphic-field command rather than the whole job, because the converted
        // image's bytes are not known in advance.
        var received = Encoding.ASCII.GetString(await agent.LabelReceivesAsync(from, "^GFA"));
        // (?s) lets .* cross newlines. The job must open with ^XA and contain a ^GFA field with
        // three numeric parameters followed by the :Z64: data marker.
        Assert.Matches(@"(?s)\^XA.*\^GFA,\d+,\d+,\d+,:Z64:", received);

        // Each history record reads "mode status language". The image is filed exactly like the
        // plain ZPL job, as raw and spooled in zpl.
        Assert.Equal(["raw spooled zpl", "raw spooled zpl"], agent.HistorySince(history).Select(r => $"{r["mode"]} {r["status"]} {r["language"]}"));
    }

    [WineFact]
    public async Task APngAndAPdfPrintedAsPixelArriveAsPostScriptFromWinesDriver()
    {
        await using var page = await agent.ConnectAsync();
        var history = agent.HistoryLength;
        foreach (var (format, data) in new[] { ("image", Png), ("pdf", Convert.ToBase64String(Pdf())) })
        {
            // The GUID-bearing job name is what the test waits for in the delivered bytes, so it
            // marks this job's output among earlier jobs.
            var name = $"e2e {format} {Guid.NewGuid():N}";
            var from = agent.LabelLength;
            var outcome = await page.CallAsync("print", Job(new() { ["type"] = "pixel", ["format"] = format, ["flavor"] = "base64", ["data"] = data }, name));
            Assert.Equal(1, (int?)outcome!["pages"]);
            var received = Encoding.ASCII.GetString(await agent.LabelReceivesAsync(from, name));
            Assert.Contains("%!PS", received);
        }
        Assert.Equal(["pixel spooled", "pixel spooled"], agent.HistorySince(history).Select(r => $"{r["mode"]} {r["status"]}"));
    }

    [WineFact]
    public async Task AnUnknownPrinterIsNotFoundAndHtmlIsUnsupportedWithoutTheWebView2Runtime()
    {
        await using var page = await agent.ConnectAsync();
        var history = agent.HistoryLength;
        Assert.Equal("printer_not_found", await page.ErrorAsync("print", Job(new() { ["data"] = "^XA^XZ" }, printer: "No such printer")));
        Assert.Equal("unsupported", await page.ErrorAsync("print", Job(new() { ["type"] = "pixel", ["format"] = "html", ["data"] = "<p>Hi</p>" })));
        // Rejected jobs are still filed in history, each with its errorCode.
        Assert.Equal(["printer_not_found", "unsupported"], agent.HistorySince(history).Select(r => (string?)r["errorCode"]));
    }

    /// <summary>
    /// When no job name is given, jobName is sent as JSON null.
    /// </summary>
    private static JsonObject Job(JsonObject item, string? jobName = null, string printer = "Label") => new()
    {
        ["printer"] = new JsonObject { ["name"] = printer },
        ["options"] = new JsonObject { ["jobName"] = jobName },
        ["data"] = new JsonArray(item),
    };

    /// <summary>One 2x1 in page with a filled box, its xref offsets counted.</summary>
    private static byte[] Pdf()
    {
        // In PDF units of 1/72 inch this fills a 1 by 0.5 inch box at the corner. MediaBox 144 by
        // 72 makes the page 2 by 1 inches.
        const string content = "0 0 72 36 re f\n";
        string[] objects = ["<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 144 72]/Contents 4 0 R>>", $"<</Length {content.Length}>>stream\n{content}endstream"];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var xref = new StringBuilder();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each xref entry is the offset of its object, so it is taken before the object is
            // appended. The string is all ASCII, so Length equals the byte count. Each entry is 10
            // digits plus " 00000 n \n", 20 bytes in all.
            xref.Append($"{pdf.Length:D10} 00000 n \n");
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var start = pdf.Length;
        // Size and the xref count are objects+1 because entry 0 is the free-list head: 4 objects
        // give "0 5". startxref points to the "xref" keyword at start.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n{xref}trailer\n<</Size {objects.Length + 1}/Root 1 0 R>>\nstartxref\n{start}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
