using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MeldeRen.Core.Config;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Services;

public static partial class FolderUi
{
    private sealed partial class FolderForm
    {
        /// <summary>Arma el formulario con los ayudantes de arriba y lo llena con <paramref name="existing"/>.</summary>
        public FolderForm(Category? existing, AppSettings s, bool isPro)
        {
            // Root holds the whole form. The condition and action panels are appended after the
            // basic section, so they always appear below it.
            var root = new StackPanel();
            Root = root;

            Section(root, Tr.T("La carpeta"), null);
            _name = Box();
            Row(root, Tr.T("Nombre"), _name);
            _folder = Box();
            var pick = new Button { Content = Tr.T("Elegir…"), Padding = new Thickness(10, 3, 10, 3) };
            pick.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Tr.T("Dónde se guardan") };
                // Cancelling the dialog leaves the typed location as it was.
                if (dialog.ShowDialog() == true) _folder.Text = dialog.FolderName;
            };
            var where = new DockPanel();
            DockPanel.SetDock(pick, Dock.Right);
            where.Children.Add(Spaced(pick, 8) as Button);
            where.Children.Add(_folder);
            Row(root, Tr.T("Ubicación"), where, Tr.T("Vacío: una carpeta con su nombre dentro de Descargas."));
            _where = Muted("");
            _where.Margin = new Thickness(110, 0, 0, 8);
            root.Children.Add(_where);
            // Preview of the final folder. An empty location falls back to the name, and a
            // relative path goes under DownloadFolder. For example, name "Series" with an empty
            // location shows Downloads\Series, while "D:\Media" shows as is.
            void ShowWhere()
            {
                var folder = _folder.Text.Trim().Length > 0 ? _folder.Text.Trim() : _name.Text.Trim();
                _where.Text = folder.Length == 0 ? "" : Tr.T("Se guarda en {0}", System.IO.Path.IsPathRooted(folder)
                    ? folder : System.IO.Path.Combine(s.DownloadFolder, folder));
            }
            // Both boxes feed the preview, because the location depends on whichever of them is
            // filled.
            _name.TextChanged += (_, _) => ShowWhere();
            _folder.TextChanged += (_, _) => ShowWhere();
            _exts = Box();
            Row(root, Tr.T("Extensiones"), _exts, Tr.T("Separadas por espacios o comas, por ejemplo: mp4 mkv avi"));

            _icon = new ComboBox { MinWidth = 220 };
            foreach (var (value, glyph, name) in IconChoices)
                _icon.Items.Add(new ComboBoxItem { Tag = value, Content = IconLabel(glyph, name) });
            Row(root, Tr.T("Icono"), _icon);
            _color = new ComboBox { MinWidth = 220 };
            // An empty Tag means no color. Select(_color, existing?.Color ?? "") relies on this
            // item to match a folder without a color.
            _color.Items.Add(new ComboBoxItem { Tag = "", Content = Tr.T("Sin color") });
            foreach (var (key, name, dark, light) in ThemeManager.Accents)
                _color.Items.Add(new ComboBoxItem { Tag = key, Content = IconLabel("●", name, ThemeManager.Frozen(ThemeManager.IsDark ? dark : light)) });
            Row(root, Tr.T("Color"), _color);

            // Condiciones y acciones: de Pro. Sin licencia se ven, marcadas, pero no se tocan.
            var pro = isPro ? "" : " · Pro";
            // A disabled panel still shows its values, so a folder without a license keeps its
            // stored conditions visible and unchanged.
            var conditions = new StackPanel { IsEnabled = isPro };
            Section(conditions, Tr.T("Cuándo (todas las que pongas)") + pro,
                isPro ? null : Tr.T("Las condiciones son de MeldeRen Pro."));
            var days = new WrapPanel();
            _days = [];
            // The day order is fixed from Monday to Sunday, whatever the culture's first day of
            // the week.
            foreach (var day in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                                        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
            {
                var toggle = new ToggleButton { Content = FolderRules.DayName(day), Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(8, 2, 8, 2) };
                // _days and _sources are keyed by value. Filling below walks these dictionaries,
                // not the panels.
                _days[day] = toggle;
                days.Children.Add(toggle);
            }
            Row(conditions, Tr.T("Días"), days);
            _hours = new CheckBox { Content = Tr.T("Entre"), VerticalAlignment = VerticalAlignment.Center };
            _from = Box(70);
            _to = Box(70);
            var hours = new StackPanel { Orientation = Orientation.Horizontal };
            hours.Children.Add(_hours);
            hours.Children.Add(Spaced(_from, 8));
            hours.Children.Add(Spaced(new TextBlock { Text = Tr.T("y"), VerticalAlignment = VerticalAlignment.Center }, 6));
            hours.Children.Add(Spaced(_to, 6));
            Row(conditions, Tr.T("Horario"), hours, Tr.T("En formato 24 h; «22:00 y 06:00» cruza la medianoche."));
            _sites = Box();
            Row(conditions, Tr.T("Sitios"), _sites, Tr.T("youtube.com vale también para www.youtube.com."));
            _min = Box(80);
            _max = Box(80);
            var size = new StackPanel { Orientation = Orientation.Horizontal };
            size.Children.Add(new TextBlock { Text = Tr.T("desde"), VerticalAlignment = VerticalAlignment.Center });
            size.Children.Add(Spaced(_min, 6));
            size.Children.Add(Spaced(new TextBlock { Text = Tr.T("hasta"), VerticalAlignment = VerticalAlignment.Center }, 8));
            size.Children.Add(Spaced(_max, 6));
            size.Children.Add(Spaced(new TextBlock { Text = "MB", VerticalAlignment = VerticalAlignment.Center }, 6));
            Row(conditions, Tr.T("Tamaño"), size);
            _words = Box();
            Row(conditions, Tr.T("El nombre tiene"), _words);
            var sources = new StackPanel { Orientation = Orientation.Horizontal };
            _sources = [];
            foreach (var source in new[] { DownloadSource.Browser, DownloadSource.Manual, DownloadSource.Video })
            {
                var box = new CheckBox { Content = FolderRules.SourceName(source), Margin = new Thickness(0, 0, 12, 0) };
                _sources[source] = box;
                sources.Children.Add(box);
            }
            Row(conditions, Tr.T("De dónde"), sources);
            root.Children.Add(conditions);

            var actions = new StackPanel { IsEnabled = isPro };
            Section(actions, Tr.T("Qué hacer") + pro, isPro ? null : Tr.T("Las acciones son de MeldeRen Pro."));
            _subfolder = new ComboBox { MinWidth = 200 };
            _subfolder.Items.Add(new ComboBoxItem { Tag = SubfolderBy.None, Content = Tr.T("Ninguna") });
            _subfolder.Items.Add(new ComboBoxItem { Tag = SubfolderBy.Month, Content = Tr.T("Por mes (2026-05)") });
            _subfolder.Items.Add(new ComboBoxItem { Tag = SubfolderBy.Site, Content = Tr.T("Por sitio") });
            Row(actions, Tr.T("Subcarpeta"), _subfolder);
            _queue = new ComboBox { MinWidth = 200 };
            // A null Tag means no fixed queue. Select(_queue, existing?.QueueId) with a null id
            // lands on this item.
            _queue.Items.Add(new ComboBoxItem { Tag = null, Content = Tr.T("La que toque") });
            foreach (var q in App.Queues.Queues)
                _queue.Items.Add(new ComboBoxItem { Tag = q.Id, Content = q.Name });
            Row(actions, Tr.T("Cola"), _queue);
            _speed = Box(80);
            Row(actions, Tr.T("Velocidad"), _speed, Tr.T("KB/s como mucho; vacío, sin límite."));
            _tag = Box(160);
            Row(actions, Tr.T("Etiqueta"), _tag);
            _openWhenDone = new CheckBox { Content = Tr.T("Abrir la carpeta al terminar") };
            Row(actions, "", _openWhenDone);
            root.Children.Add(actions);

            // Lo que ya tenía la carpeta.
            _name.Text = existing?.Name ?? "";
            // A folder equal to its name is shown empty, because an empty location already means a
            // folder with that name. This keeps the round trip stable.
            _folder.Text = existing is null || existing.Folder == existing.Name ? "" : existing.Folder;
            _exts.Text = existing is null ? "" : string.Join(" ", existing.Extensions);
            Select(_icon, existing?.Icon ?? "");
            Select(_color, existing?.Color ?? "");
            foreach (var (day, toggle) in _days) toggle.IsChecked = existing?.Days.Contains(day) == true;
            // The time range is on if either end was stored.
            _hours.IsChecked = existing?.From is not null || existing?.To is not null;
            // HH:mm with the invariant culture always gives 24-hour text. The 22:00–06:00 defaults
            // fill the boxes even while the checkbox is off.
            _from.Text = existing?.From?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "22:00";
            _to.Text = existing?.To?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "06:00";
            _sites.Text = existing is null ? "" : string.Join(" ", existing.Sites);
            _min.Text = existing?.MinSizeMB?.ToString() ?? "";
            _max.Text = existing?.MaxSizeMB?.ToString() ?? "";
            _words.Text = existing is null ? "" : string.Join(" ", existing.NameWords);
            foreach (var (source, box) in _sources) box.IsChecked = existing?.Sources.Contains(source) == true;
            Select(_subfolder, existing?.Subfolder ?? SubfolderBy.None);
            Select(_queue, existing?.QueueId);
            // A limit of zero or less is shown empty, which reads as no limit.
            _speed.Text = existing is { SpeedLimitKBps: > 0 } ? existing.SpeedLimitKBps.ToString() : "";
            _tag.Text = existing?.Tag ?? "";
            _openWhenDone.IsChecked = existing?.OpenFolderWhenDone == true;
            // Setting Text to "" on a new folder may not raise TextChanged, so the preview is
            // computed once here.
            ShowWhere();
        }
    }
}
