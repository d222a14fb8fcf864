/*
 * Base for console screens. It is a filled, double-buffered control that holds the shared
 * services, exposes key, title and glyph for navigation, and raises NavigateRequested when a page
 * asks to move to another screen. Subclasses supply LoadAsync, and callers go through
 * RefreshAsync, which blocks overlapping loads and routes failures to ShowLoadError.
 */
using System.Threading;
using System.Windows.Forms;
using RalmeRex.Host.Ui.Controls;
using RalmeRex.Host.Ui.Lab;

namespace RalmeRex.Host.Ui;

/// <summary>
/// One screen of the console.
/// </summary>
internal abstract class ConsolePage : UserControl
{
    /// <summary>
    /// 1 while a LoadAsync is in flight, 0 otherwise; it is only changed through Interlocked.
    /// </summary>
    int _loading;

    protected ConsolePage(ConsoleServices services)
    {
        Services = services;
        Dock = DockStyle.Fill;
        BackColor = Theme.Window;
        DoubleBuffered = true;
    }

    protected ConsoleServices Services { get; }

    /// <summary>Short heading shown above the content.</summary>
    public virtual string Subtitle => "";

    public virtual TimeSpan? RefreshEvery => null;

    public event Action<string>? NavigateRequested;
    protected void Navigate(string key) => NavigateRequested?.Invoke(key);

    public abstract string Key { get; }
    public abstract string Title { get; }
    public abstract string Glyph { get; }

    public async Task RefreshAsync()
    {
        // Exchange sets the flag and returns its old value, so a call that finds 1 returns at once
        // instead of starting a second load. The finally block resets the flag even when the load
        // throws.
        if (IsDisposed || Interlocked.Exchange(ref _loading, 1) == 1) return;
        // Out-of-memory errors, and errors raised after the page is disposed, are not shown here;
        // they propagate to the caller.
        try { await LoadAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException && !IsDisposed) { ShowLoadError(ex); }
        finally { Interlocked.Exchange(ref _loading, 0); }
    }

    protected abstract Task LoadAsync();

    // Pages override this to show why a refresh failed.
    protected virtual void ShowLoadError(Exception ex) { }

    /// <summary>Marshal changes from background tasks back onto the window.</summary>
    protected void OnUi(Action action)
    {
        // Without a handle BeginInvoke cannot post, so the action is dropped instead of running
        // off the window's thread.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    protected static StackPanel NewStack() =>
        new() { Dock = DockStyle.Fill, Padding = new Padding(28, 4, 28, 24) };

    protected static Label Note(string text) => new()
    {
        Text = text, AutoSize = true, Font = Theme.Small, Tag = ThemeRole.Muted,
        MaximumSize = new Size(900, 0)
    };

    protected void ShowError(string title, Exception ex) =>
        MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
