using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>A one-line question in a themed dialog, such as a name for a new preset.</summary>
internal static class InputDialog
{
    /// <summary>The text entered, or null when the dialog was cancelled.</summary>
    public static string? Ask(IWin32Window owner, string title, string prompt, string initial)
    {
        using var dialog = new ThemedDialog(title, prompt, width: 380);
        var box = dialog.AddWide(new TextBox { Text = initial });
        dialog.AddButton("OK", ButtonKind.Primary, DialogResult.OK);
        dialog.AddButton("Cancel", ButtonKind.Secondary, DialogResult.Cancel);
        // The suggestion starts selected, so typing replaces it.
        dialog.Shown += (_, _) => { box.Focus(); box.SelectAll(); };
        return dialog.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
