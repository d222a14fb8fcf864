/*
 * Tests how print data becomes printer-ready bytes. This covers recognising a job's printer
 * language from its leading commands or from a name, framing a monochrome bitmap in each
 * language's graphic command, the compressed ZPL forms, greyscale-to-monochrome conversion, and
 * the loader that turns each data flavor into bytes. Image tests share a 16 by 2 sample whose
 * packed rows are easy to trace. URL loading runs against an in-memory HTTP handler, so the host
 * allow-list, redirects, the size cap and error codes are checked without a network.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using RalmeRex.Core.Imaging;
using RalmeRex.Core.Languages;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;

namespace RalmeRex.Tests.Core;

public class PrintDataTests
{
    static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// The cases that expect Unknown show that a bare N line or a bare CLS line is not enough by
    /// itself to pick EPL or TSPL; they need a following command such as A or TEXT.
    /// </summary>
    [Theory]
    [InlineData("CT~~CD,~CC^~CT~\n^XA^FO10,10^FDHi^FS^XZ", PrinterLanguage.Zpl)]
    [InlineData("\nN\nA10,10,0,3,1,1,N,\"Hi\"\nP1\n", PrinterLanguage.Epl)]
    [InlineData("N\nfoo\n", PrinterLanguage.Unknown)]
    [InlineData("SIZE 4,2\r\nCLS\r\n", PrinterLanguage.Tspl)]
    [InlineData("CLS\nTEXT 10,10,\"3\",0,1,1,\"Hi\"\n", PrinterLanguage.Tspl)]
    [InlineData("CLS\n", PrinterLanguage.Unknown)]
    [InlineData("! 0 200 200 210 1\r\nTEXT 4 0 30 40 Hi\r\nPRINT\r\n", PrinterLanguage.Cpcl)]
    [InlineData("\u001B@Hello\n", PrinterLanguage.EscPos)]
    [InlineData("\u001BA\u001BH0010\u001BZ", PrinterLanguage.Sbpl)]
    [InlineData("\u0002L\r\nD11\r\nE\r\n", PrinterLanguage.Dpl)]
    [InlineData("", PrinterLanguage.Unknown)]
    public void SniffKnowsEachLanguageByItsLeadingCommands(string job, PrinterLanguage expected)
    {
        Assert.Equal(expected, PrinterLanguages.Sniff(Latin1.GetBytes(job)));
    }

    [Theory]
    [InlineData(" zpl-ii ", PrinterLanguage.Zpl)]
    [InlineData("Eltron", PrinterLanguage.Epl)]
    [InlineData("TSC", PrinterLanguage.Tspl)]
    [InlineData("ESC/POS", PrinterLanguage.EscPos)]
    [InlineData("comtec", PrinterLanguage.Cpcl)]
    [InlineData("SATO", PrinterLanguage.Sbpl)]
    [InlineData("datamax", PrinterLanguage.Dpl)]
    [InlineData("pcl", PrinterLanguage.Unknown)]
    [InlineData(null, PrinterLanguage.Unknown)]
    public void ParseAcceptsLanguageNamesAndBrandAliases(string? name, PrinterLanguage expected)
    {
        // Names are trimmed and matched without regard to case, and brand names map to a language.
        // An unrecognised name or null gives Unknown rather than an error.
        Assert.Equal(expected, PrinterLanguages.Parse(name));
    }

    /// <summary>16 by 2 dots: the first row's left half black, the second row's right half.</summary>
    static MonoBitmap Sample()
    {
        var image = new MonoBitmap(16, 2);
        // Setting pixels 0 to 7 of row 0 and 8 to 15 of row 1 gives packed row bytes FF 00 and 00
        // FF, which the encoder tests below expect.
        for (var x = 0; x < 8; x++)
        {
            image[x, 0] = true;
            image[x + 8, 1] = true;
        }
        return image;
    }

    /// <summary>
    /// For the sample, ZPL and CPCL write rows FF 00 and 00 FF as hex, EPL and TSPL send their
    /// bitwise complement as raw bytes, and ESC/POS sends them unchanged; each describes 2 bytes
    /// per row and 2 rows. The CPCL header's 9 is the 2 image rows below Y 7, and copies appear as
    /// 2 in every trailer or header.
    /// </summary>
    [Theory]
    [InlineData(PrinterLanguage.Zpl, "^XA", "^FO5,7^GFA,4,4,2,FF0000FF^FS", "^XZ\n")]
    [InlineData(PrinterLanguage.Epl, "\nN\n", "GW5,7,2,2,\u0000\u00FF\u00FF\u0000\n", "P2\n")]
    [InlineData(PrinterLanguage.Tspl, "REFERENCE", "BITMAP 5,7,2,2,1,\u0000\u00FF\u00FF\u0000\r\n", "PRINT 2,1\r\n")]
    [InlineData(PrinterLanguage.EscPos, "\u001B@", "\u001Dv0\u0000\u0002\u0000\u0002\u0000\u00FF\u0000\u0000\u00FF", "\u001DVB\u0000")]
    [InlineData(PrinterLanguage.Cpcl, "! 0 200 200 9 2\r\n", "EG 2 2 5 7 FF0000FF\r\n", "FORM\r\nPRINT\r\n")]
    public void EncodersFrameTheImageInEachLanguagesGraphicCommand(PrinterLanguage language, string header, string graphic, string trailer)
    {
        // Hex compression is chosen so the ZPL graphic bytes appear verbatim in the job instead of
        // compressed.
        var layout = new LabelLayout { X = 5, Y = 7, Copies = 2, ZplCompression = ZplCompression.Hex };

        var job = Latin1.GetString(GraphicsEncoders.Encode(language, Sample(), layout));

        Assert.StartsWith(header, job);
        Assert.Contains(graphic, job);
        Assert.EndsWith(trailer, job);
        if (language == PrinterLanguage.EscPos)
            Assert.Equal(2, job.Split("\u001Dv0").Length - 1);   // the image goes out once per copy
        // The agent's own jobs read back as their language, as the raw path sniffs them.
        Assert.Equal(language, PrinterLanguages.Sniff(Latin1.GetBytes(job)));
    }

    [Theory]
    [InlineData(PrinterLanguage.Sbpl)]
    [InlineData(PrinterLanguage.Dpl)]
    public void EncodersRefuseLanguagesWithoutAGraphicCommand(PrinterLanguage language)
    {
        // Supports lets a caller refuse these languages before building a bitmap, and Encode
        // throws for them as well.
        Assert.False(GraphicsEncoders.Supports(language));
        Assert.Throws<NotSupportedException>(() => GraphicsEncoders.Encode(language, Sample(), new LabelLayout()));
    }

    [Fact]
    public void ZplCompressedFieldsDecodeBackToTheImage()
    {
        var image = Sample();
        var z64 = GraphicsEncoders.ZplZ64(image.Data);
        var parts = z64.Split(':');   // "", "Z64", base64, crc

        using var inflated = new MemoryStream();
        // The body is zlib data, so inflating it with ZLibStream must give back the packed bitmap
        // bytes exactly.
        using (var zlib = new ZLibStream(new MemoryStream(Convert.FromBase64String(parts[2])), CompressionMode.Decompress))
            zlib.CopyTo(inflated);
        Assert.Equal(image.Data, inflated.ToArray());
        // The checksum covers the base64 text's ASCII bytes, not the raw or compressed bitmap, and
        // is written as four upper-case hex digits.
        Assert.Equal(GraphicsEncoders.Crc16Xmodem(Encoding.ASCII.GetBytes(parts[2])).ToString("X4"), parts[3]);
        // 0x31C3 is the standard CRC-16/XMODEM check value for the digits 123456789, which pins
        // the polynomial and initial value.
        Assert.Equal(0x31C3, GraphicsEncoders.Crc16Xmodem("123456789"u8));

        // Row 1 "FF00": two Fs then a zero fill; row 2 "00FF"; a repeated row collapses to ':'.
        var rows = new MonoBitmap(16, 3);
        // Rows 0 and 1 both have the left half black, so row 1 repeats row 0; row 2 is entirely
        // black.
        for (var x = 0; x < 8; x++) rows[x, 0] = rows[x, 1] = true;
        for (var x = 0; x < 16; x++) rows[x, 2] = true;
        // The trailing '!' fills the whole third row with ones, since every pixel in it is black.
        Assert.Equal("HF,:!", GraphicsEncoders.ZplAcs(rows));
    }

    static RasterImage Gray(int luma, int size = 16)
    {
        // Four bytes per pixel with equal red, green and blue, so the luminance equals the given
        // value; alpha is opaque and the stride is the width times four.
        var pixels = new byte[size * size * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = pixels[i + 1] = pixels[i + 2] = (byte)luma;
            pixels[i + 3] = 255;
        }
        return new RasterImage(size, size, pixels, size * 4);
    }

    /// <summary>
    /// With 16 by 16 pixels, 128 at threshold 128 prints all 256 as black, 129 prints none, and
    /// Invert turns that into all 256; 40 at threshold 30 is above the threshold and prints
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(128, 128, false, 256)]
    [InlineData(129, 128, false, 0)]
    [InlineData(129, 128, true, 256)]
    [InlineData(40, 30, false, 0)]
    public void ThresholdPrintsLuminanceAtOrBelowItAsBlack(int luma, int threshold, bool invert, int black)
    {
        var mono = Monochrome.Convert(Gray(luma), new MonoOptions { Threshold = threshold, Invert = invert });
        Assert.Equal(black, mono.CountBlack());
    }

    /// <summary>
    /// The image has 256 pixels, so a quarter is 64. Ordered dithering must hit exactly 64, while
    /// the error-diffusion modes only need to land within their bands.
    /// </summary>
    [Theory]
    [InlineData(DitherMode.Ordered, 64, 64)]
    [InlineData(DitherMode.FloydSteinberg, 56, 72)]
    [InlineData(DitherMode.Atkinson, 30, 55)]
    public void DithersRenderLightGrayAsAQuarterOrLessInk(DitherMode dither, int min, int max)
    {
        // Luminance 191 is above the threshold, so plain thresholding would print nothing.
        var mono = Monochrome.Convert(Gray(191), new MonoOptions { Dither = dither });
        Assert.InRange(mono.CountBlack(), min, max);
    }

    /// <summary>
    /// A default policy, used where the flavor never fetches over the network.
    /// </summary>
    static readonly TrustPolicy NoFetch = new();

    /// <summary>
    /// crlf turns the lone LFs and the existing CRLF into CR LF. With windows-1252, é is the single
    /// byte E9, but with no encoding it is UTF-8 C3 A9. The flavor is trimmed and matched without
    /// case, and an empty flavor acts as plain. base64 accepts a data URL or bare text, and hex
    /// accepts 0x prefixes, commas, spaces and either case.
    /// </summary>
    [Theory]
    [InlineData("plain", "A\nB\r\nC", null, "crlf", "410D0A420D0A43")]
    [InlineData(" PLAIN ", "\u00E9", "windows-1252", null, "E9")]
    [InlineData("", "\u00E9", null, null, "C3A9")]
    [InlineData("base64", "data:application/octet-stream;base64,XkFa", null, null, "5E415A")]
    [InlineData("base64", "XkFa", null, null, "5E415A")]
    [InlineData("hex", "0x5E, 0x41 5a", null, null, "5E415A")]
    public async Task LoaderDecodesEachFlavorToBytes(string flavor, string data, string? encoding, string? lineEndings, string expectedHex)
    {
        var item = new PrintData { Flavor = flavor, Data = data, Options = new DataOptions { Encoding = encoding, LineEndings = lineEndings } };

        // PrintContext carries no page host here, which none of these flavors needs.
        var bytes = await new DataLoader(new HttpClient()).LoadBytesAsync(item, null, NoFetch, new PrintContext(null), CancellationToken.None);

        Assert.Equal(expectedHex, Convert.ToHexString(bytes));
    }

    /// <summary>
    /// Each case fails a different check: base64zip data that yields nothing usable, invalid
    /// base64, an odd number of hex digits, an unknown encoding name and an unsupported line-ending
    /// mode. All of them must surface as a ProtocolException with BadRequest.
    /// </summary>
    [Theory]
    [InlineData("base64zip", "AAAA", null, null)]
    [InlineData("base64", "not base64!", null, null)]
    [InlineData("hex", "ABC", null, null)]
    [InlineData("plain", "x", "no-such-encoding", null)]
    [InlineData("plain", "x", null, "cr")]
    public async Task LoaderRefusesUnusableDataAsBadRequest(string flavor, string data, string? encoding, string? lineEndings)
    {
        var item = new PrintData { Flavor = flavor, Data = data, Options = new DataOptions { Encoding = encoding, LineEndings = lineEndings } };

        var error = await Assert.ThrowsAsync<ProtocolException>(() =>
            new DataLoader(new HttpClient()).LoadBytesAsync(item, null, NoFetch, new PrintContext(null), CancellationToken.None));
        Assert.Equal(ErrorCodes.BadRequest, error.Code);
    }

    /// <summary>Answers downloads from a fixed table instead of the network.</summary>
    sealed class FakeWeb : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!;
            // Routing is by path alone, so any host answers. /big.zpl is 100 bytes, over the
            // 64-byte cap the test policy sets, and /moved redirects to whatever URL follows '?',
            // so a case can send the loader to an allowed or a forbidden host.
            var response = url.AbsolutePath switch
            {
                "/label.zpl" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("^XA^XZ") },
                "/big.zpl" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(new string('x', 100)) },
                "/moved" => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri(url.Query.TrimStart('?')) } },
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// shop.example, the page's own host, needs no listing. img.cdn.example matches *.cdn.example,
    /// but a.b.cdn.example, two labels below, does not. A redirect target is held to the same
    /// rules. Fetching switched off gives NotAllowed, a non-HTTP scheme or an oversized body gives
    /// BadRequest, and a 404 gives DownloadFailed.
    /// </summary>
    [Theory]
    [InlineData(true, "https://shop.example/label.zpl", null)]
    [InlineData(true, "http://img.cdn.example/label.zpl", null)]
    [InlineData(true, "https://shop.example/moved?https://img.cdn.example/label.zpl", null)]
    [InlineData(false, "https://shop.example/label.zpl", ErrorCodes.NotAllowed)]
    [InlineData(true, "https://evil.example/label.zpl", ErrorCodes.NotAllowed)]
    [InlineData(true, "https://a.b.cdn.example/label.zpl", ErrorCodes.NotAllowed)]
    [InlineData(true, "https://shop.example/moved?https://evil.example/label.zpl", ErrorCodes.NotAllowed)]
    [InlineData(true, "ftp://shop.example/label.zpl", ErrorCodes.BadRequest)]
    [InlineData(true, "https://shop.example/big.zpl", ErrorCodes.BadRequest)]
    [InlineData(true, "https://shop.example/gone.zpl", ErrorCodes.DownloadFailed)]
    public async Task UrlDataIsFetchedOnlyOverHttpFromThePagesHostOrAllowedHosts(bool allowFetch, string url, string? expected)
    {
        var policy = new TrustPolicy { AllowUrlFetch = allowFetch, UrlFetchAllowedHosts = ["*.cdn.example"], UrlFetchMaxBytes = 64 };
        // The HttpClient sits directly on FakeWeb with no redirect handling of its own, so the 302
        // reaches the loader, which has to follow it and check the new host itself.
        var loader = new DataLoader(new HttpClient(new FakeWeb()));
        var item = new PrintData { Flavor = "url", Data = url };

        // A successful load must be a case with no expected code, and a ProtocolException must
        // carry the expected one; any other exception fails the test.
        try
        {
            var bytes = await loader.LoadBytesAsync(item, null, policy, new PrintContext("shop.example"), CancellationToken.None);
            Assert.Null(expected);
            Assert.Equal("^XA^XZ", Encoding.ASCII.GetString(bytes));
        }
        catch (ProtocolException error)
        {
            Assert.Equal(expected, error.Code);
        }
    }
}
