namespace MeldeRen.Core.Download;

/// <summary>Lo que baja el navegador por cuenta de la app (Pro).</summary>
public sealed partial class BrowserBridge
{
    public bool Enabled { get; set; }
}
