/*
 * Chooses at most 300 items to persist, putting cancellable items and items in preserve first and
 * then the rest, and returns their SavedDownload records in the source order.
 */
namespace ClipDock.App;

public static class DownloadHistory
{
    public static List<SavedDownload> Snapshot(IEnumerable<DownloadItem> source, IEnumerable<DownloadItem>? preserve = null)
    {
        var items = source.ToList();
        var required = preserve?.ToHashSet() ?? [];
        var keep = items
            .Where(job => job.CanCancel || required.Contains(job))
            .Concat(items.Where(job => !job.CanCancel && !required.Contains(job)))
            .Take(300)
            .ToHashSet();
        // Filtering the original list by the kept set restores the source order after the
        // priority-based Take.
        return items.Where(keep.Contains).Select(job => job.Save()).ToList();
    }
}
