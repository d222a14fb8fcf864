/*
 * Shows the current log file in a read-only monospace box and keeps it up to date as new entries
 * are logged. LoadAsync reads only the end of the file off the UI thread, groups its lines into
 * multi-line entries and stores them all in _entries. Render redraws the box from that list
 * through the level filter. Entries raised by the logger's Written event go through Append, which
 * stores them, shows them at once only while following, and trims the list when it grows too long.
 * The handler is kept in a field so Dispose can unsubscribe the same delegate.
 */
using System.Text;
using RalmeRex.Host.Ui.Controls;
using RalmeRex.Host.Logging;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>The log folder, tail-followed.</summary>
internal sealed class LogsPage : ConsolePage
{
    public override string Key => "logs";
    public override string Title => "Logs";
    public override string Glyph => "\uE8A5";
    public override string Subtitle => "What the agent has been doing today. Logs never contain what was printed.";

    private readonly TextBox _text;
    private readonly ComboBox _level;
    private readonly CheckBox _follow;
    private readonly Action<string> _written;

    /// <summary>
    /// The list is trimmed only once it passes MaxLines + 500, so the full redraw happens at most
    /// once per 500 new entries; at 3501 entries, 501 are removed and 3000 remain.
    /// </summary>
    private const int MaxLines = 3000;
    /// <summary>
    /// Holds every entry whatever the level filter, so changing the filter can redraw without
    /// rereading the file.
    /// </summary>
    private readonly List<string> _entries = [];

    public LogsPage(ConsoleServices services) : base(services)
    {
        _text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
            ScrollBars = ScrollBars.Both, Font = Theme.Mono, BorderStyle = BorderStyle.None };

        _level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
        _follow = new CheckBox { Text = "Follow new entries", Checked = true, AutoSize = true, Margin = new Padding(14, 9, 0, 0) };

        var filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(28, 4, 28, 0), WrapContents = false };
        _level.Items.AddRange(new object[] { "Everything", "Warnings and errors" });
        _level.SelectedIndex = 0;
        _level.Margin = new Padding(0, 6, 12, 0);
        filters.Controls.Add(_level);
        filters.Controls.Add(new ThemedButton { Text = "Open log folder" }
            .With(b => b.Click += (_, _) => StatusPage.OpenFolder(Services.Paths.LogsDir)));
        filters.Controls.Add(new ThemedButton { Text = "Export diagnostics…", Kind = ButtonKind.Ghost }
            .With(b => b.Click += async (_, _) => await StatusPage.ExportDiagnosticsAsync(this, Services)));
        filters.Controls.Add(_follow);

        var card = new Card { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 4, 6) };
        card.Controls.Add(_text);

        var scroller = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 8, 28, 24) };
        scroller.Controls.Add(card);
        Controls.Add(scroller);
        // Added after the Fill panel, so WinForms docks it first: it takes the top strip and the
        // scroller fills the rest.
        Controls.Add(filters);

        _level.SelectedIndexChanged += (_, _) => Render();

        // Written is handled through OnUi before any control is touched; the delegate is stored so
        // Dispose removes the same instance.
        _written = entry => OnUi(() => Append(entry));
        Services.Logs?.Written += _written;
    }

    protected override async Task LoadAsync()
    {
        // With no logger or no current file, this falls back to today's dated file name in the
        // logs folder.
        var file = Services.Logs?.CurrentFile ??
            Path.Combine(Services.Paths.LogsDir, $"divergence-{DateTime.Now:yyyyMMdd}.log");
        // Tail, so a months-old log never loads whole.
        var text = await Task.Run(() => ReadTail(file, 256 * 1024));
        // Cleared first, so a reload replaces the entries rather than adding duplicates.
        _entries.Clear();
        _entries.AddRange(Entries(text));
        Render();
    }

    private static string ReadTail(string file, int bytes)
    {
        // A missing file yields empty text, hence no entries and an empty box.
        if (!File.Exists(file)) return "";
        // Sharing ReadWrite and Delete lets the file be read while the logger still has it open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > bytes) stream.Seek(-bytes, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var content = reader.ReadToEnd();
        // After a seek the first line is usually partial, so everything up to and including the
        // first newline is dropped; with no newline in the tail, the whole tail is kept.
        var cut = stream.Length > bytes ? content.IndexOf('\n') : -1;
        return cut >= 0 ? content[(cut + 1)..] : content;
    }

    /// <summary>A new entry starts at each line that begins with a date.</summary>
    private static IEnumerable<string> Entries(string text)
    {
        var current = new StringBuilder();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // A line starting with a digit and having '-' at index 4, like a four-digit year and a
            // dash, starts a new entry; other lines, such as stack traces, join the current one.
            // The length check stops a leading date line from yielding an empty entry.
            if (line.Length >= 5 && char.IsDigit(line[0]) && line[4] == '-' && current.Length > 0)
            {
                yield return current.ToString();
                current.Clear();
            }
            // Empty lines are dropped, and kept lines are joined with "\r\n" as the TextBox
            // expects.
            if (line.Length > 0) current.Append(current.Length > 0 ? "\r\n" : "").Append(line);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>
    /// Index 0 shows everything; otherwise an entry passes if it contains a level token with spaces
    /// around it, compared ordinally.
    /// </summary>
    private bool Shows(string entry) =>
        _level.SelectedIndex == 0 ||
        entry.Contains(" WRN ", StringComparison.Ordinal) ||
        entry.Contains(" ERR ", StringComparison.Ordinal) ||
        entry.Contains(" CRT ", StringComparison.Ordinal);

    private void Render()
    {
        var builder = new StringBuilder();
        foreach (var e in _entries.Where(Shows)) builder.Append(e).Append("\r\n");
        _text.Text = builder.ToString();
        ScrollToEnd();
    }

    private void Append(string written)
    {
        // One write may carry several entries.
        foreach (var entry in Entries(written))
        {
            _entries.Add(entry);
            // While follow is off, new entries are stored but stay hidden until the next Render,
            // which a filter change, reload or trim triggers.
            if (Shows(entry) && _follow.Checked) _text.AppendText(entry + "\r\n");
        }
        if (_entries.Count > MaxLines + 500)
        {
            _entries.RemoveRange(0, _entries.Count - MaxLines);
            Render();
        }
    }

    private void ScrollToEnd()
    {
        // With follow off, the caret and scroll position are left where the user put them.
        if (!_follow.Checked) return;
        _text.SelectionStart = _text.TextLength;
        _text.ScrollToCaret();
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribes, so the logger no longer holds a reference to this page or calls into its
        // disposed controls.
        if (disposing && Services.Logs is { } logs) logs.Written -= _written;
        base.Dispose(disposing);
    }
}
