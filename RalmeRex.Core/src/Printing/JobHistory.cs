/*
 * Keeps recent print job records in a list capped at a capacity, and mirrors each one as a JSON
 * line in an optional file. The constructor refills the list from the file's last lines. Add trims
 * the list and appends to the file under one lock, then raises Added. Recent returns a
 * newest-first copy.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace RalmeRex.Core.Printing;

/// <summary>Recent print history: an in-memory ring backed by a JSON-lines file.</summary>
public sealed class JobHistory
{
    /// <summary>
    /// This is 5 MiB. Past this size the file is renamed, e.g. jobs.jsonl to jobs.1.jsonl,
    /// overwriting any earlier one.
    /// </summary>
    private const long RotateBytes = 5 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string? _file;
    private readonly int _capacity;
    private readonly LinkedList<JobRecord> _recent = new();
    private readonly Lock _gate = new();

    public JobHistory(string? file, int capacity = 200)
    {
        _file = file;
        _capacity = capacity;
        LoadTail();
    }

    public event Action<JobRecord>? Added;

    public void Add(JobRecord record)
    {
        // A 450-character error becomes its first 300 characters plus an ellipsis.
        record = record with { Error = Truncate(record.Error, 300) };
        lock (_gate)
        {
            _recent.AddLast(record);
            while (_recent.Count > _capacity)
                _recent.RemoveFirst();
            // Writing inside the lock keeps the file order the same as the list order.
            Append(record);
        }

        // Raised after the lock is released, so handlers never run while holding it.
        Added?.Invoke(record);
    }

    public IReadOnlyList<JobRecord> Recent(int count = 200)
    {
        lock (_gate)
        {
            return _recent.Reverse().Take(count).ToList();
        }
    }

    private void Append(JobRecord record)
    {
        if (_file is null)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            if (File.Exists(_file) && new FileInfo(_file).Length > RotateBytes)
                File.Move(_file, Path.ChangeExtension(_file, ".1.jsonl"), overwrite: true);
            File.AppendAllText(_file, JsonSerializer.Serialize(record, Json) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // History must never fail a print.
        }
    }

    private void LoadTail()
    {
        if (_file is null || !File.Exists(_file))
            return;
        try
        {
            // A malformed line stops loading, but the lines read before it stay.
            foreach (var line in File.ReadLines(_file).TakeLast(_capacity))
            {
                var record = JsonSerializer.Deserialize<JobRecord>(line, Json);
                if (record is not null)
                    _recent.AddLast(record);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
    }

    private static string? Truncate(string? s, int max) =>
        s is not null && s.Length > max ? s[..max] + "…" : s;
}
