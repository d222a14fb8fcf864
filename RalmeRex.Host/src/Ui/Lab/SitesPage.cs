/*
 * Shows two grids: the web pages currently connected through Services.Agent and the allow/block
 * answers held in Services.Decisions. LoadAsync clears and rebuilds both grids from scratch each
 * time. It runs on the five-second RefreshEvery interval, after Forget or Forget all, and whenever
 * the agent raises Changed. The selected session and the selected answer are tied back to their
 * data in two ways: a hidden session id column and each answer row's Tag. The Disconnect and
 * Forget buttons read these from the current row.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RalmeRex.Core.Security;
using RalmeRex.Host.Security;
using RalmeRex.Host.Server;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>
///     Every web page that connected to this PC, and what it's allowed to do — plus the answers you've
///     remembered so you don't have to be asked twice.
/// </summary>
internal sealed class SitesPage : ConsolePage
{
    private readonly ThemedButton _disconnect;
    private readonly DataGridView _decisions = new();
    private readonly Label _decisionsEmpty = Note("No remembered answers. When a page that isn't trusted asks to print, you can tick \"Remember\".");
    private readonly ThemedButton _forget;
    private readonly ThemedButton _forgetAll;
    private readonly DataGridView _sessions = new();
    private readonly Label _sessionsEmpty = Note("No web pages are connected right now. Pages connect when they need a printer.");
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance; a fresh lambda there
    /// would not match and would not be removed.
    /// </summary>
    private readonly Action _changed;

    public SitesPage(ConsoleServices services) : base(services)
    {
        var stack = NewStack();
        stack.Controls.Add(Section("Connected pages"));
        stack.Controls.Add(_sessions);
        stack.Controls.Add(_sessionsEmpty);
        var actions = new ButtonRow();
        _disconnect = actions.Add(new ThemedButton { Text = "Disconnect", Kind = ButtonKind.Danger });
        stack.Controls.Add(actions);

        stack.Controls.Add(Section("Remembered answers"));
        stack.Controls.Add(_decisions);
        stack.Controls.Add(_decisionsEmpty);
        var row = new ButtonRow();
        _forget = row.Add(new ThemedButton { Text = "Forget" });
        _forgetAll = row.Add(new ThemedButton { Text = "Forget all", Kind = ButtonKind.Ghost });
        stack.Controls.Add(row);
        Controls.Add(stack);

        Theme.StyleGrid(_sessions);
        _sessions.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Fill weights are relative, so "page" gets 18 of the 104 total width units. The "id"
        // column exists only to carry the session id for Disconnect and selection restore.
        foreach (var (name, label, weight) in new[]
            { ("id", "", 1), ("page", "Page", 18), ("site", "Verified as", 13), ("access", "Access", 13),
              ("scopes", "May", 22), ("user", "Signed in as", 12), ("expires", "Grant until", 9),
              ("since", "Connected", 9), ("requests", "Requests", 7) })
        {
            var column = _sessions.Columns[_sessions.Columns.Add(name, label)]!;
            column.FillWeight = weight;
            column.Visible = name != "id";
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        Theme.StyleGrid(_decisions);
        _decisions.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (name, label, weight) in new[] { ("origin", "Page", 30), ("decision", "Answer", 12), ("certificate", "Certificate", 34), ("when", "Decided", 20) })
        {
            _decisions.Columns[_decisions.Columns.Add(name, label)]!.FillWeight = weight;
        }

        _disconnect.Click += async (_, _) =>
        {
            // Does nothing when no row is current, when the id cell holds no string, or when no
            // agent exists.
            if (_sessions.CurrentRow?.Cells["id"].Value is not string id || Services.Agent is null)
            {
                return;
            }
            // No RefreshAsync follows, unlike Forget, so the row stays until a Changed
            // notification or the periodic refresh rebuilds the grid.
            await Services.Agent.DisconnectAsync(id);
        };
        _forget.Click += (_, _) =>
        {
            // The Tag was set to the entry in LoadAsync. An answer is identified by origin plus
            // fingerprint, and the fingerprint is null for unsigned pages.
            if (_decisions.CurrentRow?.Tag is not DecisionStore.Entry entry)
            {
                return;
            }
            Services.Decisions.Forget(entry.Origin, entry.Fingerprint);
            RefreshAsync();
        };
        _forgetAll.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Forget every remembered answer? Pages that aren't trusted will ask again.", "Remembered answers",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            Services.Decisions.Clear();
            RefreshAsync();
        };

        // Agent notifications go through OnUi before RefreshAsync touches the grids.
        _changed = () => OnUi(() => RefreshAsync());
        if (Services.Agent is { } agent)
        {
            agent.Changed += _changed;
        }
    }

    public override string Key => "sites";
    public override string Title => "Sites";
    public override string Glyph => "\uE774";
    public override string Subtitle => "Web pages using this PC's printers, and what each one may do.";
    public override TimeSpan? RefreshEvery => TimeSpan.FromSeconds(5);

    private static Label Section(string text) => new() { Text = text, Font = Theme.Heading, AutoSize = true };

    protected override Task LoadAsync()
    {
        // With no agent the list is empty, so the page shows its empty note instead of failing.
        var sessions = (Services.Agent?.Sessions ?? []).OrderBy(s => s.ConnectedAt).ToList();
        // Read before Rows.Clear, which discards the current row. The id is matched again after
        // the rows are re-added.
        var selected = _sessions.CurrentRow?.Cells["id"].Value as string;
        _sessions.Rows.Clear();
        foreach (var session in sessions)
        {
            AddSession(session);
        }
        foreach (DataGridViewRow row in _sessions.Rows)
        {
            if ((string?)row.Cells["id"].Value == selected)
            {
                // The current cell, not only the highlight, moves back to it: Disconnect reads
                // CurrentRow.
                _sessions.CurrentCell = row.Cells["page"];
            }
        }
        // The grid's height covers at most six rows. More sessions than that scroll inside the
        // grid.
        FitHeight(_sessions, sessions.Count, max: 6);
        _sessions.Visible = sessions.Count > 0;
        _sessionsEmpty.Visible = sessions.Count == 0;
        _disconnect.Enabled = sessions.Count > 0;

        var decisions = Services.Decisions.All();
        _decisions.Rows.Clear();
        foreach (var entry in decisions.OrderByDescending(d => d.DecidedAt))
        {
            // A fingerprint shows its first 16 characters followed by "…". For example, a
            // 40-character value shows 16 characters and a 10-character value shows all 10. Local
            // times use the short date and time pattern.
            var row = _decisions.Rows.Add(entry.Origin, entry.Allow ? "Allowed" : "Blocked",
                entry.Fingerprint is null ? "None (unsigned page)" : "SHA-256 " + entry.Fingerprint[..Math.Min(16, entry.Fingerprint.Length)] + "…",
                entry.DecidedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
            _decisions.Rows[row].Tag = entry;
            _decisions.Rows[row].Cells["decision"].Style.ForeColor = entry.Allow ? Theme.Ok : Theme.Bad;
        }
        FitHeight(_decisions, decisions.Count, max: 6);
        _decisions.Visible = decisions.Count > 0;
        _decisionsEmpty.Visible = decisions.Count == 0;
        // Both buttons are disabled when nothing is remembered, so Forget all cannot prompt over
        // an empty store.
        _forget.Enabled = _forgetAll.Enabled = decisions.Count > 0;
        // Controls[0] is the stack added in the constructor. It is laid out again because grid
        // heights and visibility just changed.
        Controls[0].PerformLayout();
        return Task.CompletedTask;
    }

    private void AddSession(ClientSession s)
    {
        var security = s.Security;
        // Grant may be null. In the switch below, the expired-grant arm must stay above the plain
        // Granted arm or expired grants would read "Session grant". Access values not listed still
        // show "Session grant" when a grant exists.
        var grant = security.Grant;
        (string access, StatusTone tone) = security.Access switch
        {
            SessionAccess.Granted when grant is not null && grant.IsExpired(DateTimeOffset.UtcNow) => ("Grant expired", StatusTone.Warn),
            SessionAccess.Granted => ("Session grant", StatusTone.Ok),
            SessionAccess.Signed => ("Signed requests", StatusTone.Ok),
            SessionAccess.PolicyAllowed => ("Allowed by policy", StatusTone.Ok),
            SessionAccess.UserAllowed => ("Allowed by you", StatusTone.Warn),
            SessionAccess.Refused => ("Refused", StatusTone.Bad),
            _ when grant is not null => ("Session grant", StatusTone.Neutral),
            _ => ("Not used yet", StatusTone.Neutral)
        };
        // A grant's own scopes win. Signed and policy-allowed sessions show "Everything",
        // user-allowed ones show the promptable set, and anything else shows a dash.
        var scopes = grant is not null ? Describe(grant.Scopes)
            : security.Access is SessionAccess.Signed or SessionAccess.PolicyAllowed ? "Everything"
            : security.Access is SessionAccess.UserAllowed ? Describe(Scopes.Promptable) : "—";
        // Values follow column order, with the hidden id first. An untrusted certificate shows
        // "Not verified", and a trusted one without a common name shows "Verified".
        var row = _sessions.Rows.Add(s.Id, security.OriginText,
            security.Certificate.IsTrusted ? security.Certificate.CommonName ?? "Verified" : "Not verified",
            access, scopes, grant?.Subject ?? "—",
            grant?.ExpiresAt.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) ?? "—",
            s.ConnectedAt.ToLocalTime().ToString("t", CultureInfo.CurrentCulture),
            security.Requests.ToString(CultureInfo.CurrentCulture));
        if (tone != StatusTone.Neutral)
        {
            // Neutral rows keep the grid's default colour; other tones take the status colour.
            _sessions.Rows[row].Cells["access"].Style.ForeColor = Theme.ForStatus(tone).Fore;
        }
    }

    /// <summary>Turns scopes into words for people. "print, devices.nfc" is not an answer to "what is this allowed to do".</summary>
    internal static string Describe(IEnumerable<string> scopes)
    {
        // Output order follows Scopes.All, not the input. Scopes absent from Scopes.All are
        // dropped, duplicates appear once, and members of All without a phrase show their raw
        // name.
        var given = scopes.ToHashSet(StringComparer.Ordinal);
        var words = Scopes.All.Where(given.Contains).Select(s => s switch
        {
            Scopes.PrintersRead => "see printers",
            Scopes.Print => "print",
            Scopes.PrintersConfigure => "set up printers",
            Scopes.DevicesNfc => "badge reader",
            Scopes.DevicesHid => "scales",
            Scopes.DevicesList => "list devices",
            _ => s
        }).ToList();
        // An empty or entirely unknown list reads "Nothing".
        return words.Count == 0 ? "Nothing" : string.Join(", ", words);
    }

    /// <summary>
    /// Example: with a header of 30 and rows of 22, three rows give 30 + 66 + 2 = 98. Zero rows
    /// still reserve one row, and ten rows are capped at six.
    /// </summary>
    private static void FitHeight(DataGridView grid, int rows, int max) => grid.Height = grid.ColumnHeadersHeight + Math.Clamp(rows, 1, max) * grid.RowTemplate.Height + 2;

    protected override void Dispose(bool disposing)
    {
        // Removes the field-held delegate so the agent stops calling into a disposed page. Nothing
        // was subscribed when Agent is null.
        if (disposing && Services.Agent is not null)
        {
            Services.Agent.Changed -= _changed;
        }
        base.Dispose(disposing);
    }
}
