namespace CytaNia.Core.IO;

/// <summary>
/// Replaces a file in one step: the bytes go to a unique temporary file, are flushed to disk and
/// then moved over the target, so a crash leaves either the old file or the complete new one.
/// </summary>
internal static class AtomicFile
{
    public static void Write(string path, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       bufferSize: 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // A failed write or move leaves no partial temporary file; the exception still reaches the caller.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Renames an unreadable file aside (".corrupt-yyyyMMddHHmmss") so it is kept for inspection and
    /// not read again. Best effort.
    /// </summary>
    public static void SetAside(string path)
    {
        try
        {
            File.Move(path, path + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"), overwrite: false);
        }
        catch (Exception) { }
    }
}
