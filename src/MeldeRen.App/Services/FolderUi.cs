using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldeRen.App.Controls;
using Microsoft.Win32;
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Queue;

namespace MeldeRen.App.Services;

/// <summary>Presentación de las carpetas: el modelo y el motor de reglas están en MeldeRen.Core.Config.
/// Acá quedan los iconos y colores, el diálogo de alta/edición de una carpeta, el quitar, el
/// reordenar y la prueba de las reglas.</summary>
public static partial class FolderUi
{
    /// <summary>
    /// Each entry pairs the stored icon value with its glyph and label; the empty value means
    /// automatic, so it is never matched as a chosen icon.
    /// </summary>
    public static IReadOnlyList<(string Value, string Glyph, string Name)> IconChoices { get; } =
    [
        ("", Icons.Category, Tr.T("Automático (por sus extensiones)")),
        ("folder", Icons.Folder, Tr.T("Carpeta")),
        ("movie", Icons.Movie, Tr.T("Video")),
        ("music", Icons.MusicNote, Tr.T("Música")),
        ("docs", Icons.Description, Tr.T("Documentos")),
        ("zip", Icons.FolderZip, Tr.T("Comprimidos")),
        ("apps", Icons.Draft, Tr.T("Programas")),
        ("image", Icons.Image, Tr.T("Imágenes")),
        ("pdf", Icons.PictureAsPdf, Tr.T("PDF")),
        ("receipt", Icons.ReceiptLong, Tr.T("Facturas")),
        ("code", Icons.Code, Tr.T("Código")),
        ("work", Icons.Science, Tr.T("Trabajo")),
        ("star", Icons.Bolt, Tr.T("Importante")),
        ("label", Icons.Label, Tr.T("Etiqueta")),
    ];

    /// <summary>El icono de una carpeta: el que eligió la persona o, en automático, en función de sus
    /// extensiones — la misma idea que el categorizador de Descargas.</summary>
    public static string Glyph(Category c)
    {
        // The empty value is skipped, so a folder with no icon falls through to choosing one by
        // its extensions.
        var chosen = IconChoices.FirstOrDefault(i => i.Value.Length > 0 && i.Value == c.Icon);
        // A tuple default has a null Value, so this tells "not found" apart from a real choice.
        if (chosen.Value is not null) return chosen.Glyph;
        var exts = c.Extensions.ToArray();
        bool Has(params string[] e) => exts.Any(x => e.Contains(x, StringComparer.OrdinalIgnoreCase));
        // Order decides ties: a folder holding both mp4 and zip gets the video glyph because video
        // is tested first.
        return Has("mp4", "mkv", "webm", "avi") ? Icons.Movie
             : Has("mp3", "flac", "m4a", "wav") ? Icons.MusicNote
             : Has("zip", "rar", "7z") ? Icons.FolderZip
             : Has("exe", "msi", "apk") ? Icons.Draft
             : Has("pdf", "doc", "docx", "xlsx") ? Icons.Description
             : Has("jpg", "png", "webp") ? Icons.Image : Icons.Folder;
    }

    /// <summary>El color del icono según el tema claro u oscuro; null si la carpeta no tiene un color
    /// conocido.</summary>
    public static Brush IconBrush(Category c)
    {
        // Accents are looked up by name; an unknown color gives a default tuple whose Item1 is
        // null.
        var accent = ThemeManager.Accents.FirstOrDefault(a => a.Item1 == c.Color);
        return accent.Item1 is null ? null : ThemeManager.Frozen(ThemeManager.IsDark ? accent.Item3 : accent.Item4);
    }

    /// <summary>De dónde vino la descarga, según cómo se pidió — uno de los datos con los que deciden
    /// las reglas de las carpetas (<see cref="FolderRules"/>).</summary>
    public static DownloadSource SourceOf(DownloadRequest r) => r.Kind == DownloadKind.Media ? DownloadSource.Video
        : r.FromBrowser ? DownloadSource.Browser : DownloadSource.Manual;

    /// <summary>Los datos con los que las reglas (<see cref="FolderRules"/>) deciden la carpeta de un
    /// archivo. El tamaño que se da manda sobre el que ya se conocía del pedido.</summary>
    public static DownloadFacts Facts(DownloadRequest r, string fileName, long? size, System.DateTime? now = null) =>
        new(fileName, r.Url, size ?? r.KnownSize, SourceOf(r), now ?? System.DateTime.Now,
            System.Uri.TryCreate(r.Referrer, System.UriKind.Absolute, out var from) ? from : null);

    /// <summary>
    /// Every read of App goes through App.Current, so callers always see the current instance.
    /// </summary>
    static App App => App.Current;

    /// <summary>Alta o edición de una carpeta: el resultado se guarda en los ajustes y se crea en el
    /// disco. Devuelve null si se canceló.</summary>
    public static Category Edit(Window owner, Category? existing)
    {
        var s = App.Settings;
        var isPro = App.IsPro;
        var form = new FolderForm(existing, s, isPro);

        // The same form is shown again after a validation error so the person keeps what they
        // typed.
        while (true)
        {
            (form.Root.Parent as Panel)?.Children.Remove(form.Root);
            var title = existing is null ? Tr.T("Nueva carpeta") : Tr.T("Carpeta «{0}»", existing.Name);

            if (Dialogs.Modal.Show(owner, Dialogs.ModalKind.None, title, null,
                    [
                        new Dialogs.Modal.ModalButton(Tr.T("Cancelar"), Dialogs.Modal.ButtonKind.Secondary),
                        new Dialogs.Modal.ModalButton(Tr.T("Guardar"), Dialogs.Modal.ButtonKind.Primary)
                    ],
                    null, form.Root, 600) != 1)
                return null;

            // The old name is passed so that keeping a folder's own name is not reported as taken.
            var category = form.Read(App.Settings, existing?.Name, out var error);
            if (category is not null)
            {
                Save(owner, existing, category);
                return category;
            }

            Dialogs.Modal.Warning(owner, Tr.T("Revisá la carpeta"), error);
        }
    }

    static void Save(Window owner, Category existing, Category folder)
    {
        var before = App.Settings;
        var list = before.Categories.ToList();
        // The match is by the old name, so a rename replaces the entry in place and keeps its
        // position in the priority order.
        var index = existing is null ? -1 : list.FindIndex(c => c.Name == existing.Name);
        if (index >= 0) list[index] = folder;
        else list.Add(folder);

        // If the edited folder was the default, the default follows it to the new name; otherwise
        // it would point at a folder that no longer exists.
        var renamed = existing is not null && before.DefaultCategory == existing.Name
            ? folder.Name : before.DefaultCategory;

        var after = before with { Categories = list, DefaultCategory = renamed };
        // Settings are saved before tasks are retagged and before the disk folder is created, so
        // both of those read the new list.
        App.UpdateSettings(after);

        // Las descargas que ya eran de esa carpeta con el nombre viejo siguen yendo a ella: de lo
        // contrario el ajuste de carpetas las perdía a mitad del camino.
        if (existing is not null && existing.Name != folder.Name)
            foreach (var task in App.Downloads.Tasks.Where(t => t.State.Request.Category == existing.Name))
                task.SetCategory(folder.Name);

        // The folder is already saved even if creating it on disk fails; the warning only reports
        // that failure.
        if (!after.EnsureFolder(folder))
            Dialogs.Modal.Warning(owner, Tr.T("No se pudo crear la carpeta en el disco"), after.FolderFor(folder.Name));

        // Si cambió la regla, lo que ya se bajó puede quedar donde estaba: se ofrece reordenar.
        if (existing is null || !SameRule(existing, folder))
            OfferToSortFinished(owner);
    }

    /// <summary>Si dos versiones de una carpeta reparten los archivos igual (el aspecto no cuenta).</summary>
    static bool SameRule(Category a, Category b) =>
        a.Folder == b.Folder
        && a.Extensions.SequenceEqual(b.Extensions)
        && a.Days.SequenceEqual(b.Days)
        && a.From == b.From
        && a.To == b.To
        && a.Sites.SequenceEqual(b.Sites)
        && a.MinSizeMB == b.MinSizeMB
        && a.MaxSizeMB == b.MaxSizeMB
        && a.NameWords.SequenceEqual(b.NameWords)
        && a.Sources.SequenceEqual(b.Sources)
        && a.Subfolder == b.Subfolder;

    /// <summary>Saca la carpeta: deja de recibir descargas y las que eran suyas quedan sin carpeta. Si
    /// era la predeterminada, vuelve a serlo General.</summary>
    public static void Remove(Window owner, Category folder)
    {
        if (!Dialogs.Modal.Confirm(owner, Tr.T("¿Quitar la carpeta «{0}»?", folder.Name),
                Tr.T("Deja de recibir descargas. La carpeta del disco y sus archivos no se borran."),
                Tr.T("Quitar"), true, Dialogs.ModalKind.Warning))
            return;

        var s = App.Settings;
        App.UpdateSettings(s with
        {
            Categories = s.Categories.Where(c => c.Name != folder.Name).ToList(),
            DefaultCategory = s.DefaultCategory == folder.Name ? "General" : s.DefaultCategory
        });

        // Runs after the settings update, so the removed folder is already gone when the tasks
        // lose it.
        foreach (var task in App.Downloads.Tasks.Where(t => t.State.Request.Category == folder.Name))
            task.SetCategory(null);
    }

    /// <summary>Mueve una carpeta en el orden de la lista (las primeras ganan en la coincidencia).
    /// No pregunta nada: arrastrar y soltar y las flechas del teclado lo llaman directo.</summary>
    public static void Move(string name, int toIndex)
    {
        var s = App.Settings;
        var list = s.Categories.ToList();
        var from = list.FindIndex(c => c.Name == name);
        if (from < 0) return;

        // Out-of-range targets are clamped: for a list of 4, -3 becomes 0 and 9 becomes 3.
        toIndex = Math.Clamp(toIndex, 0, list.Count - 1);
        if (from == toIndex) return;

        var moved = list[from];
        list.RemoveAt(from);
        list.Insert(toIndex, moved);
        App.UpdateSettings(s with { Categories = list });
    }

    /// <summary>Abre la carpeta en el explorador, creándola si hace falta. Si no se puede crear, se
    /// intenta abrir igual y el explorador dirá.</summary>
    public static void OpenInExplorer(Category folder)
    {
        App.Settings.EnsureFolder(folder);
        var dir = App.Settings.FolderFor(folder.Name);
        // A failure to open is swallowed on purpose, since this is only a convenience action.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
