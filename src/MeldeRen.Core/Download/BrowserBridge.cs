using System.Collections.Concurrent;
using MeldeRen.Core.Ipc;
using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Download;

/// <summary>
/// Lo que baja el navegador por cuenta de la app (Pro): archivos que armó la página y servidores
/// que solo atienden al navegador. La extensión pide trabajos y devuelve los bytes.
/// </summary>
public sealed class BrowserBridge
{
    /// <summary>Lo más que se pide en un trabajo: el mensaje de vuelta va en base64 dentro del límite de 64 MiB.</summary>
    public const int ChunkSize = 8 * 1024 * 1024;

    sealed class Job(BrowserJob info)
    {
        public BrowserJob Info { get; } = info;
        public TaskCompletionSource<byte[]> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DateTime? TakenAt;
    }

    readonly ConcurrentDictionary<string, Job> _jobs = new();

    /// <summary>Lo pone la app según la licencia.</summary>
    public bool Enabled { get; set; }

    /// <summary>Un trabajo entregado y no devuelto en este tiempo vuelve a quedar pendiente.</summary>
    public TimeSpan JobTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Entrega hasta <paramref name="max"/> trabajos pendientes, cada uno una vez.</summary>
    public IEnumerable<BrowserJob> TakeJobs(int max)
    {
        var now = DateTime.UtcNow;
        var taken = new List<BrowserJob>();
        foreach (var job in _jobs.Values.OrderBy(j => j.Info.Id))
        {
            if (taken.Count >= max) break;
            lock (job)
            {
                if (job.TakenAt is { } at && now - at < JobTimeout) continue;
                job.TakenAt = now;
            }
            taken.Add(job.Info);
        }
        return taken;
    }

    public bool Complete(string jobId, byte[] data) =>
        _jobs.TryRemove(jobId, out var job) && job.Result.TrySetResult(data);

    public bool Fail(string jobId, string error) =>
        _jobs.TryRemove(jobId, out var job) && job.Result.TrySetException(new DownloadException(error, "browser"));

    /// <summary>Sin Pro se rechaza, antes de crear ningún archivo.</summary>
    internal void EnsureEnabled()
    {
        if (!Enabled)
            throw new DownloadException(Tr.T("Esta descarga la hace el navegador, y eso es de MeldeRen Pro."), "refused");
    }

    /// <summary>Pide al navegador la dirección (o un tramo) y espera los bytes.</summary>
    internal async Task<byte[]> FetchAsync(DownloadRequest request, Uri url, long? offset, long? length, CancellationToken ct)
    {
        EnsureEnabled();
        var job = new Job(new BrowserJob
        {
            Id = $"{DateTime.UtcNow.Ticks:D20}-{Guid.NewGuid():N}",
            Url = url.ToString(), Headers = request.Headers, Offset = offset, Length = length,
        });
        _jobs[job.Info.Id] = job;
        try
        {
            return await job.Result.Task.WaitAsync(ct);
        }
        finally
        {
            _jobs.TryRemove(job.Info.Id, out _);
        }
    }
}
