using RalmeRex.Core.Printing;
using RalmeRex.Core.Security;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>Writing printer settings, either for this Windows account or for everyone on the PC.</summary>
internal static class SettingsWriter
{
    /// <summary>Centre-managed machines can lock staff out of their own settings.</summary>
    public static bool UserScopeAllowed(ConsoleServices s) => !s.Policy.Policy.LockUserSettings;

    /// <summary>
    /// User scope writes straight to the account's file and always returns true. Machine scope
    /// returns whatever MachineSettings.RequestAsync reports.
    /// </summary>
    public static async Task<bool> UpdatePrinterAsync(IWin32Window owner,
        ConsoleServices s, SettingsScope scope, string printer, Func<PrinterSettings, PrinterSettings> update)
    {
        if (scope == SettingsScope.User)
        {
            // Writes straight to this account's own file.
            s.PrinterSettings.UpdatePrinter(s.PrinterSettings.UserFile, printer, update);
            return true;
        }
        // Only this printer's entry changes; everything else in the machine file is written
        // back unchanged.
        var current = s.PrinterSettings.Read(s.PrinterSettings.MachineFile);
        // WithPrinter builds the new machine file contents from what was just read.
        var next = JsonPrinterSettingsStore.WithPrinter(current, printer, update);
        // The machine file is not written here; the merged settings are handed to
        // MachineSettings.RequestAsync, which decides the result.
        return await MachineSettings.RequestAsync(owner, next);
    }

    public static async Task<bool> SetAliasAsync(IWin32Window owner,
        ConsoleServices s, SettingsScope scope, string alias, string printer)
    {
        if (scope == SettingsScope.User)
        {
            s.PrinterSettings.SetAlias(s.PrinterSettings.UserFile, alias, printer);
            return true;
        }
        // Like UpdatePrinterAsync: the current machine file is read, only the alias is changed,
        // and the whole file is passed to RequestAsync.
        var current = s.PrinterSettings.Read(s.PrinterSettings.MachineFile);
        var next = JsonPrinterSettingsStore.WithAlias(current, alias, printer);
        return await MachineSettings.RequestAsync(owner, next);
    }

    /// <summary>"Who does this apply to?"</summary>
    public static ComboBox ScopePicker(ConsoleServices s)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        // When user settings are locked, only the machine entry is added. Index 0 then means
        // machine scope, which ScopeFrom allows for.
        if (UserScopeAllowed(s)) combo.Items.Add("Just me (this Windows account)");
        combo.Items.Add("Everyone on this PC (asks for an administrator)");
        combo.SelectedIndex = 0;
        return combo;
    }

    /// <summary>
    /// Index 0 means User only while user scope is allowed. Otherwise every choice maps to Machine.
    /// </summary>
    public static SettingsScope ScopeFrom(ComboBox picker, ConsoleServices s)
        => UserScopeAllowed(s) && picker.SelectedIndex == 0 ? SettingsScope.User : SettingsScope.Machine;
}
