namespace MeldeRen.App.Dialogs;

/// <summary>
/// Value equality covers all three strings, so two drafts with the same name, folder and extensions
/// compare equal even if created separately. Deconstruction follows the order Name, Folder, Extensions.
/// </summary>
public sealed record CategoryDraft(string Name, string Folder, string Extensions);
