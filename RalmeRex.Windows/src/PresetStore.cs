using RalmeRex.Windows.Native;

namespace RalmeRex.Windows;

/// <summary>
/// Persists the printer's DevMode per named preset
/// (<c>&lt;directory&gt;\&lt;printer name&gt;\&lt;preset name&gt;.devmode</c>,
/// plus an optional machine-wide directory for admin-seeded presets). Capture saves the printer's
/// current defaults under the preset name.
/// </summary>
public sealed class PresetStore(string userDirectory, string? machineDirectory = null)
{
    /// <summary>The saved raw DevMode for a preset, or null when it doesn't exist here.</summary>
    public byte[]? Load(string printerName, string presetName)
    {
        // User directory is searched first, so a user preset shadows a machine preset with the
        // same sanitized name.
        foreach (var dir in Directories())
        {
            var path = PathFor(dir, printerName, presetName);
            if (File.Exists(path)) return File.ReadAllBytes(path);
        }
        return null;
    }

    /// <summary>Preset names for a printer, user presets first then machine ones, deduplicated.</summary>
    public IReadOnlyList<string> List(string printerName) =>
        Directories()
            .Select(d => Path.Combine(d, Sanitize(printerName)))
            .Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*.devmode"), (_, f) => Path.GetFileNameWithoutExtension(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public void Save(string printerName, string presetName, byte[] devMode)
    {
        // Saves always go to the user directory; machine presets are read-only here and get
        // shadowed rather than overwritten.
        var path = PathFor(userDirectory, printerName, presetName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, devMode);
    }

    public bool Delete(string printerName, string presetName)
    {
        // Only user presets can be deleted; a machine preset of the same name remains and becomes
        // visible again to Load.
        var path = PathFor(userDirectory, printerName, presetName);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>Merge the printer's current defaults with the user UI bits and save under the preset name.</summary>
    public bool Capture(nint owner, string printerName, string presetName)
    {
        using var printer = PrinterHandle.Open(printerName);
        // An existing preset, user or machine, is the starting point so its settings carry over;
        // otherwise the printer's defaults are used.
        var baseline = Load(printerName, presetName) is { } existing ? new DevMode(existing) : DevMode.GetDefault(printer);
        var merged = baseline.Merge(printer, true, owner);
        // Null from Merge means nothing is saved and the existing preset stays as it was.
        if (merged is null) return false;
        Save(printerName, presetName, merged.Bytes);
        return true;
    }

    private IEnumerable<string> Directories()
    {
        yield return userDirectory;
        if (machineDirectory is not null) yield return machineDirectory;
    }

    private static string PathFor(string dir, string printer, string preset) =>
        Path.Combine(dir, Sanitize(printer), Sanitize(preset) + ".devmode");

    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Names differing only in invalid characters collide, e.g. "A/B" and "A:B" both become
        // "A_B".
        var clean = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Rejects names that are empty or only dots after trimming, which would not give a usable
        // file name.
        if (clean.Length == 0 || clean.Trim('.').Length == 0)
            throw new ArgumentException("Invalid name.", nameof(name));
        return clean;
    }
}
