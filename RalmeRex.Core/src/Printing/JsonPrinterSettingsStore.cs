using System.IO;
using System.Text.Json;

namespace RalmeRex.Core.Printing;

/// <summary>
/// Persists settings in up to two JSON files, which merge rather than compete: the
/// machine-wide file is the base layer and the per-user file overlays it field by field.
///
/// Read lenient, write atomic. An unreadable settings file degrades to defaults so one bad
/// edit never keeps a print server down; a rewrite goes through a temporary file. Writes to a
/// file are serialized inside the store so concurrent queue items and UI edits cannot interleave.
/// </summary>
public sealed class JsonPrinterSettingsStore : IPrinterSettingsStore
{
    private readonly string _machineFile;
    private readonly string _userFile;
    private readonly Func<bool>? _userFileEnabled;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (DateTime Stamp, FileShape? Shape)> _cache = new();

    public JsonPrinterSettingsStore(string machineFile, string userFile, Func<bool>? userFileEnabled = null)
    {
        _machineFile = machineFile;
        _userFile = userFile;
        _userFileEnabled = userFileEnabled;
    }

    public string MachineFile => _machineFile;

    public string UserFile => _userFile;

    /// <summary>Whether the per-user layer is read at all. Evaluated on every read, so the
    /// host can stop consulting it without changing what is on disk.</summary>
    public bool UserSettingsEnabled => _userFileEnabled?.Invoke() ?? true;

    public PrinterSettings? Get(string printerName)
    {
        PrinterSettings? machine = null;
        // Machine layer is read first; the user layer below may then supply fields over it. A
        // missing file, a file that failed to parse, or no entry each leave the value null.
        Load(_machineFile)?.Printers.TryGetValue(printerName, out machine);

        PrinterSettings? user = null;
        // Checked per call, so turning the user layer off takes effect on the next read without
        // clearing the cache.
        if (UserSettingsEnabled)
            Load(_userFile)?.Printers.TryGetValue(printerName, out user);

        // Null only when neither layer mentions the printer; one layer alone still goes through
        // Merge.
        if (machine is null && user is null)
            return null;

        return PrinterSettings.Merge(machine, user);
    }

    public string? ResolveAlias(string alias) => Aliases().TryGetValue(alias, out var printer) ? printer : null;

    public IReadOnlyDictionary<string, string> Aliases()
    {
        // Case-insensitive, so "Label" and "label" in different layers collapse to one alias and
        // the later layer wins.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (alias, printer) in Load(_machineFile)?.Aliases ?? new Dictionary<string, string>())
            merged[alias] = printer;

        if (UserSettingsEnabled)
        {
            // User layer overrides, mirroring PrinterSettings.Merge — a user can
            // repoint a machine-wide alias at their own copy of the printer.
            foreach (var (alias, printer) in Load(_userFile)?.Aliases ?? new Dictionary<string, string>())
                merged[alias] = printer;
        }

        return merged;
    }

    /// <summary>For the UI: the raw file shapes, each layer exactly as written.</summary>
    public FileShape Read(string file) => Load(file) ?? new FileShape();

    public void UpdatePrinter(string file, string printerName, Func<PrinterSettings, PrinterSettings> update) =>
        Mutate(file, data =>
        {
            // Missing entry starts from a default-valued PrinterSettings, so the update function
            // never sees null.
            var current = data.Printers.TryGetValue(printerName, out var existing)
                ? existing
                : new PrinterSettings();

            var next = update(current);

            // Equality with a fresh PrinterSettings relies on value equality; an update that
            // clears every field deletes the entry rather than writing an empty object.
            if (next is null || next == new PrinterSettings())
                data.Printers.Remove(printerName);   // keep the file free of empty entries
            else
                data.Printers[printerName] = next;
        });

    public void SetAlias(string file, string alias, string? printerName)
    {
        // Validated before taking the lock, so a bad alias throws without touching the file.
        ValidateAlias(alias);

        Mutate(file, data =>
        {
            // Null, empty or whitespace printer name means remove the alias; removing one that
            // does not exist is a no-op.
            if (string.IsNullOrWhiteSpace(printerName))
                data.Aliases.Remove(alias);
            else
                data.Aliases[alias] = printerName;
        });
    }

    /// <summary>An alias is how a printer is addressed from other code, so it must be a
    /// stable token: letters, digits, hyphen and underscore, first character a letter or
    /// digit, at most 40 characters.</summary>
    public static void ValidateAlias(string alias)
    {
        if (!AliasPattern.IsMatch(alias))
        {
            throw new RalmeRex.Core.Protocol.ProtocolException(
                RalmeRex.Core.Protocol.ErrorCodes.BadRequest,
                $"Alias \"{alias}\" is invalid. Use 1-40 letters, digits, '-' or '_'.");
        }
    }

    private static readonly System.Text.RegularExpressions.Regex AliasPattern =
        new("^[A-Za-z0-9][A-Za-z0-9_-]{0,39}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>A deep copy a caller may edit without touching the load cache, which
    /// returns cached objects directly.</summary>
    public static FileShape Copy(FileShape shape) => new()
    {
        Printers = new Dictionary<string, PrinterSettings>(shape.Printers, StringComparer.OrdinalIgnoreCase),
        Aliases = new Dictionary<string, string>(shape.Aliases, StringComparer.OrdinalIgnoreCase),
    };

    public static string Serialize(FileShape shape) => JsonSerializer.Serialize(shape, IndentedOptions);

    // Lenient on the way in: comments and trailing commas are accepted. ?? on the
    // dictionaries because a file may set either of them to null explicitly.
    public static FileShape Deserialize(string json)
    {
        // A file holding the JSON literal null deserializes to null and falls back to an empty
        // shape.
        var shape = JsonSerializer.Deserialize<FileShape>(json, Options) ?? new FileShape();
        // Rebuilt with a case-insensitive comparer because the deserializer creates dictionaries
        // with its default ordinal comparer. Keys that differ only in case make this constructor
        // throw ArgumentException, which Load treats as an unreadable file.
        shape.Printers = new Dictionary<string, PrinterSettings>(
            shape.Printers ?? new(), StringComparer.OrdinalIgnoreCase);
        shape.Aliases = new Dictionary<string, string>(
            shape.Aliases ?? new(), StringComparer.OrdinalIgnoreCase);
        return shape;
    }

    /// <summary>Everything wrong with a profile, as human-readable sentences. Empty means
    /// valid.</summary>
    public static IReadOnlyList<string> Validate(FileShape shape)
    {
        var problems = new List<string>();

        foreach (var (alias, printer) in shape.Aliases)
        {
            if (!AliasPattern.IsMatch(alias))
                problems.Add($"Alias \"{alias}\" is invalid.");
            // 256 characters is the upper bound for a printer name, the same limit as printer
            // entry keys below.
            if (string.IsNullOrWhiteSpace(printer) || printer.Length > 256)
                problems.Add($"Alias \"{alias}\" names no printer.");
        }

        foreach (var (name, settings) in shape.Printers)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 256)
                problems.Add("A printer entry has no name.");

            // && binds tighter than ||, so each offset is tested on its own; either one beyond 50
            // mm in either direction fails.
            if (settings.OffsetXmm is { } x && Math.Abs(x) > 50 || settings.OffsetYmm is { } y && Math.Abs(y) > 50)
                problems.Add($"{name}: offsets must be within 50 mm.");

            if (settings.HeadWidthMm is { } head && (head < 10 || head > 400))
                problems.Add($"{name}: printhead width must be 10-400 mm.");

            if (settings.Dpi is { } dpi && (dpi < 72 || dpi > 2400))
                problems.Add($"{name}: resolution must be 72-2400 dpi.");

            // Parse falling back to Unknown is taken as "not recognised", so a language string
            // that maps to Unknown is reported as unknown.
            if (settings.Language is { } language && RalmeRex.Core.Languages.PrinterLanguages.Parse(language) == RalmeRex.Core.Languages.PrinterLanguage.Unknown)
                problems.Add($"{name}: unknown language \"{language}\".");

            if (settings.DefaultPreset is { } preset && preset.Length > 100)
                problems.Add($"{name}: preset name is too long.");
        }

        return problems;
    }

    /// <summary>Replace a file's whole content. For the UI.</summary>
    public void Write(string file, FileShape shape)
    {
        using (_gate.EnterScope())
            WriteLocked(file, shape);
    }

    private void WriteLocked(string file, FileShape shape)
    {
        // GetDirectoryName returns null for a root path, so a file passed with no directory part
        // would fail here.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // Temp-file-then-rename: a crash or a full disk leaves the old profile intact
        // rather than a truncated one.
        var temp = file + ".tmp";
        File.WriteAllText(temp, Serialize(shape));
        // overwrite: true replaces the target in one move, so readers see either the old or the
        // new file.
        File.Move(temp, file, overwrite: true);

        // Dropping the entry forces the next Load to re-read even if the timestamp resolution
        // hides the change.
        _cache.Remove(file);
    }

    private void Mutate(string file, Action<FileShape> change)
    {
        using (_gate.EnterScope())
        {
            // Copy before changing, since Load hands out the cached instance and other readers may
            // hold it.
            var data = Copy(Load(file) ?? new FileShape());
            change(data);
            // The write stays inside the same lock as the read, so two mutations cannot both start
            // from the same old content.
            WriteLocked(file, data);
        }
    }

    /// <summary>What <see cref="UpdatePrinter"/> does, as a pure function on a copy.</summary>
    public static FileShape WithPrinter(FileShape shape, string printerName, Func<PrinterSettings, PrinterSettings> update)
    {
        var copy = Copy(shape);
        var current = copy.Printers.TryGetValue(printerName, out var existing) ? existing : new PrinterSettings();
        var next = update(current);

        if (next is null || next == new PrinterSettings())
            copy.Printers.Remove(printerName);
        else
            copy.Printers[printerName] = next;

        return copy;
    }

    public static FileShape WithAlias(FileShape shape, string alias, string? printerName)
    {
        ValidateAlias(alias);

        var copy = Copy(shape);
        if (string.IsNullOrWhiteSpace(printerName)) copy.Aliases.Remove(alias);
        else copy.Aliases[alias] = printerName;
        return copy;
    }

    private FileShape? Load(string file)
    {
        // Existence and timestamp are read outside the lock; the cache is keyed on the stamp, so a
        // rewrite with a new time is re-read.
        if (!File.Exists(file)) return null;

        var stamp = File.GetLastWriteTimeUtc(file);
        using (_gate.EnterScope())
        {
            if (_cache.TryGetValue(file, out var cached) && cached.Stamp == stamp)
                return cached.Shape;

            try
            {
                // A parse failure is not cached, so a broken file is re-read and re-parsed on
                // every call until fixed.
                var shape = Deserialize(File.ReadAllText(file));
                _cache[file] = (stamp, shape);
                return shape;
            }
            catch (Exception ex) when (ex is JsonException or IOException or ArgumentException)
            {
                // Degrade to defaults rather than crash a print server that also owns a queue.
                return null;
            }
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Copies Options, so written files use the same naming and null handling as reads.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedOptions = new(Options) { WriteIndented = true };

    /// <summary>One settings file as it lives on disk. Comments are accepted on the way
    /// in; they are not preserved on the way out.</summary>
    public sealed class FileShape
    {
        public Dictionary<string, PrinterSettings> Printers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Aliases { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
