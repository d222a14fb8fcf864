using RalmeRex.Core.Security;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui;

/// <summary>
/// Asks the person at the PC whether a page that can't prove who it is may go ahead, and whether
/// to remember the answer for that page. Block is the default: Enter, Escape and closing the
/// window all refuse, and closing the window never remembers anything.
/// </summary>
internal sealed class PromptDialog : ThemedDialog
{
    private readonly CheckBox _remember;

    public PromptDialog(PromptRequest request, Icon? icon)
        : base("Allow this page to use your printers?", $"{request.Origin} wants to {request.Action}.", width: 440)
    {
        Text = "RalmeRex";
        if (icon is not null)
        {
            Icon = icon;
            ShowIcon = true;
        }
        // It comes from the background, so it has to surface over the browser that caused it.
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;

        var certificate = request.Certificate;
        AddField("Page", new Label { Text = request.Origin, AutoSize = true, MaximumSize = new Size(300, 0) });
        AddField("Certificate", new Label
        {
            Text = certificate.IsTrusted
                ? certificate.CommonName + (certificate.Organization is { } org ? " (" + org + ")" : "")
                : certificate.Message,
            AutoSize = true, MaximumSize = new Size(300, 0),
            Tag = certificate.IsTrusted ? ThemeRole.Ok : ThemeRole.Warn,
        });
        AddWide(new Label
        {
            Text = "Only allow it if you know this site and expected it to print from here. "
                   + "It has not been approved by your IT department.",
            AutoSize = true, MaximumSize = new Size(440, 0), Tag = ThemeRole.Muted,
        });
        _remember = AddWide(new CheckBox { Text = "Remember my answer for this page", AutoSize = true });

        AddButton("Allow", ButtonKind.Secondary, DialogResult.Yes);
        var block = AddButton("Block", ButtonKind.Primary, DialogResult.No);
        AcceptButton = block;
        CancelButton = block;
        Shown += (_, _) => { Activate(); block.Focus(); };
    }

    /// <summary>True only when Allow was chosen.</summary>
    public bool Allowed => DialogResult == DialogResult.Yes;

    /// <summary>True when an answer was chosen with a button and Remember was ticked.</summary>
    public bool Remember => DialogResult is DialogResult.Yes or DialogResult.No && _remember.Checked;
}
