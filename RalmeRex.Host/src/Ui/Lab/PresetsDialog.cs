/*
 * Lists the saved driver presets of one printer, marks the one set as default, and lets the user
 * create, edit, delete or make a preset the default. Each action turns the selected list text back
 * into a preset name with Strip, calls the preset store or SettingsWriter, and then calls Reload
 * to rebuild the list. New and edited presets go through Presets.Capture, which receives this
 * dialog's window Handle along with the printer and the name.
 */
using System.Windows.Forms;
using RalmeRex.Core.Printing;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>Lists a printer's saved driver presets; new and edited ones are captured from the
/// printer's own dialog.</summary>
internal sealed class PresetsDialog : ThemedDialog
{
    private readonly ConsoleServices _services;
    private readonly string _printer;
    /// <summary>
    /// Appended to the default preset's name in the list; Strip removes it again before the name is
    /// used.
    /// </summary>
    private const string DefaultMark = "  (default)";
    private readonly ListBox _list = new() { Height = 170, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };

    public PresetsDialog(ConsoleServices services, string printer)
        : base($"Driver presets for {printer}", "A preset is the printer's own settings (media type, quality, darkness, label size) saved under a name. Pages print with it by naming it (options.preset), and the default preset applies when they don't.", 520)
    {
        _services = services; _printer = printer;

        AddWide(_list);
        _list.Width = 520;

        AddButton("New…", ButtonKind.Primary, leftAligned: true).Click += (_, _) => CapturePreset(null);
        AddButton("Edit…", ButtonKind.Secondary, leftAligned: true).Click += (_, _) =>
        {
            if (_list.SelectedItem is string item) CapturePreset(Strip(item));
        };
        AddButton("Make default", ButtonKind.Secondary, leftAligned: true).Click += async (_, _) => await MakeDefaultAsync();
        AddButton("Delete", ButtonKind.Danger, leftAligned: true).Click += (_, _) => Delete();
        AddButton("Close", ButtonKind.Secondary, DialogResult.Cancel);

        Reload();
    }

    /// <summary>
    /// "Thermal  (default)" becomes "Thermal"; a name without the suffix is returned unchanged.
    /// </summary>
    private static string Strip(string item) => item.EndsWith(DefaultMark, StringComparison.Ordinal)
        ? item[..^DefaultMark.Length] : item;

    private void Reload()
    {
        // Null when the printer has no saved settings, and then no item is marked.
        var defaultName = _services.PrinterSettings.Get(_printer)?.DefaultPreset;
        _list.Items.Clear();
        foreach (var name in _services.Presets.List(_printer))
            _list.Items.Add(name == defaultName ? name + DefaultMark : name);
        // Selects the first item, so Edit, Make default and Delete have a target right away.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void CapturePreset(string? existing)
    {
        // Edit passes the existing name and skips the prompt. New suggests "Default"; cancelling
        // (null) or a blank name returns without capturing.
        var name = existing ?? InputDialog.Ask(this, "New preset", $"Name for the new preset on {_printer}. You'll choose its settings in the printer's own dialog next.", "Default")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            // The list is reloaded only when Capture returns true.
            if (_services.Presets.Capture(Handle, _printer, name)) Reload();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Warn($"Could not open the printer's settings: {ex.Message}", null);
        }
    }

    private async Task MakeDefaultAsync()
    {
        if (_list.SelectedItem is not string item) return;
        var name = Strip(item);
        // User scope when it is allowed, otherwise machine scope.
        var scope = SettingsWriter.UserScopeAllowed(_services) ? SettingsScope.User : SettingsScope.Machine;
        try
        {
            // The with-expression copies the record it is given, changing only DefaultPreset.
            await SettingsWriter.UpdatePrinterAsync(this, _services, scope, _printer, s => s with { DefaultPreset = name });
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Warn(ex.Message, null);
        }
    }

    private void Delete()
    {
        if (_list.SelectedItem is not string item) return;
        var name = Strip(item);
        if (MessageBox.Show(this, $"Delete the preset \"{name}\"?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // A false result is reported as a machine-wide preset; the list is reloaded either way.
        if (!_services.Presets.Delete(_printer, name))
            Warn("This preset was installed for everyone on this PC by IT, so it can't be deleted here.", null);
        Reload();
    }
}
