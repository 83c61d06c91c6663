using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MeldeRen.App.Services;

/// <summary>Trae una ventana al frente de verdad (Windows no lo deja siempre).</summary>
public static class Foreground
{
    public static void Bring(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        if (!window.IsVisible) window.Show();
        window.Activate();
        // Subir y bajar Topmost la pone encima aunque otra aplicación tenga el foco.
        window.Topmost = !window.Topmost;
        window.Topmost = !window.Topmost;
        SetForegroundWindow(new WindowInteropHelper(window).Handle);
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);
}
