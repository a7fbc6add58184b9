/*
 * Keeps telemetry events in a file-backed queue, each given a random id when it is enqueued. Every
 * operation holds one lock, reads the whole file, changes the list in memory and writes it back
 * through a temporary file that replaces the original. Remove takes the ids that ReadAll returned,
 * so only those entries are dropped.
 */
using System.Text;
using System.Text.Json;

namespace CytaNia.App.Services.Telemetry;

public sealed record TelemetrySpoolItem(string Id, TelemetryEvent Event);

/// <summary>
/// Events waiting to be sent, one JSON line each. Bounded (the oldest are dropped), safe to use from
/// timers and the UI at once, and a torn or unreadable line is skipped rather than losing the rest.
/// </summary>
public sealed class TelemetrySpool
{
    private const int MaxEvents = 500;
    private readonly string _path;
    private readonly object _gate = new();

    public TelemetrySpool(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public void Enqueue(TelemetryEvent telemetryEvent)
    {
        lock (_gate)
        {
            var items = ReadLocked();
            items.Add(new TelemetrySpoolItem(Guid.NewGuid().ToString("N"), telemetryEvent));
            // With 500 already kept, the add makes 501 and RemoveRange(0, 1) drops the oldest,
            // which is the first line in the file.
            if (items.Count > MaxEvents) items.RemoveRange(0, items.Count - MaxEvents);
            WriteLocked(items);
        }
    }

    /// <summary>Oldest first.</summary>
    public IReadOnlyList<TelemetrySpoolItem> ReadAll()
    {
        lock (_gate) return ReadLocked();
    }

    public void Remove(IEnumerable<string> ids)
    {
        var removed = new HashSet<string>(ids, StringComparer.Ordinal);
        lock (_gate)
        {
            var items = ReadLocked();
            // The file is rewritten only when some id matched, so unknown or already removed ids
            // cost just a read.
            if (items.RemoveAll(item => removed.Contains(item.Id)) > 0) WriteLocked(items);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
    }

    private List<TelemetrySpoolItem> ReadLocked()
    {
        var items = new List<TelemetrySpoolItem>();
        if (!File.Exists(_path)) return items;
        foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var item = JsonSerializer.Deserialize<TelemetrySpoolItem>(line, TelemetryJson.Options);
                // A line that parses but has no id or event, such as a JSON null, is skipped like
                // a torn one.
                if (item is { Id: not null, Event: not null }) items.Add(item);
            }
            catch (JsonException)
            {
                // A line cut short by a crash mid-write.
            }
        }
        return items;
    }

    private void WriteLocked(List<TelemetrySpoolItem> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporaryPath = _path + ".tmp";
        File.WriteAllLines(
            temporaryPath,
            items.Select(item => JsonSerializer.Serialize(item, TelemetryJson.Options)),
            Encoding.UTF8);
        // The move replaces the spool in one step, so a crash during WriteAllLines leaves the
        // previous file intact.
        File.Move(temporaryPath, _path, overwrite: true);
    }
}
