namespace MeldeRen.Core.Config;

/// <summary>
/// Una regla: una lista de extensiones y una carpeta.
/// El clasificador filtra por condiciones (hora, tamaño, sitio, nombre, origen).
/// </summary>
public sealed record Category(string Name, string Folder, IReadOnlyList<string> Extensions)
{
    public string? Icon { get; init; } = "";
    public string Color { get; init; } = "";

    /// <summary>
    /// An empty list adds no condition, because only Count &gt; 0 marks it as in use.
    /// </summary>
    public IReadOnlyList<DayOfWeek> Days { get; init; } = [];
    public TimeOnly? From { get; init; }
    public TimeOnly? To { get; init; }
    public IReadOnlyList<string> Sites { get; init; } = [];
    public long? MinSizeMB { get; init; }
    public long? MaxSizeMB { get; init; }
    public IReadOnlyList<string> NameWords { get; init; } = [];
    public IReadOnlyList<DownloadSource> Sources { get; init; } = [];

    public SubfolderBy Subfolder { get; init; }
    public Guid? QueueId { get; init; }
    // 0 = sin límite.
    public int SpeedLimitKBps { get; init; }
    public string? Tag { get; init; }
    public bool OpenFolderWhenDone { get; init; }

    // Lado de las condiciones: día/hora/sitio/tamaño/nombre/origen.
    public bool UsesProConditions
    {
        get
        {
            // The size range counts as a condition when either bound is set. Only both null means
            // no size condition.
            bool sizeOpen = MinSizeMB == null && MaxSizeMB == null;
            return Days.Count > 0 || From != null || To != null || Sites.Count > 0
                || !sizeOpen || NameWords.Count > 0 || Sources.Count > 0;
        }
    }

    // Lado de las acciones: subcarpeta/cola/velocidad/etiqueta/abrir al terminar.
    public bool UsesProActions
    {
        get
        {
            // A speed limit of zero or below counts as unset, and so does a Tag that is only
            // whitespace. Any other action set makes the rule use actions.
            if (Subfolder == SubfolderBy.None && QueueId == null && SpeedLimitKBps <= 0
                && string.IsNullOrWhiteSpace(Tag))
            {
                // When nothing else is set, the answer rests only on OpenFolderWhenDone.
                return OpenFolderWhenDone;
            }

            return true;
        }
    }

    /// <summary>
    /// True si la regla lleva una extensión o al menos una condición.
    /// </summary>
    public bool HasConditions => Extensions.Count > 0 || UsesProConditions;
}
