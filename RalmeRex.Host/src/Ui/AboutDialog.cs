/*
 * Builds the about dialog entirely in its constructor, adding a meter plate, labelled value rows,
 * a notices link, a muted footer line and a Close button through the ThemedDialog helpers, in that
 * sequence. The version text comes from the assembly's informational version, falling back to
 * ProtocolInfo.AgentVersion. Clicking the link asks Notices for a file path and hands it to the
 * shell. Notices first looks beside the executable, then writes the embedded resource to the temp
 * folder. MeterPlate paints a dark rounded backing and lays the NixieMeter out inside it with a
 * fixed inset.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RalmeRex.Core.Protocol;
using RalmeRex.Host.Ui.Controls;
using RalmeRex.Host.Ui.Lab;

namespace RalmeRex.Host.Ui;

/// <summary>
/// The about dialog: version, build, protocol, runtime, publisher and third-party notices.
/// </summary>
internal sealed class AboutDialog : ThemedDialog
{
    public const string Codename = "Future Gadget #48";

    public AboutDialog() : base(
        "RalmeRex",
        "Silent printing from web pages to the printers on this PC, with certificates you control.", width: 440)
    {
        // The meter value is read once, when the dialog is built, and is not refreshed while the
        // dialog stays open.
        AddWide(new MeterPlate { Height = 104, Width = 440 }).Meter.Value = HealthReport.MeterValue;

        // When the assembly has no informational version attribute, the protocol's agent version
        // is used instead; it has no '+' part, so no Build row appears.
        var info = typeof(AboutDialog).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? ProtocolInfo.AgentVersion;
        // Takes the text after '+' as the build. For example, "2.1.0+abcdef1234567890" gives
        // "abcdef1234567890", which the Build row shortens to "abcdef123456". Without a '+', the Build
        // row is omitted.
        var build = info.Contains('+') ? info[(info.IndexOf('+') + 1)..] : null;

        AddField("Version", Value($"{ProtocolInfo.AgentVersion} · {Codename}"));
        if (build is not null) AddField("Build", Value(build.Length > 12 ? build[..12] : build));
        AddField("Protocol", Value($"v{ProtocolInfo.ProtocolVersion} (session grants)"));
        AddField("Runtime", Value(RuntimeInformation.FrameworkDescription));
        AddField("Publisher", Value("TaltaVio Solutions LLC"));

        var credits = new LinkLabel { Text = "Third-party notices", AutoSize = true };
        credits.LinkClicked += (_, _) =>
        {
            // When no notices file can be found or written, the click does nothing.
            var notices = Notices();
            if (notices is not null)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(notices)
                { UseShellExecute = true });
        };
        AddField("Credits", credits);

        AddWide(new Label
        {
            Text = "El Psy Kongroo.", AutoSize = true,
            Font = new Font(Theme.UiFamily, 9f, FontStyle.Italic), Tag = ThemeRole.Muted,
        });

        AddButton("Close", ButtonKind.Primary, DialogResult.OK);
    }

    private static Label Value(string text) => new() { Text = text, AutoSize = true };

    /// <summary>The notices file beside the executable, or else the embedded copy written out to
    /// the temp folder so the shell can open it.</summary>
    private static string? Notices()
    {
        var onDisk = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.md");
        if (File.Exists(onDisk)) return onDisk;
        try
        {
            using var stream = typeof(AboutDialog).Assembly
                .GetManifestResourceStream("RalmeRex.THIRD-PARTY-NOTICES.md");
            if (stream is null) return null;
            // The name is fixed, so File.Create overwrites the previous copy on each click.
            var path = Path.Combine(Path.GetTempPath(), "RalmeRex-THIRD-PARTY-NOTICES.md");
            using var file = File.Create(path);
            stream.CopyTo(file);
            return path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The dark rounded plate behind the nixie meter.</summary>
    private sealed class MeterPlate : Control
    {
        public NixieMeter Meter { get; } = new();

        public MeterPlate()
        {
            // Painting everything in WM_PAINT into a double buffer avoids flicker, and
            // ResizeRedraw repaints the rounded outline whenever the size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            Controls.Add(Meter);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The 10-unit inset applies on all four sides, so 20 is subtracted from each
            // dimension; at 150% scaling the inset is 15 px and 30 px is subtracted.
            var inset = LogicalToDeviceUnits(10);
            Meter.SetBounds(inset, inset, Width - LogicalToDeviceUnits(20), Height - LogicalToDeviceUnits(20));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Theme.HighQuality(e.Graphics);
            // Clearing to the parent's colour makes the corners outside the rounded body blend in,
            // with Theme.Surface used when the control has no parent.
            e.Graphics.Clear(Parent?.BackColor ?? Theme.Surface);
            using var body = Theme.RoundedRect(
                new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), LogicalToDeviceUnits(10));
            using var brush = new SolidBrush(Theme.MeterBody);
            e.Graphics.FillPath(brush, body);
        }
    }
}
