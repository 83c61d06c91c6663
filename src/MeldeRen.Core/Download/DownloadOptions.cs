namespace MeldeRen.Core.Download;

/// <summary>
/// Immutable with init-only defaults, so a changed setting is a new instance built with a
/// with-expression; values are not range-checked here, so a zero or negative count or window is
/// taken as given.
/// </summary>
public sealed record DownloadOptions
{
    /// <summary>
    /// Maximum parallel connections. Auto-halved when the server rate-limits.
    /// </summary>
    public int MaxConnections { get; init; } = 8;

    /// <summary>
    /// Segments smaller than this are not worth the overhead.
    /// </summary>
    public long MinSegmentSize { get; init; } = 1 * 1024 * 1024; // 1 MiB

    /// <summary>
    /// Retry budget per segment before the whole download fails.
    /// </summary>
    public int MaxRetriesPerSegment { get; init; } = 10;

    /// <summary>
    /// Abort a segment if no bytes arrive within this window (dead socket).
    /// </summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Resume-state is persisted at most this often per download.
    /// </summary>
    public TimeSpan SaveInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Once throttling kicks in, try to add connections back every N.
    /// </summary>
    public TimeSpan ThrottleRecovery { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Optional global speed cap in bytes/sec. 0 = unlimited.
    /// </summary>
    public long SpeedLimit { get; init; }

    /// <summary>
    /// Skip downloads whose target file already exists on disk.
    /// </summary>
    public bool SkipExisting { get; init; }

    /// <summary>
    /// Upgrade plain-http URLs to https where possible.
    /// </summary>
    public bool PreferHttps { get; init; }

    /// <summary>
    /// Lower per-segment buffers and HLS fetch concurrency; for low-RAM hosts.
    /// </summary>
    public bool LowMemory { get; init; }
}
