using System.Diagnostics.CodeAnalysis;
using MeldeRen.Core.Download;

namespace MeldeRen.Core.Queue;

/// <summary>Cola de descargas con su propio límite, programación y acción final.</summary>
public sealed record DownloadQueue
{
    /// <summary>Identificador de la cola «principal», creada por defecto.</summary>
    public static readonly Guid MainId = new("6d3f2d34-3c15-4a5e-9b6a-6f0d6f5a0001");

    /// <summary>
    /// Stable identity of the queue; the main queue always uses MainId, so it can be recognised
    /// whatever its display name is.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>Nombre mostrado en la interfaz.</summary>
    public required string Name { get; init; }

    /// <summary>Descargas simultáneas de la cola. 0 = ilimitado.</summary>
    public int MaxActive { get; init; } = 1;

    /// <summary>Reintentos con que arranca cada descarga de la cola.</summary>
    public int Retries { get; init; } = 3;

    /// <summary>
    /// When the queue starts and stops on its own; a fresh QueueSchedule is the default.
    /// </summary>
    public QueueSchedule Schedule { get; init; } = new();

    /// <summary>Lo que la cola hace al acabar todo lo pendiente.</summary>
    public QueueFinishAction WhenFinished { get; init; } = QueueFinishAction.None;

    /// <summary>
    /// These three flags act once the queue has run everything it had pending, next to
    /// WhenFinished.
    /// </summary>
    public bool NotifyWhenFinished { get; init; } = true;
    public bool SoundWhenFinished { get; init; }
    public bool ClearWhenFinished { get; init; }

    /// <summary>Última fecha en que la programación arrancó la cola (evita repetirlo).</summary>
    public DateOnly? LastScheduledStart { get; init; }
    /// <summary>
    /// Same guard as LastScheduledStart, for the scheduled stop, so each one fires at most once per
    /// day.
    /// </summary>
    public DateOnly? LastScheduledStop { get; init; }

    /// <summary>True para la cola «principal», que no se borra ni renombra.</summary>
    public bool IsMain { get; init; }

    /// <summary>Cola nueva por defecto: la «principal» del sistema.</summary>
    public static DownloadQueue CreateMain() => new()
    {
        Id = MainId,
        Name = Localization.Tr.T("Cola principal"),
        IsMain = true,
    };
}
