namespace MeldeRen.Core.Licensing;

/// <summary>
/// Límites de la edición gratuita frente a la Pro.
/// </summary>
public static class Edition
{
    /// <summary>
    /// Both limits only cap values when pro is false; Pro values are passed through unchanged.
    /// </summary>
    public const int FreeMaxConnections = 4;
    public const int FreeMaxSimultaneous = 2;
    public const string ProUrl = "https://store.example";

    /// <summary>Conexiones por descarga: sin Pro, como mucho <see cref="FreeMaxConnections"/>.</summary>
    public static int Connections(int chosen, bool pro)
        => pro ? chosen : Math.Min(chosen, FreeMaxConnections);

    /// <summary>
    /// Descargas simultáneas: sin Pro, como mucho <see cref="FreeMaxSimultaneous"/>; un valor
    /// de 0 o menos cuenta como ese máximo.
    /// </summary>
    public static int Simultaneous(int chosen, bool pro)
        => pro ? chosen : chosen > 0 ? Math.Min(chosen, FreeMaxSimultaneous) : FreeMaxSimultaneous;
}
