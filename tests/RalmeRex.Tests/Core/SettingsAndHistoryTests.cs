/*
 * Tests the JSON printer settings store and the job history. The store overlays a per-user file on
 * a machine file field by field and matches printer names and aliases without regard to case,
 * unless a callback switches the user file off. Alias writes, validation limits and unreadable
 * files are covered as well. The history appends one JSON line per job, keeps a bounded list of
 * the newest records, raises an event on each add, and rotates its file once it passes five
 * mebibytes.
 */
using System.Text.Json;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;

namespace RalmeRex.Tests.Core;

public class SettingsAndHistoryTests
{
    static JsonPrinterSettingsStore Store(TempDir dir, bool userEnabled = true)
    {
        File.WriteAllText(dir.File("machine.json"), """
            { "printers": { "Zebra ZD421": { "dpi": 300, "offsetXmm": 1, "language": "zpl" } },
              // shared by every user
              "aliases": { "Label": "Zebra ZD421", "Receipt": "EPSON TM-T88" }, }
            """);
        File.WriteAllText(dir.File("user.json"), """
            { "printers": { "zebra zd421": { "offsetXmm": 2.5, "defaultPreset": "4x6" } },
              "aliases": { "LABEL": "My Zebra" } }
            """);
        // The callback decides whether the user file is read at all; false leaves only the machine
        // file in effect.
        return new JsonPrinterSettingsStore(dir.File("machine.json"), dir.File("user.json"), () => userEnabled);
    }

    [Theory]
    [InlineData(true, 2.5, "4x6", "My Zebra")]
    [InlineData(false, 1.0, null, "Zebra ZD421")]
    public void UserFileOverlaysMachineFileFieldByFieldUnlessLocked(bool userEnabled, double offsetX, string? preset, string labelPrinter)
    {
        using var dir = new TempDir();
        var store = Store(dir, userEnabled);

        // The lookup name differs in case from both files' keys, so printer keys must match
        // case-insensitively.
        var settings = store.Get("ZEBRA ZD421")!;

        // With the user file on, its offset 2.5 and preset replace the machine values, while dpi
        // and language, which only the machine file sets, still come through.
        Assert.Equal(offsetX, settings.OffsetXmm);
        Assert.Equal(300, settings.Dpi);
        Assert.Equal("zpl", settings.Language);
        Assert.Equal(preset, settings.DefaultPreset);
        // The user alias LABEL overrides the machine's Label, while Receipt, set only in the
        // machine file, stays visible.
        Assert.Equal(labelPrinter, store.ResolveAlias("label"));
        Assert.Equal("EPSON TM-T88", store.ResolveAlias("receipt"));
        Assert.Null(store.ResolveAlias("nothing"));
        Assert.Null(store.Get("Other"));
    }

    [Fact]
    public void SetAliasWritesTheUserFileAndAnEmptyNameRemovesIt()
    {
        using var dir = new TempDir();
        var store = Store(dir);

        store.SetAlias(store.UserFile, "Shipping", "Zebra ZD421");
        // A second store over the same files sees the new alias, so it was written to disk and not
        // only held in memory.
        Assert.Equal("Zebra ZD421", new JsonPrinterSettingsStore(store.MachineFile, store.UserFile).ResolveAlias("shipping"));
        Assert.Equal("My Zebra", store.ResolveAlias("Label"));

        store.SetAlias(store.UserFile, "label", "");
        Assert.Equal("Zebra ZD421", store.ResolveAlias("Label"));   // the machine alias shows through again
        // No .tmp sibling of the user file may be left behind after a write.
        Assert.False(File.Exists(store.UserFile + ".tmp"));

        // An alias that starts with '-' and contains a space is refused with BadRequest.
        var error = Assert.Throws<ProtocolException>(() => store.SetAlias(store.UserFile, "-bad alias", "P"));
        Assert.Equal(ErrorCodes.BadRequest, error.Code);
    }

    [Fact]
    public void UnreadableFileCountsAsAbsent()
    {
        using var dir = new TempDir();
        var store = Store(dir);
        File.WriteAllText(store.UserFile, "{ not json");

        // The broken user file is ignored as a whole, so the machine offset 1.0 and the machine
        // alias return.
        Assert.Equal(1.0, store.Get("Zebra ZD421")!.OffsetXmm);
        Assert.Equal("Zebra ZD421", store.ResolveAlias("Label"));

        // Keys that differ only in case are unreadable too.
        File.WriteAllText(store.UserFile, """{ "aliases": { "Label": "A", "label": "B" } }""");
        Assert.Equal("Zebra ZD421", store.ResolveAlias("Label"));
    }

    [Theory]
    [InlineData("""{ "aliases": { "Label": "P" }, "printers": { "P": { "offsetXmm": -50, "headWidthMm": 104, "dpi": 203, "language": "tspl" } } }""", null)]
    [InlineData("""{ "aliases": { "_label": "P" } }""", "Alias \"_label\" is invalid.")]
    [InlineData("""{ "aliases": { "Label": " " } }""", "names no printer")]
    [InlineData("""{ "printers": { "P": { "offsetYmm": 50.5 } } }""", "offsets")]
    [InlineData("""{ "printers": { "P": { "headWidthMm": 5 } } }""", "printhead width")]
    [InlineData("""{ "printers": { "P": { "dpi": 2401 } } }""", "resolution")]
    [InlineData("""{ "printers": { "P": { "language": "pcl" } } }""", "unknown language")]
    public void ValidateReportsEachFieldOutsideItsLimits(string json, string? problem)
    {
        // Validate gives one message per problem, so each invalid case expects exactly one
        // containing its phrase. The first case is within every limit, including an offset of -50
        // and a 104 mm head.
        var problems = JsonPrinterSettingsStore.Validate(JsonPrinterSettingsStore.Deserialize(json));

        if (problem is null) Assert.Empty(problems);
        else Assert.Contains(problem, Assert.Single(problems));
    }

    /// <summary>
    /// A history record for the given printer; passing an error marks it failed.
    /// </summary>
    static JobRecord Job(string printer, string? error = null) =>
        new(DateTimeOffset.UtcNow, "https://shop.example", null, null, printer, "", "raw", "zpl", 1, 10, 5,
            error is null ? "printed" : "print_failed", error is null ? null : "print_failed", error, [7], 0);

    [Fact]
    public void HistoryAppendsJsonLinesAndReloadsTheNewestWithinCapacity()
    {
        using var dir = new TempDir();
        var file = dir.File("history.jsonl");
        var history = new JobHistory(file, capacity: 2);
        var added = new List<JobRecord>();
        history.Added += added.Add;

        history.Add(Job("A"));
        history.Add(Job("B", new string('e', 400)));
        history.Add(Job("C"));

        Assert.Equal(3, added.Count);
        // The 400-character error comes back 301 characters long, already shortened in the record
        // passed to Added.
        Assert.Equal(301, added[1].Error!.Length);
        // Capacity 2 keeps only the two newest records, newest first, while the file still holds
        // all three lines in the order added.
        Assert.Equal(["C", "B"], history.Recent().Select(r => r.Printer));
        var lines = File.ReadAllLines(file);
        Assert.Equal(3, lines.Length);
        Assert.Equal("A", JsonDocument.Parse(lines[0]).RootElement.GetProperty("printer").GetString());

        // A new history over the same file rebuilds the newest two from its lines, including the
        // job id list.
        var reloaded = new JobHistory(file, capacity: 2).Recent();
        Assert.Equal(["C", "B"], reloaded.Select(r => r.Printer));
        Assert.Equal([7], reloaded[0].JobIds);
    }

    [Fact]
    public void HistoryRotatesPastFiveMebibytesBeforeAppending()
    {
        using var dir = new TempDir();
        var file = dir.File("history.jsonl");
        var history = new JobHistory(file);
        // The file is one byte over five mebibytes, so Add must move it unchanged to
        // history.1.jsonl and then start a fresh file containing just the new line.
        File.WriteAllText(file, new string('x', 5 * 1024 * 1024 + 1));

        history.Add(Job("A"));

        Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(dir.File("history.1.jsonl")).Length);
        Assert.Single(File.ReadAllLines(file));
    }
}
