/*
 * Tests the print service end to end with in-memory doubles. A fake backend records raw bytes and
 * pixel pages and also serves as the raw network transport, and a fake renderer stands in for PDF
 * and image decoding. Printer aliases come from a JSON settings file written into a temporary
 * directory. Cases cover alias resolution and waiting on job status, writing to a file, the error
 * code for each refused target, page ranges on a pixel job, and encoding an image in the target
 * printer's language.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using RalmeRex.Core.Imaging;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;

namespace RalmeRex.Tests.Core;

public sealed class PrintServiceTests : IDisposable
{
    private const string Label = "^XA^FO20,20^FDHello^FS^XZ";
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temp directory and disposes
    /// it through IDisposable.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private PrintService Service(IPrintBackend backend, IRawNetworkTransport? network = null, string? printersJson = null)
    {
        // The machine file is written only when JSON is given; otherwise the store points at a
        // missing machine file and a user file that is never created.
        var machine = _dir.File("printers.json");
        if (printersJson is not null) File.WriteAllText(machine, printersJson);
        // Without a network argument, a separate FakeBackend takes the transport role, so TCP
        // sends would not show in the backend under test.
        return new PrintService(backend, new FakeRenderer(), network ?? new FakeBackend(), new DataLoader(new HttpClient()),
            NullLogger<PrintService>.Instance, new JsonPrinterSettingsStore(machine, _dir.File("user.json")));
    }

    /// <summary>
    /// One item with no format or flavor set; the tests expect the label text to reach the printer
    /// as its UTF-8 bytes.
    /// </summary>
    private static PrintParams Zpl(PrinterTarget target) => new() { Printer = target, Data = [new PrintData { Data = Label }] };

    [Fact]
    public async Task AliasJobReachesTheSpoolerAndWaitReadsPaperOut()
    {
        var backend = new FakeBackend("ZDesigner GK420d");
        // The queued status is failed with a paper-out reason; waiting on job 7, the id the fake
        // spooler returns, reads it and reports paper_out.
        backend.Queue.Add(new JobStatusInfo(7, "ZDesigner GK420d", "", ["paper-out"], 0, 1, Done: false, Failed: true));
        var request = Zpl(new PrinterTarget { Alias = "shipping" });
        request.Options.WaitForCompletion = true;

        var outcome = await Service(backend, printersJson: """{"aliases":{"shipping":"ZDesigner GK420d"}}""")
            .PrintAsync(request, new TrustPolicy(), CancellationToken.None);

        Assert.Equal(Label, Encoding.UTF8.GetString(Assert.Single(backend.Raw)));
        // The outcome names the spooler printer the alias resolved to, not the alias itself.
        Assert.Equal(("ZDesigner GK420d", "raw", "zpl", "paper_out"), (outcome.Printer, outcome.Mode, outcome.Language, outcome.Status));
    }

    [Fact]
    public async Task PrintingToAFileWritesTheBytes()
    {
        var path = _dir.File("label.zpl");

        // Writing to a file requires AllowPrintToFile; the refused-target test leaves it off.
        var outcome = await Service(new FakeBackend()).PrintAsync(Zpl(new PrinterTarget { File = path }),
            new TrustPolicy { AllowPrintToFile = true }, CancellationToken.None);

        Assert.Equal(Encoding.UTF8.GetBytes(Label), File.ReadAllBytes(path));
        Assert.Equal(("raw-file", "written"), (outcome.Mode, outcome.Status));
    }

    [Theory]
    [InlineData("alias", "nobody", ErrorCodes.AliasUnassigned)]
    [InlineData("name", "Missing printer", ErrorCodes.PrinterNotFound)]
    [InlineData("host", "127.0.0.1", ErrorCodes.NotAllowed)]
    [InlineData("port", "127.0.0.1", ErrorCodes.NotAllowed)]
    [InlineData("file", "out.prn", ErrorCodes.NotAllowed)]
    public async Task RefusedTargetsGiveTheirCode(string kind, string value, string code)
    {
        // Any kind other than alias, name or file becomes a TCP target on port 9101.
        var target = kind switch
        {
            "alias" => new PrinterTarget { Alias = value },
            "name" => new PrinterTarget { Name = value },
            "file" => new PrinterTarget { File = _dir.File(value) },
            _ => new PrinterTarget { Host = value, Port = 9101 },
        };
        // Raw TCP is on for 9100 only, so "port" is refused for its port and "host" for the switch.
        var policy = new TrustPolicy { AllowRawTcp = kind == "port", RawTcpAllowedPorts = [9100] };
        var backend = new FakeBackend("ZDesigner GK420d");

        // The same fake acts as spooler and network transport, so any raw or TCP send would land
        // in Raw, which must stay empty.
        var error = await Assert.ThrowsAsync<ProtocolException>(() => Service(backend, backend).PrintAsync(Zpl(target), policy, CancellationToken.None));

        Assert.Equal(code, error.Code);
        Assert.Empty(backend.Raw);
        // In the file case the temp directory must hold no file at all, not even a partial one; no
        // printers.json is written in this test either.
        Assert.False(kind == "file" && Directory.EnumerateFiles(_dir.Path).Any());
    }

    [Fact]
    public async Task PageRangePicksTheNamedPages()
    {
        var backend = new FakeBackend("Office Laser");
        // "office" matches "Office Laser" by name. Ranges are one-based and open-ended: 2,4- over
        // five pages picks pages 2, 4 and 5, which reach the backend as indices 1, 3 and 4.
        var request = new PrintParams
        {
            Printer = new PrinterTarget { Name = "office" },
            Options = new PrintOptions { PageRanges = "2,4-" },
            // The fake renderer takes the first byte as the page count.
            Data = [new PrintData { Type = "pixel", Format = "pdf", Flavor = "hex", Data = "05" }],
        };

        var outcome = await Service(backend).PrintAsync(request, new TrustPolicy(), CancellationToken.None);

        Assert.Equal([1, 3, 4], backend.Pages!.Cast<FakePage>().Select(p => p.Index));
        // Pages counts the three selected pages, and the status comes from the pixel path.
        Assert.Equal(("pixel", 3, "spooled"), (outcome.Mode, outcome.Pages, outcome.Status));
    }

    [Fact]
    public async Task RawImageIsEncodedInThePrintersLanguageOrRefused()
    {
        var backend = new FakeBackend("ZDesigner GK420d", "SATO CL4NX");
        var request = new PrintParams { Printer = new PrinterTarget { Name = "ZDesigner" },
            Data = [new PrintData { Format = "image", Flavor = "hex", Data = "00" }] };

        await Service(backend).PrintAsync(request, new TrustPolicy(), CancellationToken.None);
        // "ZDesigner" on the first request matched ZDesigner GK420d by part of its name. SATO's
        // language has no graphic command, so the second request is refused as Unsupported, and
        // Raw keeps only the first job.
        request.Printer.Name = "SATO CL4NX";
        var error = await Assert.ThrowsAsync<ProtocolException>(() => Service(backend).PrintAsync(request, new TrustPolicy(), CancellationToken.None));

        // The 16 x 8 image's black left half trims to 8 dots: one byte per row, eight rows.
        Assert.StartsWith("^XA^PON^PW16^LL8^LH0,0^FO0,0^GFA,8,8,1,:Z64:", Encoding.ASCII.GetString(Assert.Single(backend.Raw)));
        Assert.Equal(ErrorCodes.Unsupported, error.Code);
    }

    /// <summary>
    /// Both raw paths append to Raw; GetDetails, GetStatus and ClearQueue throw because these tests
    /// never reach them.
    /// </summary>
    private sealed class FakeBackend(params string[] printers) : IPrintBackend, IRawNetworkTransport
    {
        public List<byte[]> Raw { get; } = [];
        public List<JobStatusInfo> Queue { get; } = [];
        public IReadOnlyList<IPageSource>? Pages { get; private set; }

        public IReadOnlyList<PrinterSummary> ListPrinters() =>
            printers.Select(n => new PrinterSummary(n, n, "USB001:", false, false, false)).ToList();
        public string GetDefaultPrinter() => printers[0];
        public PrinterDetails GetDetails(string printerName) => throw new NotSupportedException();
        public PrinterStatusInfo GetStatus(string printerName) => throw new NotSupportedException();
        public IReadOnlyList<JobStatusInfo> GetJobs(string printerName) => Queue;
        public int ClearQueue(string printerName) => throw new NotSupportedException();
        public byte[] LoadPreset(string printerName, string presetName) => null!;

        public Task<SpoolResult> SendRawAsync(string printerName, byte[] data, RawSendOptions options, CancellationToken ct)
        {
            Raw.Add(data);
            // Every spooled raw job gets id 7, which matches the status queued in the alias test.
            return Task.FromResult(new SpoolResult(7, data.Length, "RAW"));
        }

        public Task<PixelResult> PrintPagesAsync(string printerName, IReadOnlyList<IPageSource> pages, PixelJobOptions options, CancellationToken ct)
        {
            Pages = pages;
            // Pixel jobs return job 8 and one page per page source passed in.
            return Task.FromResult(new PixelResult(8, pages.Count, []));
        }

        public Task<long> SendAsync(string host, int port, byte[] data, TimeSpan timeout, CancellationToken ct)
        {
            Raw.Add(data);
            return Task.FromResult((long)data.Length);
        }
    }

    private sealed record FakePage(int Index) : IPageSource
    {
        public (double WidthIn, double HeightIn) NaturalSize => (1, 1);
        /// <summary>
        /// Pages render plain white, since the page-range test checks only which indices were
        /// requested.
        /// </summary>
        public RasterImage Render(int widthPx, int heightPx, bool forMonochrome) => RasterImage.CreateWhite(widthPx, heightPx);
    }

    private sealed class FakeRenderer : IDocumentRenderer
    {
        /// <summary>
        /// The first byte of the PDF data is the page count, so hex 05 gives a five-page document.
        /// </summary>
        public IPdfDocument OpenPdf(byte[] pdf) => new FakeDocument(pdf[0]);

        /// <summary>16 x 8 pixels at 203 dpi, the left half black.</summary>
        public RasterImage DecodeImage(byte[] data)
        {
            // Clearing 8 times 4 bytes per row zeroes the RGB and alpha of the left 8 pixels; the
            // next loop sets every alpha back to 255 so they read as opaque black.
            var image = RasterImage.CreateWhite(16, 8, 203, 203);
            for (var y = 0; y < 8; y++) Array.Clear(image.Pixels, y * image.Stride, 8 * 4);
            for (var i = 3; i < image.Pixels.Length; i += 4) image.Pixels[i] = 255;
            return image;
        }

        public Task<byte[]> HtmlToPdfAsync(string htmlOrUrl, bool isUrl, double widthIn, double heightIn, Margins marginsIn, CancellationToken ct) =>
            throw new NotSupportedException();
    }

    private sealed class FakeDocument(int pages) : IPdfDocument
    {
        public int PageCount => pages;
        public IPageSource GetPage(int index) => new FakePage(index);
        public void Dispose() { }
    }
}
