/*
 * An immutable record of the download fields that DownloadItem.Save persists.
 */
using ClipDock.Core;

namespace ClipDock.App;

public sealed record SavedDownload(
    string Id,
    DownloadRequest Request,
    DateTimeOffset CreatedAt,
    string OutputDirectory,
    string Title,
    string State,
    string FilePath,
    string Detail);
