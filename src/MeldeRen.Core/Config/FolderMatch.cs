namespace MeldeRen.Core.Config;

/// <summary>
/// La regla de categoría elegida al final: qué carpeta y por qué se eligió.
/// </summary>
public sealed record FolderMatch(Category Category, string Folder, string Reason);
