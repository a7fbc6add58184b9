namespace CytaNia.Core.History;

/// <summary>
/// Summary of a local history clear operation.
/// </summary>
public sealed record HistoryClearResult(
    int DeletedFileCount,
    int RemainingFileCount,
    bool DirectoryWasAccessible)
{
    /// <summary>
    /// Deleted count is ignored; any leftover file or inaccessible directory means incomplete.
    /// </summary>
    public bool Completed => DirectoryWasAccessible && RemainingFileCount == 0;
}
