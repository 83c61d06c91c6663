using System.Diagnostics;

namespace MeldeRen.Core.Download;

/// <summary>Tope de velocidad en bytes por segundo (0 = sin tope), compartido por quien lo use.</summary>
public sealed class SpeedLimiter
{
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly Lock _lock = new();
    double _next; // segundos del reloj en que el próximo byte puede pasar

    public long BytesPerSecond { get; set; }

    /// <summary>Espera lo que haga falta para que pasar <paramref name="bytes"/> no supere el tope.</summary>
    public Task WaitAsync(int bytes, CancellationToken ct)
    {
        var rate = BytesPerSecond;
        if (rate <= 0) return Task.CompletedTask;
        double delay;
        lock (_lock)
        {
            var now = _clock.Elapsed.TotalSeconds;
            // Un respiro de un cuarto de segundo como mucho: lo que sobró antes no se acumula.
            _next = Math.Max(_next, now - 0.25) + (double)bytes / rate;
            delay = _next - now;
        }
        return delay > 0.001 ? Task.Delay(TimeSpan.FromSeconds(delay), ct) : Task.CompletedTask;
    }
}
