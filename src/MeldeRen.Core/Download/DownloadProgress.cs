namespace MeldeRen.Core.Download;

/// <summary>Cómo va una descarga, para la interfaz.</summary>
public sealed record DownloadProgress
{
    public DownloadStatus Status { get; init; }
    public long DownloadedBytes { get; init; }
    public long? TotalBytes { get; init; }
    /// <summary>Null mientras no se sabe el total.</summary>
    public double? Fraction { get; init; }
    /// <summary>Velocidad suavizada.</summary>
    public double BytesPerSecond { get; init; }
    public TimeSpan? Eta { get; init; }
    public int ActiveConnections { get; init; }
    /// <summary>Conexiones que el servidor deja usar ahora (baja cuando pide ir más despacio).</summary>
    public int ConnectionLimit { get; init; }
    public int MediaSegmentsTotal { get; init; }
    public int MediaSegmentsDone { get; init; }
    /// <summary>Cada tramo y lo hecho de él, sobre <see cref="MapUnits"/>.</summary>
    public IReadOnlyList<SegmentState> Segments { get; init; } = [];
    public long MapUnits { get; init; }
}

/// <summary>La red: proxy, TLS y la pila HTTP de Windows.</summary>
public sealed record NetworkSettings
{
    public bool Tls12OrLater { get; init; } = true;
    /// <summary>"none", "system" o "manual".</summary>
    public string ProxyMode { get; init; } = "system";
    public string ProxyHost { get; init; } = "";
    public int ProxyPort { get; init; }
    public bool WindowsHttp { get; init; }
}
