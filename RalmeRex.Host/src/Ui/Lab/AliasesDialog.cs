/*
 * Shows the logical printer aliases from the machine and user settings files in one grid, and lets
 * the user assign or remove them through SettingsWriter. After each successful write the grid is
 * rebuilt from the files, so it always shows what is stored rather than what was typed. Selecting
 * a row copies its name and printer into the edit fields, so pressing Assign after a selection
 * rewrites that alias. Errors of the caught kinds become a warning and the dialog stays open.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>
/// The logical printers are the stable names that pages and apps print to (<c>"label"</c>). This maps each onto a concrete printer on this
/// PC, in the machine store for everyone or the caller's account for just them.
/// </summary>
internal sealed class AliasesDialog : ThemedDialog
{
    /// <summary>Common logical printer names offered as suggestions. Anything that fits the rules is accepted.</summary>
    private static readonly string[] Suggested = ["label", "document", "receipt", "bin-label", "shipping"];

    private readonly ConsoleServices _services;
    private readonly IReadOnlyList<string> _printers;
    private readonly DataGridView _grid = new() { Height = 210, Width = 560 };
    private readonly ComboBox _alias = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 220 };
    private readonly ComboBox _printer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    /// <summary>
    /// Assigned from the picker that AddField returns in the constructor; AssignAsync reads the
    /// chosen scope from it.
    /// </summary>
    private readonly ComboBox _scope;

    public AliasesDialog(ConsoleServices services, IReadOnlyList<string> printers, string? selected)
        : base("Logical printers", "Web pages print to a logical name such as \"label\" instead of a printer's exact name, and each PC maps it to its own printer. Changing a mapping here takes effect for the next print.", 560)
    {
        _services = services;
        _printers = printers;
        Theme.StyleGrid(_grid);
        _grid.Columns.Add("alias", "Logical name");
        _grid.Columns.Add("printer", "Printer");
        _grid.Columns.Add("scope", "Saved for");
        _grid.Columns[0].Width = 140;
        _grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.Columns[2].Width = 150;
        AddWide(_grid);

        foreach (var sample in Suggested)
        {
            _alias.Items.Add(sample);
        }

        _alias.Text = "label";
        foreach (var printer in printers)
        {
            _printer.Items.Add(printer);
        }

        // A preselected printer is used only if it is still in the list. For example, a printer
        // that is no longer installed falls back to the first entry, and an empty list leaves no
        // selection, which makes Assign do nothing.
        _printer.SelectedItem = selected is not null && printers.Contains(selected) ? selected : printers.Count > 0 ? printers[0] : null;
        AddField("Logical name", _alias, "1-40 letters, digits, '-' or '_'.");
        AddField("Printer", _printer, null);
        _scope = AddField("Save for", SettingsWriter.ScopePicker(services), null);

        var assign = AddButton("Assign", ButtonKind.Primary, DialogResult.None, true);
        assign.Click += async (_, _) => await AssignAsync();
        var remove = AddButton("Remove selected", ButtonKind.Danger, DialogResult.None, true);
        remove.Click += async (_, _) => await RemoveAsync();
        AddButton("Close", ButtonKind.Secondary, DialogResult.Cancel, false);

        _grid.SelectionChanged += (_, _) =>
        {
            var row = _grid.CurrentRow;
            if (row?.Cells[0].Value is string name)
            {
                _alias.Text = name;
            }

            // The printer list is a DropDownList and cannot hold arbitrary text, so a row naming a
            // printer that is not installed leaves the previous selection unchanged.
            if (row?.Cells[1].Value is string printer && _printers.Contains(printer))
            {
                _printer.SelectedItem = printer;
            }
        };

        Reload();
    }

    private void Reload()
    {
        _grid.Rows.Clear();

        var machine = _services.PrinterSettings.Read(_services.PrinterSettings.MachineFile).Aliases;
        // When the user scope is not allowed, an empty map stands in, so every machine alias is
        // shown.
        var user = SettingsWriter.UserScopeAllowed(_services) ? _services.PrinterSettings.Read(_services.PrinterSettings.UserFile).Aliases : new Dictionary<string, string>();

        // An alias held both ways takes the account's value, and the grid says so.
        foreach (var (name, printer) in machine.Where(pair => !user.ContainsKey(pair.Key)))
        {
            _grid.Rows.Add(name, printer, "Everyone on this PC");
        }

        foreach (var (name, printer) in user)
        {
            _grid.Rows.Add(name, printer, "This Windows account");
        }

        // Sorting after both loops interleaves machine and account rows by name.
        _grid.Sort(_grid.Columns[0], ListSortDirection.Ascending);
    }

    private async Task AssignAsync()
    {
        var alias = _alias.Text.Trim();
        // With no printer selected, for example on a PC with no printers, Assign returns silently
        // without a warning.
        if (_printer.SelectedItem is not string printer)
        {
            return;
        }

        try
        {
            // Validation runs before the write, so a rejected name never reaches either settings
            // file.
            JsonPrinterSettingsStore.ValidateAlias(alias);
            await SettingsWriter.SetAliasAsync(this, _services, SettingsWriter.ScopeFrom(_scope, _services), alias, printer);
            Reload();
        }
        catch (Exception ex) when (ex is ProtocolException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Warn(ex.Message, "Not assigned");
        }
    }

    private async Task RemoveAsync()
    {
        // The scope cell holds display text only, so it is checked here and mapped back to a scope
        // below.
        if (_grid.CurrentRow?.Cells[0].Value is not string alias || _grid.CurrentRow.Cells[2].Value is not string scope)
        {
            return;
        }

        try
        {
            // This relies on the grid labels set in Reload. "Everyone on this PC" maps to Machine
            // and any other label maps to User, so changing either label must keep this prefix in
            // step.
            var target = scope.StartsWith("Everyone", StringComparison.Ordinal) ? SettingsScope.Machine : SettingsScope.User;
            // Passing null as the printer is how removal is requested from the same writer that
            // Assign uses.
            await SettingsWriter.SetAliasAsync(this, _services, target, alias, null);
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Warn(ex.Message, "Not removed");
        }
    }
}
