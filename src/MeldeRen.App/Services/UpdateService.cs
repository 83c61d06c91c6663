using MeldeRen.App.Dialogs;
using MeldeRen.Core.Config;
using MeldeRen.Core.Update;

namespace MeldeRen.App.Services;

/// <summary>
/// Busca versiones nuevas cuando toca según la frecuencia elegida, al abrir y después cada hora
/// mientras la app sigue abierta. Un fallo solo queda en el registro.
/// </summary>
public sealed class UpdateService(App app)
{
    private Timer? _timer;
    private int _checking;

    public void Start()
    {
        _timer ??= new Timer(_ => _ = CheckIfDueAsync(), null, TimeSpan.FromSeconds(15), TimeSpan.FromHours(1));
    }

    private async Task CheckIfDueAsync()
    {
        var settings = app.Settings;
        if (!settings.CheckForUpdates) return;
        var every = settings.UpdateFrequency == UpdateFrequency.OnceAWeek ? TimeSpan.FromDays(7) : TimeSpan.FromDays(1);
        if (settings.LastUpdateCheck is { } last && DateTimeOffset.Now - last < every) return;
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            var offer = await Updater.CheckAsync(Version.Parse(App.Version));
            await app.Dispatcher.InvokeAsync(() =>
            {
                app.SaveSettingsQuietly(app.Settings with { LastUpdateCheck = DateTimeOffset.Now });
                // Modal: sus botones IsCancel («Más tarde», «Cancelar») solo cierran una ventana abierta con ShowDialog.
                if (offer is not null) new UpdateWindow(offer).ShowDialog();
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
        {
            FileLog.Error("No se pudo buscar actualizaciones: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }
}
