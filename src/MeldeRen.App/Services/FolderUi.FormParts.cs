/*
 * Builds the controls of the folder add/edit form and turns what the person typed into a Category.
 * The static helpers create controls styled from application resources and lay them out as
 * labelled rows and titled sections inside a panel. The readonly fields hold the input controls
 * that Read later reads back. Read checks the input in a fixed order and stops at the first
 * problem, returning null with a localized reason; Edit in FolderUi shows the form again until
 * Read returns a category. Num parses the optional whole-number fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MeldeRen.App.Controls;
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Services;

/// <summary>El formulario de alta y edición de una carpeta.</summary>
public static partial class FolderUi
{
    private sealed partial class FolderForm
    {
        public readonly FrameworkElement Root;
        private readonly TextBox _name;
        private readonly TextBox _folder;
        private readonly TextBox _exts;
        private readonly TextBox _from;
        private readonly TextBox _to;
        private readonly TextBox _sites;
        private readonly TextBox _min;
        private readonly TextBox _max;
        private readonly TextBox _words;
        private readonly TextBox _speed;
        private readonly TextBox _tag;
        private readonly ComboBox _icon;
        private readonly ComboBox _color;
        private readonly ComboBox _subfolder;
        private readonly ComboBox _queue;
        private readonly CheckBox _hours;
        private readonly CheckBox _openWhenDone;
        /// <summary>
        /// Each day and each download source has its own toggle; Read keeps only the keys whose
        /// control is checked, so nothing checked gives an empty list.
        /// </summary>
        private readonly Dictionary<DayOfWeek, ToggleButton> _days;
        private readonly Dictionary<DownloadSource, CheckBox> _sources;
        private readonly TextBlock _where;

        /// <summary>
        /// The default NaN width means automatic width, and Row stretches a TextBox across its
        /// column only when its width is still NaN.
        /// </summary>
        static TextBox Box(double width = double.NaN) =>
            new() { Width = width, Style = (Style)System.Windows.Application.Current.FindResource("FieldBox") };

        static TextBlock Muted(string text) => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Style = (Style)System.Windows.Application.Current.FindResource("Muted")
        };

        static FrameworkElement Spaced(FrameworkElement e, double left)
        {
            e.Margin = new Thickness(left, 0, 0, 0);
            return e;
        }

        static object IconLabel(string glyph, string text, System.Windows.Media.Brush? brush = null)
        {
            var icon = new TextBlock { Text = glyph, FontSize = 17, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            // The "●" glyph keeps the default text style; every other glyph gets the "Sym" style.
            if (glyph != "●") icon.Style = (Style)System.Windows.Application.Current.FindResource("Sym");
            if (brush is not null) icon.Foreground = brush;

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(icon);
            panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }

        /// <summary>
        /// Falls back to the first item when no item's Tag equals the wanted value. Equals also
        /// matches a null tag against an item whose Tag is null. First throws if the box has no
        /// items.
        /// </summary>
        static void Select(ComboBox box, object? tag) =>
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, tag))
                ?? box.Items.Cast<ComboBoxItem>().First();

        static void Section(Panel panel, string title, string? description)
        {
            // Only the panel's first child gets no top margin, so the first title sits flush and
            // later titles are set 16 apart.
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5,
                Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 16, 0, 4)
            });
            if (description is not null)
            {
                var t = Muted(description);
                t.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(t);
            }
        }

        static void Row(Panel panel, string label, FrameworkElement field, string? hint = null)
        {
            // With a hint the row keeps only 2 below, and the hint underneath carries the usual 8
            // of spacing.
            var row = new Grid { Margin = new Thickness(0, 0, 0, hint is null ? 8 : 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            var caption = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)System.Windows.Application.Current.FindResource("Muted")
            };

            Grid.SetColumn(field, 1);
            // && binds tighter than ||, so a DockPanel always stretches, a TextBox stretches only
            // with automatic width, and anything else stays left-aligned.
            field.HorizontalAlignment = field is DockPanel || field is TextBox && double.IsNaN(field.Width)
                ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;

            row.Children.Add(caption);
            row.Children.Add(field);
            panel.Children.Add(row);

            if (hint is not null)
            {
                var note = Muted(hint);
                // The 110 left margin matches the label column, so the hint lines up under the
                // field.
                note.Margin = new Thickness(110, 0, 0, 8);
                panel.Children.Add(note);
            }
        }

        /// <summary>
        /// Example: "mp4, MP4;mkv" gives ["mp4", "mkv"]. Distinct keeps the first spelling it
        /// meets, and Trim plus the length filter drop tokens made only of other whitespace, such
        /// as line breaks.
        /// </summary>
        static List<string> Words(string text) => text
            .Split([' ', ',', ';', '\t'], System.StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim()).Where(w => w.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Lo del formulario, hecho valor: la carpeta que se guarda. <paramref name="error"/> nunca es
        /// null: vacío si todo está bien, la razón si se dejó algo sin sentido.
        /// </summary>
        public Category? Read(AppSettings s, string? oldName, out string error)
        {
            error = "";
            var name = _name.Text.Trim();
            if (name.Length == 0)
            {
                error = Tr.T("La carpeta necesita un nombre.");
                return null;
            }

            // The ordinal match against oldName lets an edit keep its own name, even in different
            // casing. For example, when renaming "Videos" to "videos", the old entry is skipped
            // and so is not reported as a clash.
            bool taken(Category c) => c.Name != oldName && c.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase);
            // "General" is refused in any casing.
            if (name.Equals("General", System.StringComparison.OrdinalIgnoreCase) || s.Categories.Any(taken))
            {
                error = Tr.T("Ya hay una carpeta llamada «{0}».", name);
                return null;
            }

            // Un nombre que Windows no acepta como carpeta no sirve, salvo que la carpeta lleve su
            // propio camino debajo y el nombre sea sólo una etiqueta: lo otro fallaba recién al
            // bajar, demasiado tarde y lejos de donde se equivocó.
            if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 && _folder.Text.Trim().Length == 0)
            {
                error = Tr.T("El nombre tiene caracteres que Windows no acepta en una carpeta: " +
                             "elegí la ubicación o cambiá el nombre.");
                return null;
            }

            // With no location given, the name itself becomes a folder relative to Descargas.
            var folder = _folder.Text.Trim().Length > 0 ? _folder.Text.Trim() : name;

            // Un camino relativo tiene que quedar dentro de Descargas: «..\» no sirve para salir de
            // ella. Para guardar en otro lado está «Elegir…». La comparación va por GetFullPath, sin
            // distinguir mayúsculas, como Windows.
            const StringComparison windows = StringComparison.OrdinalIgnoreCase;
            if (!System.IO.Path.IsPathRooted(folder))
            {
                // Example: with Descargas at D:\Descargas, the value "..\Otra" resolves to
                // D:\Otra, which does not start with "D:\Descargas\" and is rejected. The length
                // check also rejects a value that resolves to the Descargas folder itself.
                var inside = System.IO.Path
                    .GetFullPath(s.DownloadFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                var under = inside + System.IO.Path.DirectorySeparatorChar;
                string combined;
                // An empty result can never start with the prefix, so a path that cannot be
                // resolved gets the same message.
                try { combined = System.IO.Path.GetFullPath(System.IO.Path.Combine(under, folder)); }
                catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
                { combined = ""; } // se explica abajo, igual que lo otro
                // Se compara contra la barra: «carpeta-x» también empieza por la carpeta Descargas.
                if (!combined.StartsWith(under, windows) || combined.Length <= under.Length)
                {
                    error = Tr.T("La carpeta tiene que quedar dentro de Descargas. " +
                                 "Para guardar en otro lado, elegí la ubicación con «Elegir…».");
                    return null;
                }
            }

            TimeOnly? from = null, to = null;
            // With the box unchecked, From and To stay null whatever the hour fields contain.
            if (_hours.IsChecked == true)
            {
                if (!Dialogs.Draft.TryTime(_from.Text, out var a) || !Dialogs.Draft.TryTime(_to.Text, out var b))
                {
                    error = Tr.T("Las horas van en formato 24 h, por ejemplo 22:00 o 06:30.");
                    return null;
                }
                from = a;
                to = b;
            }

            var min = Num(_min.Text, out var minOk);
            var max = Num(_max.Text, out var maxOk);
            // Lifted comparison with a null operand is false, so min and max are compared only
            // when both are filled. Example: min 500 and max 100 fail, while an empty min with max
            // 100 passes.
            if (!minOk || !maxOk || min > max)
            {
                error = Tr.T("El tamaño va en MB, con números enteros, y «desde» no puede ser mayor que «hasta».");
                return null;
            }

            // A blank field leaves the limit at 0. NumberStyles.None rejects signs and separators,
            // so "-5" and "1,000" fail, and 0 is refused explicitly.
            int limit = 0;
            if (_speed.Text.Trim().Length > 0
                && (!int.TryParse(_speed.Text.Trim(), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out limit) || limit <= 0))
            {
                error = Tr.T("La velocidad va en KB/s, con un número entero mayor que 0.");
                return null;
            }

            // The second Distinct is needed because ".MP4" and "mp4" survive Words as different
            // entries but become the same "mp4" after the dot is trimmed and the text is
            // lowercased.
            var category = new Category(
                    name, folder,
                    [.. Words(_exts.Text).Select(e => e.TrimStart('.').ToLowerInvariant()).Distinct()])
                {
                    // A missing selection or a Tag of another type gives "" for icon and color,
                    // SubfolderBy.None for subfolder, and a null queue. A blank tag is stored as
                    // null, not "".
                    Icon = (_icon.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
                    Color = (_color.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
                    Days = _days.Where(d => d.Value.IsChecked == true).Select(d => d.Key).ToList(),
                    From = from,
                    To = to,
                    Sites = Words(_sites.Text).Select(w => w.ToLowerInvariant()).ToList(),
                    MinSizeMB = min,
                    MaxSizeMB = max,
                    NameWords = Words(_words.Text),
                    Sources = _sources.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList(),
                    Subfolder = (_subfolder.SelectedItem as ComboBoxItem)?.Tag as SubfolderBy? ?? SubfolderBy.None,
                    QueueId = (_queue.SelectedItem as ComboBoxItem)?.Tag as Guid?,
                    SpeedLimitKBps = limit,
                    Tag = _tag.Text.Trim().Length > 0 ? _tag.Text.Trim() : null,
                    OpenFolderWhenDone = _openWhenDone.IsChecked == true
                };

            return category;
        }

        /// <summary>
        /// A blank field is valid and gives null. Otherwise only plain digits that fit in a long
        /// pass: "1 024", "+5" and values beyond long.MaxValue set ok to false.
        /// </summary>
        internal static long? Num(string text, out bool ok)
        {
            ok = true;
            if (text.Trim().Length == 0) return null;
            ok = long.TryParse(text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n);
            return ok ? n : null;
        }
    }
}
