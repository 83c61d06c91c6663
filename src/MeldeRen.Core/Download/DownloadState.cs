namespace MeldeRen.Core.Download;

/// <summary>
/// Persisted snapshot of one download, immutable so a saved copy cannot change while it is being
/// written; a resume rebuilds the transfer from this record alone.
/// </summary>
public sealed record DownloadState
{
    /// <summary>
    /// Identity that stays the same across saves and restarts; every other field may be replaced by
    /// a newer snapshot.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// The download type travels with the request so an HLS download resumed in a new
    /// process knows which pipeline to rebuild.
    /// </summary>
    public required DownloadRequest Request { get; init; }

    public DownloadStatus Status { get; init; }

    /// <summary>
    /// Actual resolved target path (may differ from the requested one if it collided
    /// with another download — the resolved name is persisted so resume is exact).
    /// </summary>
    public string? FilePath { get; init; }

    /// <summary>
    /// Null when the server does not announce a length up front.
    /// </summary>
    public long? TotalBytes { get; init; }

    /// <summary>
    /// Without range support the transfer cannot be split or continued part-way, so the segment
    /// list is what tells a resume which byte ranges are done.
    /// </summary>
    public bool SupportsRanges { get; init; }

    /// <summary>
    /// Validator for resume (If-Range on segments).
    /// </summary>
    public string? ETag { get; init; }

    /// <summary>
    /// Validator for resume.
    /// </summary>
    public DateTimeOffset? LastModified { get; init; }

    /// <summary>
    /// Content-Type the server announced.
    /// </summary>
    public string? ContentType { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a state saved before any segment existed still
    /// enumerates safely.
    /// </summary>
    public IReadOnlyList<SegmentState> Segments { get; init; } = [];

    public long DownloadedBytes { get; init; }

    /// <summary>
    /// Counts for streamed video, kept apart from the byte counts because a media playlist may give
    /// no total length.
    /// </summary>
    public int MediaSegmentsTotal { get; init; }
    public int MediaSegmentsDone { get; init; }

    /// <summary>
    /// Set only when <see cref="Status"/> is <see cref="DownloadStatus.Failed"/>.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Stable machine-readable category of <see cref="Error"/> ("no-space", "protocol",
    /// "moved", …) — lets the UI choose a remedy without matching message text.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Informational note shown alongside the saved name — e.g. that the requested
    /// file already existed and the download was renamed to avoid overwriting it.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>
    /// Local time with offset, taken when the record is first built; a with-copy keeps the original
    /// value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Null until the download finishes.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>
    /// The queue this download belongs to, if any.
    /// </summary>
    public Guid? QueueId { get; init; }

    /// <summary>
    /// Position within <see cref="QueueId"/>'s queue; lower runs first. Meaningful
    /// only while the download is <see cref="DownloadStatus.Queued"/>.
    /// </summary>
    public long QueueOrder { get; init; }

    /// <summary>
    /// Categories the download was routed to when it was queued.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>
    /// Set when the user re-downloaded this file after it was moved or deleted — the
    /// finished name this one replaces.
    /// </summary>
    public string? ReplacesFile { get; init; }
}
