using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeRen.App.Controls;
using MeldeRen.App.Dialogs;
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Services;

/// <summary>La prueba de las reglas de las carpetas y el reordenar de las descargas ya terminadas.</summary>
public static partial class FolderUi
{
    // ------------------------------------------------------- la prueba del clasificador
    /// <summary>Se le muestra a una persona la carpeta en que caería un nombre o una dirección con las
    /// reglas de AHORA, sin descargar nada. El camino es el mismo del clasificador
    /// <see cref="MeldeRen.Core.Config.FolderRules"/>.</summary>
    public static void Test(Window owner)
    {
        var input = new TextBox { Style = (Style)System.Windows.Application.Current.FindResource("FieldBox") };
        input.SetPlaceholder(Tr.T("Un nombre (serie.S01E02.mkv) o una dirección (https://…/archivo.zip)"));

        var browser = new CheckBox
        {
            Content = Tr.T("Como si viniera del navegador"),
            IsChecked = true,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), FontSize = 13 };

        void Compute()
        {
            var text = input.Text.Trim();
            if (text.Length == 0) { result.Text = ""; return; }

            System.Uri? uri = null;
            // Only http and https count as an address; any other text is tested as a file name.
            if (System.Uri.TryCreate(text, System.UriKind.Absolute, out var parsed)
                && parsed.Scheme is "http" or "https")
                uri = parsed;

            // Size is null here, so size rules cannot take part in the test.
            var facts = new DownloadFacts(
                uri is not null ? FileNames.FromUrl(uri) ?? uri.Host : text,
                uri,
                null,
                browser.IsChecked == true ? DownloadSource.Browser : DownloadSource.Manual,
                System.DateTime.Now,
                null);

            var match = FolderRules.Route(App.Settings, facts, App.IsPro);
            result.Text = match.Category is null
                ? Tr.T("Iría a {0} (ninguna carpeta la toma).", match.Folder)
                : Tr.T("Iría a «{0}»: {1}\nRegla: {2}", match.Category.Name, match.Folder, match.Reason);
        }

        input.TextChanged += (_, _) => Compute();
        browser.Click += (_, _) => Compute();

        var panel = new StackPanel();
        panel.Children.Add(input);
        panel.Children.Add(browser);
        panel.Children.Add(result);
        input.Loaded += (_, _) => input.Focus();

        Modal.Show(owner, ModalKind.None,
            Tr.T("Probar las reglas de las carpetas"),
            Tr.T("Hoy y ahora, con las reglas tal como están. El tamaño no se conoce, así que las reglas de tamaño no cuentan."),
            [new Modal.ModalButton(Tr.T("Cerrar"))],
            null, panel, 560);
    }

    // ------------------------------------------------- las descargas ya terminadas que no están en su carpeta
    /// <summary>Los archivos de descargas terminadas que, con las reglas de ahora, caerían en otra
    /// carpeta, con el destino de cada uno y el nombre de la carpeta que los toma.</summary>
    public static List<(MeldeRen.Core.Download.DownloadTask Task, string Folder, string? Name)> Misplaced()
    {
        var s = App.Settings;
        var isPro = App.IsPro;

        // Las carpetas que administra el programa: Descargas y la de cada carpeta. Un archivo que la
        // persona guardó en otra ruta no se toca.
        var managed = new[] { s.DownloadFolder }.Concat(s.Categories.Select(c => s.FolderFor(c.Name)))
            .Select(p => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // A directory counts as managed if it equals a managed folder or sits below one; the
        // separator keeps "Downloads2" from matching "Downloads".
        bool Managed(string dir) =>
            managed.Any(m => dir.Equals(m, StringComparison.OrdinalIgnoreCase)
                || dir.StartsWith(m + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

        var list = new List<(MeldeRen.Core.Download.DownloadTask, string, string?)>();
        foreach (var task in App.Downloads.Tasks)
        {
            var state = task.State;
            // Only completed downloads that have a path are considered.
            if (state.Status != DownloadStatus.Completed || state.FilePath is null) continue;

            var path = state.FilePath;
            if (!File.Exists(path)) continue; // borrado o en un disco que no está

            var dir = Path.GetFullPath(Path.GetDirectoryName(path)!).TrimEnd(Path.DirectorySeparatorChar);
            if (!Managed(dir)) continue; // un archivo en otra ruta no es nuestro

            var request = state.Request;
            // The rules are run with the time the download finished, or when it was created, so
            // time and day rules judge it as they would have then.
            var facts = Facts(request, Path.GetFileName(path), state.TotalBytes,
                state.CompletedAt?.LocalDateTime ?? state.CreatedAt.LocalDateTime);
            var best = FolderRules.Route(s, facts, isPro);
            var dest = Path.GetFullPath(best.Folder).TrimEnd(Path.DirectorySeparatorChar);

            // Only files whose target directory differs from where they are now are listed.
            if (!dest.Equals(dir, StringComparison.OrdinalIgnoreCase))
                list.Add((task, dest, best.Category?.Name));
        }
        return list;
    }

    /// <summary>Muestra los archivos fuera de lugar con el destino de cada uno y pregunta antes de
    /// moverlos. Sin nada fuera de lugar avisa sólo si se pidió.</summary>
    public static void OfferToSortFinished(Window owner, bool sayIfNone = false)
    {
        var moves = Misplaced();
        if (moves.Count == 0)
        {
            if (sayIfNone) Modal.Info(owner, Tr.T("Todo está en su carpeta"), Tr.T("Ninguna descarga terminada tiene que cambiar de carpeta."));
            return;
        }

        var sample = string.Join("\n",
            moves.Take(5).Select(m => "• " + Path.GetFileName(m.Task.State.FilePath!) + " → " + (m.Name ?? Tr.T("Descargas"))));
        if (!Modal.Confirm(owner, Tr.T("¿Mover {0} descargas terminadas a su carpeta?", moves.Count),
                Tr.T("Con las reglas de ahora irían a otra carpeta.") + "\n" + sample
                    + (moves.Count > 5 ? "\n…" : ""),
                Tr.T("Mover"), false, ModalKind.Warning))
            return;

        int failed = 0;
        // Each file is moved on its own; one failure is counted and the rest still run.
        foreach (var (task, dest, name) in moves)
        {
            var from = task.State.FilePath!;
            try
            {
                Directory.CreateDirectory(dest);
                // MoveToFree receives the desired path and returns the path it actually used,
                // which the task is then updated to.
                var newPath = FileNames.MoveToFree(from, Path.Combine(dest, Path.GetFileName(from)));
                task.Relocate(newPath, name);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.InvalidOperationException)
            {
                failed++;
                FileLog.Error($"No se pudo mover {from}: {e.Message}");
            }
        }

        if (failed > 0)
            Modal.Warning(owner, Tr.T("{0} archivos no se pudieron mover", failed),
                Tr.T("Puede que estén abiertos en otro programa. El resto ya está en su carpeta."));

        // The success toast is shown even when some moves failed, counting only the files that
        // were moved.
        App.Notify(ToastKind.Success, Tr.T("Descargas ordenadas"), Tr.T("{0} archivos en su carpeta.", moves.Count - failed), null, null);
    }
}
