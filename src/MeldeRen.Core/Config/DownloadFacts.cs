namespace MeldeRen.Core.Config;

/// <summary>
/// Sınıflandırıcıya verilen gerçekler — ağ/UI'dan habersiz.
/// Size: bilinmiyorsa null.
/// Now: çağıran verir (testler için).
/// Page: indirmenin başladığı sayfa; yoksa null.
/// </summary>
public sealed record DownloadFacts(
    string FileName, Uri Url, long? Size, DownloadSource Source, DateTime Now, Uri? Page = null);
