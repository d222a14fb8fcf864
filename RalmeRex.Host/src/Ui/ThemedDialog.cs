using System.ComponentModel;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui;

/// <summary>
/// The base of every dialog: a heading with an intro paragraph, then labelled fields and
/// full-width controls in one column, then a button bar. Wizards rebuild the body step by step
/// with <see cref="ClearStep"/>. The dialog sizes itself to its content.
/// </summary>
internal class ThemedDialog : Form
{
    private readonly TableLayoutPanel _root = new()
    {
        ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty,
        Location = Point.Empty,
    };
    private readonly FlowLayoutPanel _header = new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(24, 20, 24, 4), Margin = Padding.Empty,
    };
    private readonly Label _heading = new() { AutoSize = true, Font = Theme.Heading, Margin = new Padding(0, 0, 0, 8) };
    private readonly Label _intro = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
    private readonly TableLayoutPanel _body = new()
    {
        ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(24, 8, 24, 20), Margin = Padding.Empty,
    };
    private readonly TableLayoutPanel _bar = new()
    {
        ColumnCount = 3, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Dock = DockStyle.Fill, Padding = new Padding(24, 14, 24, 14), Margin = Padding.Empty,
        Tag = ThemeRole.Window,
    };
    private readonly FlowLayoutPanel _left = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    private readonly FlowLayoutPanel _right = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Right };
    private readonly int _width;

    /// <param name="title">The caption and the heading.</param>
    /// <param name="intro">The paragraph under the heading; null or empty shows none.</param>
    /// <param name="width">
    /// The content column's width in DIPs: the intro wraps to it and the fields line up in it.
    /// Zero lets the column follow its widest control.
    /// </param>
    /// <param name="minDialogWidth">
    /// The narrowest the dialog's client area may get in DIPs, so a wizard keeps its width when a
    /// step has little in it. Zero sets no floor.
    /// </param>
    public ThemedDialog(string title, string? intro = null, int width = 0, int minDialogWidth = 0)
    {
        _width = width;
        Text = title;
        Font = Theme.Body;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The body is a surface; the button bar under it sits on the window colour.
        Tag = ThemeRole.Surface;
        if (minDialogWidth > 0)
            MinimumSize = SizeFromClientSize(new Size(LogicalToDeviceUnits(minDialogWidth), 0)) with { Height = 0 };

        _heading.Text = title;
        // Without a fixed width the intro wraps where the floor, or a readable default, puts it.
        var wrap = width > 0 ? width : Math.Max(400, minDialogWidth - 48);
        _intro.MaximumSize = new Size(LogicalToDeviceUnits(wrap), 0);
        Intro = intro ?? "";
        _header.Controls.Add(_heading);
        _header.Controls.Add(_intro);

        if (width > 0) _body.MinimumSize = new Size(LogicalToDeviceUnits(width + 48), 0);
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _bar.Controls.Add(_left, 0, 0);
        _bar.Controls.Add(_right, 2, 0);

        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_body, 0, 1);
        _root.Controls.Add(_bar, 0, 2);
        Controls.Add(_root);

        // Coloured now so the frame, made before the first load, already matches.
        Theme.Apply(this);
        Theme.Changed += OnThemeChanged;
    }

    /// <summary>The paragraph under the heading. Setting it empty hides it.</summary>
    [DefaultValue("")]
    public string Intro
    {
        get => _intro.Text;
        set
        {
            _intro.Text = value ?? "";
            _intro.Visible = _intro.Text.Length > 0;
        }
    }

    /// <summary>Adds a control across the whole column and returns it.</summary>
    public T AddWide<T>(T control) where T : Control
    {
        control.Margin = new Padding(0, 4, 0, 8);
        // With a fixed column a wide control spans it exactly; a text box's AutoSize is its height only.
        if (_width > 0 && (!control.AutoSize || control is TextBoxBase)) control.Width = LogicalToDeviceUnits(_width);
        var row = NextRow();
        _body.Controls.Add(control, 0, row);
        _body.SetColumnSpan(control, 2);
        return control;
    }

    /// <summary>
    /// Adds a labelled field: the label on the left, the control on the right with an optional
    /// hint in small muted print under it. Returns the control.
    /// </summary>
    public T AddField<T>(string label, T control, string? hint = null) where T : Control
    {
        var row = NextRow();
        _body.Controls.Add(new Label
        {
            Text = label, AutoSize = true, Margin = new Padding(0, 7, 16, 6),
        }, 0, row);
        // A plain text value sits on the label's line; an input box is taller, so it starts higher.
        control.Margin = new Padding(0, control is Label ? 7 : 3, 0, hint is null ? 6 : 0);
        if (hint is null)
        {
            _body.Controls.Add(control, 1, row);
            return control;
        }

        var cell = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty,
        };
        cell.Controls.Add(control);
        cell.Controls.Add(new Label
        {
            Text = hint, AutoSize = true, Font = Theme.Small, Tag = ThemeRole.Muted, Margin = new Padding(0, 2, 0, 8),
            MaximumSize = new Size(Math.Max(control.Width, LogicalToDeviceUnits(Math.Max(_width, 400) - 160)), 0),
        });
        _body.Controls.Add(cell, 1, row);
        return control;
    }

    /// <summary>
    /// Adds a button to the bar, on the right in call order or on the left when
    /// <paramref name="leftAligned"/>. A primary button is the one Enter presses (the first such),
    /// a Cancel one the one Escape presses.
    /// </summary>
    public Button AddButton(string text, ButtonKind kind, DialogResult result = DialogResult.None, bool leftAligned = false)
    {
        var button = new ThemedButton
        {
            Text = text, Kind = kind, DialogResult = result,
            Margin = leftAligned ? new Padding(0, 0, 8, 0) : new Padding(8, 0, 0, 0),
        };
        (leftAligned ? _left : _right).Controls.Add(button);
        if (kind == ButtonKind.Primary && AcceptButton is null) AcceptButton = button;
        if (result == DialogResult.Cancel) CancelButton = button;
        return button;
    }

    /// <summary>
    /// Removes the current step's fields, wide controls and buttons so the next step can be built.
    /// They are disposed once the current event is over, since the click that moves on usually
    /// comes from one of them.
    /// </summary>
    public void ClearStep()
    {
        var old = _body.Controls.Cast<Control>().Concat(_left.Controls.Cast<Control>())
            .Concat(_right.Controls.Cast<Control>()).ToList();
        _body.SuspendLayout();
        _body.Controls.Clear();
        _body.RowStyles.Clear();
        _body.RowCount = 0;
        _body.ResumeLayout();
        _left.Controls.Clear();
        _right.Controls.Clear();
        AcceptButton = null;
        CancelButton = null;
        if (IsHandleCreated) BeginInvoke(() => old.ForEach(c => c.Dispose()));
        else old.ForEach(c => c.Dispose());
    }

    /// <summary>Styles what a step added after the dialog was first themed.</summary>
    public void ThemeNewControls()
    {
        Theme.Apply(this);
        if (IsHandleCreated) Theme.ApplyNative(this);
    }

    /// <summary>A warning box owned by this dialog; the title defaults to the dialog's caption.</summary>
    public void Warn(string message, string? title = null) =>
        MessageBox.Show(this, message, title ?? Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    private int NextRow()
    {
        var row = _body.RowCount;
        _body.RowCount = row + 1;
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        return row;
    }

    protected override void OnLoad(EventArgs e)
    {
        Theme.Apply(this);
        base.OnLoad(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyFrame(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The native parts exist only now.
        Theme.ApplyFrame(this);
    }

    /// <summary>Follows a theme change while open; the event comes from another thread.</summary>
    private void OnThemeChanged()
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() =>
        {
            Theme.Apply(this);
            Theme.ApplyFrame(this);
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Theme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }
}
