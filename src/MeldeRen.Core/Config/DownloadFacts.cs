namespace MeldeRen.Core.Config;

/// <summary>
/// Los datos que recibe el clasificador, sin saber de la red ni de la interfaz.
/// Size: null si no se sabe.
/// Now: lo da quien llama (para las pruebas).
/// Page: la página donde empezó la descarga; null si no hay.
/// </summary>
public sealed record DownloadFacts(
    string FileName, Uri Url, long? Size, DownloadSource Source, DateTime Now, Uri? Page = null);
