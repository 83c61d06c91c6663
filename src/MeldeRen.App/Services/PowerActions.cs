using System.Diagnostics;
using System.Runtime.InteropServices;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Queue;

namespace MeldeRen.App.Services;

/// <summary>Lo que hace el equipo cuando termina una cola: suspender o apagar.</summary>
public static class PowerActions
{
    /// <summary>En minúscula, para ir dentro de una frase («se va a suspender el equipo»).</summary>
    public static string Describe(QueueFinishAction action) => action switch
    {
        QueueFinishAction.Sleep => Tr.T("suspender el equipo"),
        QueueFinishAction.Shutdown => Tr.T("apagar el equipo"),
        _ => Tr.T("no hacer nada"),
    };

    /// <summary>Pausa y guarda las descargas, y después suspende o apaga.</summary>
    public static async Task Run(QueueFinishAction action, App app)
    {
        if (action == QueueFinishAction.None) return;
        await app.Downloads.PauseAllAsync();
        FileLog.Info($"Cola terminada: {Describe(action)}.");
        if (action == QueueFinishAction.Sleep) SetSuspendState(false, true, false);
        else Process.Start(new ProcessStartInfo("shutdown", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false });
    }

    [DllImport("powrprof.dll")]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);
}
