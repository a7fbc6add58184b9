using System.Text.Json;
using CytaNia.Core.IO;

namespace CytaNia.Core.History;

/// <summary>
/// The local dictation history: one JSON file per entry (&lt;id&gt;.json) in one folder. Every change
/// replaces or removes a single file in one step, so a failed change throws and leaves the stored
/// history as it was. Thread-safe.
/// </summary>
public sealed class HistoryStore
{
    private readonly string _directory;
    private readonly object _lock = new();

    public HistoryStore(string directory)
    {
        _directory = directory;
    }

    public HistoryEntry Append(string appName, string text, long durationMs, DateTimeOffset? timestamp = null)
    {
        var entry = new HistoryEntry(
            Guid.NewGuid().ToString("N"),
            timestamp ?? DateTimeOffset.Now,
            appName,
            text,
            text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length,
            durationMs,
            Pinned: false);
        lock (_lock) Write(entry);
        return entry;
    }

    /// <summary>
    /// The newest <paramref name="limit"/> entries, newest first. With <paramref name="search"/>, only
    /// entries whose text or application name contains every word, ignoring case.
    /// </summary>
    public IReadOnlyList<HistoryEntry> Recent(int limit, string? search = null)
    {
        var words = search?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) ?? [];
        lock (_lock)
        {
            return ReadAll()
                .Where(e => words.All(w => e.Text.Contains(w, StringComparison.OrdinalIgnoreCase)
                                           || e.AppName.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(e => e.Timestamp)
                .Take(Math.Max(0, limit))
                .ToList();
        }
    }

    public void Pin(string id) => SetPinned(id, true);

    public void Unpin(string id) => SetPinned(id, false);

    public void Delete(string id)
    {
        lock (_lock)
        {
            var path = PathFor(id);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>Deletes unpinned entries older than <paramref name="retentionDays"/>; 0 or less keeps all.</summary>
    public int Prune(int retentionDays)
    {
        if (retentionDays <= 0) return 0;
        var cutoff = DateTimeOffset.Now.AddDays(-retentionDays);
        lock (_lock)
        {
            var removed = 0;
            foreach (var entry in ReadAll().Where(e => !e.Pinned && e.Timestamp < cutoff))
            {
                File.Delete(PathFor(entry.Id));
                removed++;
            }
            return removed;
        }
    }

    /// <summary>Deletes every file in the history folder and reports what is left.</summary>
    public HistoryClearResult Clear()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_directory)) return new HistoryClearResult(0, 0, true);
            string[] files;
            try
            {
                files = Directory.GetFiles(_directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new HistoryClearResult(0, 0, false);
            }

            var deleted = 0;
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return new HistoryClearResult(deleted, files.Length - deleted, true);
        }
    }

    private void SetPinned(string id, bool pinned)
    {
        lock (_lock)
        {
            var entry = TryRead(PathFor(id));
            if (entry is null || entry.Pinned == pinned) return;
            Write(entry with { Pinned = pinned });
        }
    }

    private string PathFor(string id) => Path.Combine(_directory, id + ".json");

    private void Write(HistoryEntry entry) => AtomicFile.Write(PathFor(entry.Id), JsonSerializer.SerializeToUtf8Bytes(entry));

    private List<HistoryEntry> ReadAll()
    {
        if (!Directory.Exists(_directory)) return [];
        return Directory.GetFiles(_directory, "*.json")
            .Select(TryRead)
            .OfType<HistoryEntry>()
            .ToList();
    }

    /// <summary>A foreign or damaged file is skipped; one that cannot be read (locked, no access) throws.</summary>
    private static HistoryEntry? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<HistoryEntry>(File.ReadAllBytes(path)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
