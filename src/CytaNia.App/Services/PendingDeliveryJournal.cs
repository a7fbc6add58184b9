using System.Text;
using System.Text.Json;

namespace CytaNia.App.Services;

/// <summary>
/// Durable, user-scoped recovery journal used when text delivery fails. It is intentionally small and
/// overwrite-in-place so failed dictations cannot accumulate indefinitely on disk. Logs must never
/// contain transcript text; this journal stores only locally recognized text explicitly requested by
/// the user through failed-delivery recovery.
/// </summary>
public sealed class PendingDeliveryJournal
{
    public PendingDeliveryJournal(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A recovery journal path is required.", nameof(path));
        _path = path;
    }

    public IReadOnlyList<PendingDeliveryItem> ReadAll()
    {
        try
        {
            lock (_gate)
            {
                return ReadValidLocked();
            }
        }
        catch (Exception ex)
        {
            // A journal that cannot be read just now lists nothing; it stays on disk untouched.
            FileLog.Error("pending delivery journal read failed", ex);
            return Array.Empty<PendingDeliveryItem>();
        }
    }

    public bool TryUpsert(string id, string appName, string text, bool pasteWasDispatched = false)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrEmpty(text) || text.Length > MaxTextCharacters)
            return false;

        try
        {
            lock (_gate)
            {
                var items = ReadValidLocked();
                var existingIndex = items.FindIndex(item => item.Id.Equals(id, StringComparison.Ordinal));
                // A new id is refused once 25 entries exist; an existing id can still be replaced
                // at the limit.
                if (existingIndex < 0 && items.Count >= MaxEntries)
                    return false;

                // Re-upserting an id keeps its original CreatedAt, so an updated entry stays in
                // its place in the oldest-first order.
                var createdAt = existingIndex >= 0 ? items[existingIndex].CreatedAt : DateTimeOffset.UtcNow;
                if (existingIndex >= 0)
                    items.RemoveAt(existingIndex);
                items.Add(new PendingDeliveryItem(id, createdAt, SafeAppName(appName), text, pasteWasDispatched));
                SortOldestFirst(items);
                WriteAtomicLocked(items);
            }
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Error("pending delivery journal write failed", ex);
            return false;
        }
    }

    public bool TryRemove(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return false;
        try
        {
            lock (_gate)
            {
                var items = ReadValidLocked();
                // Removing an id that is not present counts as success and leaves the file
                // untouched.
                if (items.RemoveAll(item => item.Id.Equals(id, StringComparison.Ordinal)) == 0)
                    return true;
                WriteAtomicLocked(items);
            }
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Error("pending delivery journal remove failed", ex);
            return false;
        }
    }

    private List<PendingDeliveryItem> ReadValidLocked()
    {
        if (!File.Exists(_path))
            return new List<PendingDeliveryItem>();

        try
        {
            var items = JsonSerializer.Deserialize<List<PendingDeliveryItem>>(File.ReadAllText(_path, Encoding.UTF8), JsonOptions)
                        ?? new List<PendingDeliveryItem>();
            // Entries that could never have been written, with a blank id, empty text or text over
            // the limit, are dropped on read instead of failing the whole file.
            items.RemoveAll(item => string.IsNullOrWhiteSpace(item.Id)
                                    || string.IsNullOrEmpty(item.Text)
                                    || item.Text.Length > MaxTextCharacters);
            SortOldestFirst(items);
            return items;
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            // Preserve the damaged file once so a user can still inspect it manually, then start from a
            // bounded valid state. Never copy damaged bytes into logs: they may contain text.
            // A file that cannot be read just now, or cannot be moved aside, stays in place and the
            // exception reaches the caller, so no write replaces the entries it holds.
            // The second-resolution UTC suffix names the quarantine copy; with overwrite false, a
            // second failure in the same second leaves the file in place.
            var quarantine = _path + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
            File.Move(_path, quarantine, overwrite: false);
            FileLog.Warn("pending delivery journal was unreadable: " + ex.GetType().Name);
            return new List<PendingDeliveryItem>();
        }
    }

    private void WriteAtomicLocked(IReadOnlyCollection<PendingDeliveryItem> items)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // A unique temporary name lets CreateNew fail rather than reuse a leftover file; the
        // journal is only replaced by the final move.
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       bufferSize: 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, items, JsonOptions);
                // Data is flushed to disk before the move, so a crash leaves either the old
                // journal or the complete new one.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally
        {
            // If serialization or the move throws, the partial temporary file is removed and the
            // exception still reaches the caller.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch (Exception) { }
        }
    }

    private static void SortOldestFirst(List<PendingDeliveryItem> items)
        => items.Sort((left, right) => left.CreatedAt.CompareTo(right.CreatedAt));

    private static string SafeAppName(string appName)
    {
        if (string.IsNullOrWhiteSpace(appName))
            return "Unknown app";
        // Control characters are stripped and the name is cut to 100 characters; a name of only
        // control characters falls back to "Unknown app".
        var clean = new string(appName.Where(character => !char.IsControl(character)).Take(100).ToArray());
        return string.IsNullOrWhiteSpace(clean) ? "Unknown app" : clean;
    }

    private readonly string _path;
    private readonly object _gate = new();
    private const int MaxEntries = 25;
    private const int MaxTextCharacters = 250_000;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
}
