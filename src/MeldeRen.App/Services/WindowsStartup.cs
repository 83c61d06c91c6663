using Microsoft.Win32;

namespace MeldeRen.App.Services;

/// <summary>Arrancar con Windows: el valor «MeldeRen» de Run (el que el host también borra al desregistrarse).</summary>
public static class WindowsStartup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool on)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) run.SetValue("MeldeRen", $"\"{Environment.ProcessPath}\" --tray");
            else run.DeleteValue("MeldeRen", throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            FileLog.Error("No se pudo cambiar el arranque con Windows: " + ex.Message);
        }
    }
}
