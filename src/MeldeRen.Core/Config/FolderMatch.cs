namespace MeldeRen.Core.Config;

/// <summary>
/// Sonuçta seçilen tek bir kategori kuralı: hangi klasör ve neden seçildi.
/// </summary>
public sealed record FolderMatch(Category Category, string Folder, string Reason);
