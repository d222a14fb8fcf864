using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;

namespace RalmeRex.Windows.Rendering;

/// <summary>
/// HTML to PDF through WebView2: one browser, parented to a message-only window so it never
/// shows, on its own STA thread with a WinForms message loop. The thread and the browser start
/// with the first render and are kept for the next; renders run one at a time. Without the
/// WebView2 runtime every render fails with <c>unsupported</c>.
/// </summary>
public sealed class WebView2HtmlRenderer : IDisposable
{
    /// <summary>HWND_MESSAGE: a parent that is never visible.</summary>
    private static readonly nint HwndMessage = new(-3);

    private readonly string _userDataDir;
    private readonly SemaphoreSlim _one = new(1, 1);
    private Thread? _thread;
    private WindowsFormsSynchronizationContext? _ui;
    // Read and written on the STA thread only.
    private CoreWebView2Controller? _controller;
    private bool _disposed;

    /// <summary><paramref name="userDataDir"/> holds the browser's profile; it is made when
    /// first needed.</summary>
    public WebView2HtmlRenderer(string userDataDir) => _userDataDir = userDataDir;

    /// <summary>
    /// An absolute http(s) URL (no white space) is navigated to; any other text is rendered as
    /// HTML. Sizes and margins are in inches; null margins mean none.
    /// </summary>
    public Task<byte[]> RenderAsync(string htmlOrUrl, bool preferCssPage, double widthInches, double heightInches, Margins? margins, CancellationToken ct) =>
        RenderAsync(htmlOrUrl, IsUrl(htmlOrUrl), preferCssPage, widthInches, heightInches, margins, ct);

    /// <summary>
    /// The same, with the caller saying which of the two <paramref name="htmlOrUrl"/> is, so HTML
    /// that reads as a URL is still rendered as HTML.
    /// </summary>
    internal async Task<byte[]> RenderAsync(string htmlOrUrl, bool isUrl, bool preferCssPage, double widthInches, double heightInches, Margins? margins, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            CoreWebView2Environment.GetAvailableBrowserVersionString(null);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            throw Unsupported(ex);
        }

        await _one.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var ui = EnsureThread();
            var done = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            ui.Post(async _ =>
            {
                try
                {
                    done.SetResult(await RenderOnUiAsync(htmlOrUrl, isUrl, preferCssPage, widthInches, heightInches, margins, ct));
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }, null);
            return await done.Task.ConfigureAwait(false);
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>Runs on the STA thread; every await comes back to it.</summary>
    private async Task<byte[]> RenderOnUiAsync(string htmlOrUrl, bool isUrl, bool preferCssPage, double widthInches, double heightInches, Margins? margins, CancellationToken ct)
    {
        var webView = (await ControllerAsync()).CoreWebView2;
        var loaded = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A navigation cut short by a later one (a render given up on) reports late as
            // cancelled; it is not this one.
            if (e.IsSuccess || e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) loaded.TrySetResult(e);
        }

        webView.NavigationCompleted += OnCompleted;
        try
        {
            using (ct.Register(() => loaded.TrySetCanceled(ct)))
            {
                if (isUrl) webView.Navigate(htmlOrUrl);
                else webView.NavigateToString(htmlOrUrl);
                var result = await loaded.Task;
                if (!result.IsSuccess || result.HttpStatusCode >= 400)
                {
                    throw isUrl
                        ? new ProtocolException(ErrorCodes.DownloadFailed, $"WebView2 could not load {htmlOrUrl}: {(result.IsSuccess ? "HTTP " + result.HttpStatusCode : result.WebErrorStatus)}.")
                        : new ProtocolException(ErrorCodes.PrintFailed, $"WebView2 could not load the HTML: {result.WebErrorStatus}.");
                }
            }
        }
        finally
        {
            webView.NavigationCompleted -= OnCompleted;
        }

        // The DevTools call rather than PrintToPdfAsync, because CoreWebView2PrintSettings has no
        // way to let a CSS @page size win.
        var settings = new JsonObject
        {
            ["paperWidth"] = widthInches,
            ["paperHeight"] = heightInches,
            ["marginTop"] = margins?.Top ?? 0,
            ["marginRight"] = margins?.Right ?? 0,
            ["marginBottom"] = margins?.Bottom ?? 0,
            ["marginLeft"] = margins?.Left ?? 0,
            ["preferCSSPageSize"] = preferCssPage,
            ["printBackground"] = true,
        };
        var reply = await webView.CallDevToolsProtocolMethodAsync("Page.printToPDF", settings.ToJsonString()).WaitAsync(ct);
        using var json = JsonDocument.Parse(reply);
        return json.RootElement.GetProperty("data").GetBytesFromBase64();
    }

    /// <summary>
    /// The browser, made on first use. One whose browser process has exited is dropped, so the
    /// next render starts a new one.
    /// </summary>
    private async Task<CoreWebView2Controller> ControllerAsync()
    {
        if (_controller is not null) return _controller;
        CoreWebView2Controller controller;
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, _userDataDir);
            controller = await environment.CreateCoreWebView2ControllerAsync(HwndMessage);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            throw Unsupported(ex);
        }

        controller.CoreWebView2.ProcessFailed += (_, e) =>
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited && _controller == controller) _controller = null;
        };
        return _controller = controller;
    }

    /// <summary>Starts the STA thread once; called under <see cref="_one"/>.</summary>
    private WindowsFormsSynchronizationContext EnsureThread()
    {
        if (_ui is not null) return _ui;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_ui);
            ready.Set();
            Application.Run();
        })
        {
            IsBackground = true,
            Name = "WebView2 HTML renderer",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        _thread = thread;
        return _ui!;
    }

    private static bool IsUrl(string text) =>
        !text.Any(char.IsWhiteSpace)
        && Uri.TryCreate(text, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static ProtocolException Unsupported(Exception inner) =>
        new(ErrorCodes.Unsupported, "The WebView2 runtime is not installed on this PC, so HTML cannot be rendered.", inner);

    /// <summary>
    /// Closes the browser and ends the thread's message loop. A render still running is left to
    /// its cancellation token.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_ui is not { } ui) return;
        ui.Post(_ =>
        {
            _controller?.Close();
            _controller = null;
            Application.ExitThread();
        }, null);
        _thread?.Join(TimeSpan.FromSeconds(5));
    }
}
