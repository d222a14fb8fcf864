namespace RalmeRex.Host.Ui.Controls;

/// <summary>
/// A row of buttons laid out left to right at their preferred sizes, wrapping onto another line
/// when the width runs out. Its height follows the lines it needs, so it stacks in a StackPanel.
/// </summary>
internal sealed class ButtonRow : Control, IHeightForWidth
{
    public ButtonRow()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
    }

    private int Gap => LogicalToDeviceUnits(8);

    /// <summary>Adds a control to the end of the row and returns it, so a field can hold it.</summary>
    public T Add<T>(T button) where T : Control
    {
        Controls.Add(button);
        return button;
    }

    public int HeightForWidth(int width) => Arrange(width, move: false);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        Arrange(Width, move: true);
        base.OnLayout(levent);
    }

    /// <summary>
    /// Places (or only measures) the visible children and returns the height used. Each line is
    /// as tall as its tallest control; a control wider than the row gets a line of its own.
    /// </summary>
    private int Arrange(int width, bool move)
    {
        int x = 0, y = 0, line = 0;
        foreach (Control control in Controls)
        {
            // While the row itself is hidden every child reads as hidden, so all are measured.
            if (!control.Visible && Visible) continue;
            var size = control.GetPreferredSize(Size.Empty);
            if (x > 0 && x + size.Width > width)
            {
                x = 0;
                y += line + Gap;
                line = 0;
            }
            if (move) control.SetBounds(x, y, size.Width, size.Height);
            x += size.Width + Gap;
            line = Math.Max(line, size.Height);
        }
        return y + line;
    }
}
