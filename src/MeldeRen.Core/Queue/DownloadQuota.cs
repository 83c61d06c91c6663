namespace MeldeRen.Core.Queue;

/// <summary>
/// Tope de gasto: megabytes permitidos dentro de un periodo de horas.
/// </summary>
public sealed record DownloadQuota(bool Enabled, long Megabytes, double Hours);
