/*
 * Runs a fixed series of checks in one process, each giving a name, a status of ok, warn or fail,
 * and a detail line, then prints them as an aligned table and turns the counts into an exit code.
 * The first four checks only report facts about the build and runtime and are always ok. The
 * payload, baseline and printer checks stand alone. The WebView2 and PDFium checks share one
 * renderer whose scratch folder lives in a temporary directory made at the start and removed
 * before the report. The PDFium check is given the rendered PDF when the WebView2 check passed,
 * and a built-in sample otherwise.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;
using RalmeRex.Host.Security;
using RalmeRex.Host.Setup;
using RalmeRex.Windows;
using RalmeRex.Windows.Rendering;

namespace RalmeRex.Host.Diagnostics;

/// <summary>
/// The binary run against itself: the conditions a single-file, self-contained publish can break,
/// gathered in one process and reported as one table. The exit code gates a release.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// One table row; Status is compared as the lowercase strings "ok", "warn" and "fail", which
    /// Run counts and uppercases for display.
    /// </summary>
    private sealed record Check(string Name, string Status, string Detail);

    /// <summary>
    /// Returns 0 when every check is ok, 2 when at least one warns and none fails, and 1 when any
    /// fails.
    /// </summary>
    public static int Run()
    {
        // A fresh folder per run: the first 8 of the 32 hex digits of a new GUID keep runs from
        // sharing a folder.
        var work = Path.Combine(Path.GetTempPath(), "divergence-self-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);

        var checks = new List<Check>();

        checks.Add(new Check("agent", "ok", $"RalmeRex {ProtocolInfo.AgentVersion}, protocol {ProtocolInfo.ProtocolVersion}"));
        checks.Add(new Check("executable", "ok", Environment.ProcessPath ?? "(unknown)"));
        checks.Add(new Check("packaging", "ok", SelfInstaller.IsSingleFile
            ? "single file (managed assemblies and native libraries come out of the bundle)"
            : "folder build (native libraries sit beside the executable)"));
        checks.Add(new Check("runtime", "ok",
            $".NET {Environment.Version}, {(Environment.Is64BitProcess ? "64-bit" : "32-bit")}, Windows {Environment.OSVersion.Version}"));

        checks.Add(PayloadCheck());
        checks.Add(BaselineCheck());

        checks.Add(CheckPrinters());

        // The renderer is disposed at the end of this block, before the folder under work that it
        // was given is deleted.
        using (var html = new WebView2HtmlRenderer(Path.Combine(work, "webview2")))
        {
            var (webview, htmlPdf) = CheckWebView2(html);
            checks.Add(webview);

            // PDFium gets the PDF the WebView2 renderer just made, or a built-in sample when there is none.
            checks.Add(CheckPdfium(html, htmlPdf));
        }

        // Cleanup is best effort: IO and access errors are ignored, but any other exception
        // escapes Run.
        try { Directory.Delete(work, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Names are padded to the longest, 22 characters for the WebView2 and PDFium rows, and
        // statuses to 5, so "OK", "WARN" and "FAIL" line up in columns.
        var nameWidth = checks.Max(c => c.Name.Length);
        var report = new StringBuilder();
        foreach (var c in checks)
        {
            report.AppendLine(CultureInfo.InvariantCulture,
                $"{c.Status.ToUpperInvariant().PadRight(5)} {c.Name.PadRight(nameWidth)}  {c.Detail}");
        }

        // Only "fail" and "warn" are counted and every other row counts as ok, so 9 rows with 1
        // failure and 2 warnings give a summary of 6 ok.
        var failures = checks.Count(c => c.Status == "fail");
        var warnings = checks.Count(c => c.Status == "warn");
        report.AppendLine(CultureInfo.InvariantCulture,
            $"\n{checks.Count - failures - warnings} ok, {warnings} warning(s), {failures} failure(s).");
        if (failures > 0)
        {
            report.AppendLine("A failure here means the published build is broken: do not ship it.");
        }

        Console.Out.Write(report.ToString());
        Console.Out.Flush();

        // 1 is the CI gate. A missing runtime or a missing trust root is configuration, so it warns rather
        // than fails: the build is fine, the machine is not yet set up.
        return failures > 0 ? 1 : warnings > 0 ? 2 : 0;
    }

    private static Check PayloadCheck()
    {
        var payload = SetupPayload.Load();
        var parts = new List<string>();
        // Each part is a short phrase joined with "; ", so the detail stays one line whatever is
        // missing.
        parts.Add(payload.PolicyJson is null ? "no policy" : $"policy ({payload.PolicyJson.Length} bytes)");
        parts.Add(payload.Roots.Count == 0
            ? $"no usable root CA (of {payload.EmbeddedRootFiles} built in)"
            : $"{payload.Roots.Count} root CA of {payload.EmbeddedRootFiles} built in: {string.Join(", ", payload.Roots.Select(r => r.Subject))}");
        parts.Add(payload.PortalOrigins.Count == 0 ? "no portal origins" : string.Join(" ", payload.PortalOrigins));

        // Only IsComplete decides the status; the parts describe the payload and never fail the
        // check themselves.
        return new Check("setup payload", payload.IsComplete ? "ok" : "warn", string.Join("; ", parts));
    }

    private static Check BaselineCheck()
    {
        var baseline = EmbeddedBaseline.Current;
        if (!baseline.Exists)
        {
            return new Check("security baseline", "ok",
                "none: a development build. Prompt mode, folder trust, --policy and --trust-dir honoured");
        }

        var floor = baseline.Floor;
        // Every weakening found is collected, not just the first, so one failing row names all of
        // them.
        var weakened = new List<string>();
        if (baseline.PolicyError is { } policyError) { weakened.Add(policyError); }
        if (floor.Mode != TrustMode.Strict) { weakened.Add("mode is not strict, so pages can ask the person at the PC"); }
        if (floor.AllowRememberedDecisions) { weakened.Add("remembered Allow decisions are on"); }
        if (floor.AllowRequestSigning) { weakened.Add("protocol v1 per-request signing is on (full access without a scoped grant)"); }
        if (floor.AllowedUnsignedOrigins.Count > 0) { weakened.Add($"{floor.AllowedUnsignedOrigins.Count} origin(s) allowed with no signature: {string.Join(" ", floor.AllowedUnsignedOrigins)}"); }
        if (!floor.RequireOriginBinding) { weakened.Add("origin binding is not required, so one site's certificate would work on another"); }
        if (!floor.RequireSigningEku) { weakened.Add("the request-signing EKU is not required"); }

        var facts = $"{floor.Mode}, grants only, no prompts, no remembered answers; {baseline.Roots.Count} root CA built in";
        // A weakened floor fails before the root count is looked at, so a baseline that is both
        // weakened and rootless reports only the weakening.
        if (weakened.Count > 0) { return new Check("security baseline", "fail", string.Join("; ", weakened)); }
        // A sound floor with zero roots only warns, matching the exit code's rule that a missing
        // trust root is configuration.
        if (baseline.Roots.Count == 0) { return new Check("security baseline", "warn", facts + " - but with no root CA built in, no site can be verified, so nothing will print. Publish with -RootCa."); }
        return new Check("security baseline", "ok", facts + ": " + string.Join(", ", baseline.RootSubjects));
    }

    /// <summary>
    /// Lists the installed printers through the spooler. A missing system library fails the check;
    /// a PC with no printers installed only warns.
    /// </summary>
    private static Check CheckPrinters()
    {
        try
        {
            // Construction sits inside the try as well, so an exception from either building the
            // backend or listing printers becomes a failed row.
            var backend = new WindowsPrintBackend(new PresetStore(Path.Combine(Path.GetTempPath(), "divergence-self-test-presets")));
            var printers = backend.ListPrinters();
            // The count covers every printer, but at most six names are listed.
            return printers.Count == 0
                ? new Check("printers (winspool)", "warn", "the spooler answered, but this PC has no printers installed")
                : new Check("printers (winspool)", "ok", $"{printers.Count} found: {string.Join(", ", printers.Take(6).Select(p => p.Name))}");
        }
        catch (DllNotFoundException ex)
        {
            // DllNotFoundException is caught ahead of the general handler so the message says a
            // library failed to load.
            return new Check("printers (winspool)", "fail", "a system library would not load: " + ex.Message);
        }
        catch (Exception ex)
        {
            return new Check("printers (winspool)", "fail", ex.Message);
        }
    }

    /// <summary>
    /// Renders a line of HTML to PDF through WebView2. A native library that will not load is the usual
    /// single-file publish failure; a missing WebView2 runtime only warns.
    /// </summary>
    private static (Check check, byte[]? pdf) CheckWebView2(WebView2HtmlRenderer renderer)
    {
        try
        {
            // Caps the render at 90 seconds through the token passed to RenderAsync.
            using var done = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // GetAwaiter().GetResult() blocks and rethrows the task's own exception rather than an
            // AggregateException, which lets the typed catches below match.
            var pdf = renderer.RenderAsync("<html><body style=\"font:12px sans-serif\">RalmeRex self-test</body></html>",
                preferCssPage: false, widthInches: 4, heightInches: 6, margins: null, done.Token).GetAwaiter().GetResult();
            // Only the first four bytes are checked against the "%PDF" header, and the bytes go on
            // to PDFium only when they match.
            var ok = pdf.Length > 4 && Encoding.ASCII.GetString(pdf, 0, 4) == "%PDF";
            return (new Check("WebView2 (HTML to PDF)", ok ? "ok" : "fail",
                ok ? $"WebView2Loader resolved; rendered {pdf.Length.ToString(CultureInfo.InvariantCulture)} bytes of PDF" : "the renderer returned something that is not a PDF"), ok ? pdf : null);
        }
        catch (ProtocolException ex) when (ex.Code == ErrorCodes.Unsupported)
        {
            // No runtime, no WebView2: only HTML printing is unavailable. That is configuration, not a broken build.
            return (new Check("WebView2 (HTML to PDF)", "warn", "the WebView2 runtime is not installed on this PC (HTML printing needs it; raw and PDF printing do not)"), null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or FileNotFoundException)
        {
            // This is the single-file failure: the publish produced an executable that cannot print.
            return (new Check("WebView2 (HTML to PDF)", "fail", "a native library would not load - the usual single-file publish failure: " + ex.Message), null);
        }
        catch (Exception ex)
        {
            return (new Check("WebView2 (HTML to PDF)", "fail", ex.Message), null);
        }
    }

    /// <summary>
    /// Opens a PDF with PDFium and renders its first page, so a library that loads but draws nothing
    /// is caught as well as one that does not load.
    /// </summary>
    private static Check CheckPdfium(WebView2HtmlRenderer html, byte[]? pdf)
    {
        // The label is chosen before the fallback is applied, so every message names where the
        // bytes came from.
        var source = pdf is null ? "the built-in sample" : "the PDF WebView2 just made";
        var bytes = pdf ?? MinimalPdf();
        try
        {
            // DocumentRenderer is built on the same HTML renderer the WebView2 check used, and the
            // opened document is disposed on every path out of the try.
            using var document = new DocumentRenderer(html).OpenPdf(bytes);
            if (document.PageCount < 1)
            {
                return new Check("PDFium (PDF rendering)", "fail", $"{source} opened with no pages");
            }

            // For the built-in sample the page is 288 by 432 points, which at 72 points per inch
            // reports as 4x6 in, the same size the WebView2 check asks for.
            var page = document.GetPage(0);
            var (width, height) = page.NaturalSize;
            var rendered = page.Render(200, 200, forMonochrome: false);
            return new Check("PDFium (PDF rendering)", "ok",
                $"pdfium resolved; {source}: {document.PageCount.ToString(CultureInfo.InvariantCulture)} page(s), " +
                $"{width.ToString("0.##", CultureInfo.InvariantCulture)}x{height.ToString("0.##", CultureInfo.InvariantCulture)} in, " +
                $"rendered {rendered.Width.ToString(CultureInfo.InvariantCulture)}x{rendered.Height.ToString(CultureInfo.InvariantCulture)} px");
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or FileNotFoundException)
        {
            return new Check("PDFium (PDF rendering)", "fail", "pdfium.dll would not load - the usual single-file publish failure: " + ex.Message);
        }
        catch (Exception ex)
        {
            return new Check("PDFium (PDF rendering)", "fail", $"{source} failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A single-page PDF whose xref offsets are computed rather than guessed.
    /// </summary>
    private static byte[] MinimalPdf()
    {
        // Black stroke colour, 4-point line width and a 248 by 392 rectangle at (20, 20): on the
        // 288 by 432 page that leaves a 20-point margin on every side, since 20 + 248 + 20 = 288
        // and 20 + 392 + 20 = 432.
        var content = "0 0 0 RG 4 w 20 20 248 392 re S\n";
        // Object i+1 in the file is objects[i], so 2 0 R, 3 0 R and 4 0 R point at the Pages, Page
        // and content stream; the stream Length is the ASCII byte count of content, 32 here.
        var objects = new[]
        {
            "<</Type/Catalog/Pages 2 0 R>>",
            "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 288 432]/Resources<<>>/Contents 4 0 R>>",
            string.Create(CultureInfo.InvariantCulture, $"<</Length {Encoding.ASCII.GetByteCount(content)}>>stream\n{content}endstream"),
        };

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new int[objects.Length];
        for (var i = 0; i < objects.Length; i++)
        {
            // Each offset is the byte count of everything written so far, so object 1 starts at 9,
            // just past the 9-byte header line; all text is ASCII, so characters and bytes agree.
            offsets[i] = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        // startxref must hold the byte position of the xref keyword, so it is taken before that
        // keyword is written.
        var xref = Encoding.ASCII.GetByteCount(pdf.ToString());
        // The subsection starts at object 0 with five entries; entry 0 is the free-list head with
        // generation 65535.
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            // Each entry is a 10-digit offset, a 5-digit generation and the n flag, ending in a
            // space and newline so it is 20 bytes long as PDF requires.
            pdf.Append(CultureInfo.InvariantCulture, $"{offset:0000000000} 00000 n \n");
        }

        // Size counts object 0 too, giving 5, and Root names the catalog, object 1.
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<</Size {objects.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
