using System.ComponentModel;

namespace RalmeRex.Host.Ui.Controls;

/// <summary>
/// A vertical stack that lays out its visible children at full width, one
/// below the other. Each child is sized by IHeightForWidth, by its preferred
/// size when AutoSize is set, or else by its own height; the scroll extent
/// follows the total.
/// </summary>
sealed class StackPanel : Panel
{
    [DefaultValue(12)]
    public int Spacing { get; set; } = 12;

    private bool _laying;

    public StackPanel()
    {
        AutoScroll = true;
        DoubleBuffered = true;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // SetBounds on the children raises layout again; this flag keeps that nested pass from
        // running while this one is in progress.
        if (_laying) return;
        _laying = true;
        try
        {
            // Width is kept at no less than 10 px, even when the client area is narrower than the
            // padding.
            var width = Math.Max(10, ClientSize.Width - Padding.Horizontal);
            // Adding the scroll offset, which is zero or negative, places the children relative to
            // the scrolled view.
            var y = Padding.Top + AutoScrollPosition.Y;
            var neededHeight = Padding.Vertical;
            var controls = Controls.Cast<Control>().Where(c => c.Visible).ToList();
            foreach (var control in controls)
            {
                int height;
                if (control is IHeightForWidth wrapper) height = wrapper.HeightForWidth(width);
                else if (control.AutoSize)
                    height = control.GetPreferredSize(new Size(width, 0)).Height;
                else height = control.Height;
                control.SetBounds(Padding.Left, y, width, height);
                var consumed = height + LogicalToDeviceUnits(Spacing);
                y += consumed;
                neededHeight += consumed;
            }

            // Spacing goes only between children, so the amount added after the last one is taken
            // back.
            if (controls.Count > 0) neededHeight -= LogicalToDeviceUnits(Spacing);
            AutoScrollMinSize = new Size(0, neededHeight);
        }
        finally { _laying = false; }
        // The base layout, which this override replaces, is what shows the scroll bars for that extent.
        AdjustFormScrollbars(AutoScroll);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        // A width change can change child heights, so layout is done again on every resize.
        PerformLayout();
    }
}
