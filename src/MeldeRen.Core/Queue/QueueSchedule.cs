namespace MeldeRen.Core.Queue;

/// <summary>Cuándo arranca y para sola una cola. Una nueva está apagada.</summary>
public sealed record QueueSchedule
{
    public bool StartEnabled { get; init; }
    public TimeOnly StartAt { get; init; } = new(0, 0);
    public bool StopEnabled { get; init; }
    public TimeOnly StopAt { get; init; } = new(0, 0);
    /// <summary>Vacío: todos los días.</summary>
    public IReadOnlyList<DayOfWeek> Days { get; init; } = [];
    /// <summary>Una sola vez, ese día (en vez de los días de la semana).</summary>
    public DateOnly? OnceOn { get; init; }
    public bool StartOnAppLaunch { get; init; }
}

/// <summary>Lo que hace el equipo cuando la cola termina, en el orden de la lista de la ventana.</summary>
public enum QueueFinishAction
{
    None,
    Sleep,
    Shutdown,
    NothingMore = None,
}
