using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MeldeRen.App.Controls;
using MeldeRen.App.Dialogs;
using MeldeRen.App.Services;
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;

namespace MeldeRen.App;

/// <summary>
/// La ventana principal: la lista de descargas con sus columnas, las carpetas a la izquierda, el
/// detalle de la elegida y la barra con lo que no tiene otra entrada.
/// </summary>
public sealed class MainWindow : ZalnenixWindow
{
    private readonly App _app = App.Current;
    private readonly System.Collections.ObjectModel.ObservableCollection<DownloadRow> _rows = [];
    private readonly ListCollectionView _view;
    private readonly ListView _list = new();
    private readonly ListBox _nav = new() { Width = 200, BorderThickness = new Thickness(0) };
    private readonly StackPanel _details = new() { Width = 280, Margin = new Thickness(12) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private string? _folder; // null: todas

    public MainWindow()
    {
        Title = "MeldeRen";
        Width = 1100;
        Height = 680;
        MinWidth = 720;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // «Recordar la sesión»: donde y como quedó; si no, centrada.
        if (_app.Settings.RestoreSession && _app.Settings.MainWindowPlacement is { } p && p.Width > 200 && p.Height > 150)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (p.Left, p.Top, p.Width, p.Height);
            if (p.Maximized) WindowState = WindowState.Maximized;
        }

        _view = (ListCollectionView)CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = o => _folder is null || ((DownloadRow)o).Category == _folder
                                           || (_folder == _app.Settings.DefaultCategory && ((DownloadRow)o).Category.Length == 0);
        _view.SortDescriptions.Add(new SortDescription(nameof(DownloadRow.AddedAt), ListSortDirection.Descending));
        // Las filas cambian solas (estado, velocidad): el orden y el filtro las siguen.
        _view.IsLiveSorting = true;
        _view.LiveSortingProperties.Add(nameof(DownloadRow.AddedAt));
        _view.IsLiveFiltering = true;
        _view.LiveFilteringProperties.Add(nameof(DownloadRow.Category));

        var toolbar = new WrapPanel { Margin = new Thickness(12, 8, 12, 8) };
        toolbar.Children.Add(Tool(Icons.Add, Tr.T("Nueva descarga"), () => _app.Flow.AskForUrl(this)));
        toolbar.Children.Add(Tool(Icons.PlaylistAdd, Tr.T("Por lotes"), () => _app.Flow.AskForBatch(this)));
        toolbar.Children.Add(Tool(Icons.Schedule, Tr.T("Colas"), () => new SchedulerWindow { Owner = this }.Show()));
        toolbar.Children.Add(Tool(Icons.Tune, Tr.T("Centro de control"), () => ControlCenterWindow.Open(this)));
        toolbar.Children.Add(Tool(Icons.Key, Tr.T("Licencia"), () => LicenseWindow.Open(this)));
        toolbar.Children.Add(Tool(Icons.Description, Tr.T("Términos"), () => TermsWindow.Show(this)));

        BuildList();
        _nav.SelectionChanged += (_, _) =>
        {
            _folder = (_nav.SelectedItem as ListBoxItem)?.Tag as string;
            _view.Refresh();
        };

        var body = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        body.Children.Add(toolbar);
        DockPanel.SetDock(_nav, Dock.Left);
        body.Children.Add(_nav);
        DockPanel.SetDock(_details, Dock.Right);
        body.Children.Add(_details);
        body.Children.Add(_list);
        Content = body;

        _timer.Tick += (_, _) => Sync();
        _timer.Start();
        _app.SettingsChanged += Repaint;
        Closed += (_, _) => _app.SettingsChanged -= Repaint;
        Repaint();
        Sync();
    }

    private static Button Tool(string glyph, string text, Action onClick)
    {
        var icon = new TextBlock { Text = glyph, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(StyleProperty, "Sym");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void BuildList()
    {
        var grid = new GridView();
        // La primera columna lleva la marca de la fila nueva, el botón de la fila (pausar, reanudar o
        // abrir), el tipo en su recuadro y el nombre con el detalle debajo.
        var name = new FrameworkElementFactory(typeof(StackPanel));
        name.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var mark = new FrameworkElementFactory(typeof(Border));
        mark.SetValue(WidthProperty, 3.0);
        mark.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
        mark.SetResourceReference(Border.BackgroundProperty, "Brush.Acc");
        mark.SetBinding(VisibilityProperty, new Binding(nameof(DownloadRow.IsNew)) { Converter = new BooleanToVisibilityConverter() });
        mark.AddHandler(LoadedEvent, new RoutedEventHandler((s, _) => MarkNew((Border)s)));
        name.AppendChild(mark);
        var action = new FrameworkElementFactory(typeof(Button));
        action.SetBinding(ContentProperty, new Binding(nameof(DownloadRow.ActionIcon)));
        action.SetBinding(ToolTipProperty, new Binding(nameof(DownloadRow.ActionTip)));
        action.SetValue(FontFamilyProperty, new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Material Symbols Outlined"));
        action.SetValue(WidthProperty, 26.0);
        action.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        action.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((s, _) =>
            RowAction((DownloadRow)((FrameworkElement)s).DataContext)));
        name.AppendChild(action);
        var tile = new FrameworkElementFactory(typeof(Border));
        tile.SetValue(WidthProperty, 28.0);
        tile.SetValue(HeightProperty, 28.0);
        tile.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        tile.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        tile.SetBinding(Border.BackgroundProperty, new Binding(nameof(DownloadRow.TileBg)));
        var glyph = Bound(nameof(DownloadRow.Icon), "Sym");
        glyph.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(DownloadRow.TileFg)));
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        tile.AppendChild(glyph);
        name.AppendChild(tile);
        var lines = new FrameworkElementFactory(typeof(StackPanel));
        lines.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        lines.AppendChild(Bound(nameof(DownloadRow.FileName)));
        lines.AppendChild(Bound(nameof(DownloadRow.Detail), "Muted"));
        name.AppendChild(lines);
        grid.Columns.Add(Column(Tr.T("Nombre"), nameof(DownloadRow.FileName), 360, new DataTemplate { VisualTree = name }));
        grid.Columns.Add(Column(Tr.T("Tamaño"), nameof(DownloadRow.Size), 90, sortBy: nameof(DownloadRow.SizeBytes)));
        grid.Columns.Add(Column(Tr.T("Estado"), nameof(DownloadRow.Status), 200, StatusTemplate(), nameof(DownloadRow.StatusLabel)));
        grid.Columns.Add(Column(Tr.T("Velocidad"), nameof(DownloadRow.Speed), 90, sortBy: nameof(DownloadRow.SpeedValue)));
        grid.Columns.Add(Column(Tr.T("Tiempo restante"), nameof(DownloadRow.Eta), 100));
        grid.Columns.Add(Column(Tr.T("Agregada"), nameof(DownloadRow.Added), 120, sortBy: nameof(DownloadRow.AddedAt)));
        _list.View = grid;
        _list.ItemsSource = _view;
        _list.SelectionMode = SelectionMode.Single;
        _list.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(Header_Click));
        _list.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(_list, d) is ListViewItem { DataContext: DownloadRow row })
                Open(row);
        };
        _list.SelectionChanged += (_, _) => ShowDetails();
        _list.ContextMenu = new ContextMenu();
        _list.ContextMenuOpening += (_, e) => { if (!FillMenu()) e.Handled = true; };
    }

    /// <summary>El estado en el color de su tono y, mientras corre o espera, la barra con el porcentaje.</summary>
    private static DataTemplate StatusTemplate()
    {
        var cell = new FrameworkElementFactory(typeof(StackPanel));
        cell.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var status = Bound(nameof(DownloadRow.Status));
        status.Name = "status";
        cell.AppendChild(status);
        var progress = new FrameworkElementFactory(typeof(StackPanel));
        progress.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        progress.SetBinding(VisibilityProperty, new Binding(nameof(DownloadRow.ShowProgress)) { Converter = new BooleanToVisibilityConverter() });
        var bar = new FrameworkElementFactory(typeof(ProgressBar));
        bar.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new Binding(nameof(DownloadRow.Percent)));
        bar.SetValue(WidthProperty, 130.0);
        bar.SetValue(HeightProperty, 4.0);
        bar.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
        progress.AppendChild(bar);
        progress.AppendChild(Bound(nameof(DownloadRow.PctLabel), "Muted"));
        cell.AppendChild(progress);
        var template = new DataTemplate { VisualTree = cell };
        foreach (var (tone, brush) in new[] { (RowTone.Done, "Brush.Acc"), (RowTone.Error, "Brush.Err"), (RowTone.Paused, "Brush.Muted"), (RowTone.Waiting, "Brush.Faint") })
        {
            var trigger = new DataTrigger { Binding = new Binding(nameof(DownloadRow.Tone)), Value = tone };
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(brush), "status"));
            template.Triggers.Add(trigger);
        }
        return template;
    }

    /// <summary>Un texto ligado a una propiedad de la fila, con su estilo si lo lleva.</summary>
    private static FrameworkElementFactory Bound(string path, string? style = null)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        if (style is not null) text.SetResourceReference(StyleProperty, style);
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>La marca de la fila nueva: con «Animaciones» se desvanece; sin ellas, se ve y se va.</summary>
    private void MarkNew(Border mark)
    {
        var left = mark.DataContext is DownloadRow { IsNew: true } row
            ? TimeSpan.FromSeconds(3) - (DateTimeOffset.Now - row.Task.State.CreatedAt) : TimeSpan.Zero;
        if (left <= TimeSpan.Zero)
        {
            mark.Opacity = 0;
            return;
        }
        AnimationTimeline go = _app.Settings.Animations
            ? new DoubleAnimation(1, 0, left)
            : new DoubleAnimationUsingKeyFrames { KeyFrames = { new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(left)) } };
        mark.BeginAnimation(OpacityProperty, go);
    }

    private static GridViewColumn Column(string header, string path, double width, DataTemplate? template = null, string? sortBy = null)
    {
        var column = new GridViewColumn
        {
            Header = new GridViewColumnHeader { Content = header, Tag = sortBy ?? path },
            Width = width,
        };
        if (template is not null) column.CellTemplate = template;
        else column.DisplayMemberBinding = new Binding(path);
        return column;
    }

    /// <summary>Ordena por la columna; un segundo clic invierte el orden.</summary>
    private void Header_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader { Tag: string property }) return;
        var current = _view.SortDescriptions.FirstOrDefault();
        var direction = current.PropertyName == property && current.Direction == ListSortDirection.Ascending
            ? ListSortDirection.Descending : ListSortDirection.Ascending;
        _view.SortDescriptions.Clear();
        _view.SortDescriptions.Add(new SortDescription(property, direction));
        _view.LiveSortingProperties.Clear();
        _view.LiveSortingProperties.Add(property);
    }

    /// <summary>Filas nuevas para las descargas nuevas, fuera las que ya no están, y todo al día.</summary>
    private void Sync()
    {
        var tasks = _app.Downloads.Tasks;
        var ids = tasks.Select(t => t.Id).ToHashSet();
        foreach (var gone in _rows.Where(r => !ids.Contains(r.Task.Id)).ToList()) _rows.Remove(gone);
        var shown = _rows.Select(r => r.Task.Id).ToHashSet();
        foreach (var task in tasks.Where(t => !shown.Contains(t.Id))) _rows.Add(new DownloadRow(task));
        foreach (var row in _rows) row.Refresh();
        ShowDetails();
    }

    /// <summary>Las carpetas y el detalle siguen los ajustes.</summary>
    private void Repaint()
    {
        var settings = _app.Settings;
        var selected = _folder;
        _nav.Items.Clear();
        _nav.Items.Add(new ListBoxItem { Content = NavLabel(Icons.Dashboard, Tr.T("Todas"), null, settings.ShowNavIcons), Tag = null });
        foreach (var c in settings.Categories)
            _nav.Items.Add(new ListBoxItem { Content = NavLabel(FolderUi.Glyph(c), c.Name, FolderUi.IconBrush(c), settings.ShowNavIcons), Tag = c.Name });
        _nav.SelectedItem = _nav.Items.Cast<ListBoxItem>().FirstOrDefault(i => Equals(i.Tag, selected)) ?? _nav.Items[0];
        _details.Visibility = settings.ShowDetailsPanel ? Visibility.Visible : Visibility.Collapsed;
        // «Densidad»: compacta junta más las filas.
        var row = new Style(typeof(ListViewItem));
        row.Setters.Add(new Setter(PaddingProperty, settings.Density == Density.Compact ? new Thickness(0, 1, 0, 1) : new Thickness(0, 5, 0, 5)));
        _list.ItemContainerStyle = row;
    }

    private static object NavLabel(string glyph, string text, System.Windows.Media.Brush? brush, bool icons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 4, 3) };
        if (icons)
        {
            var icon = new TextBlock { Text = glyph, Margin = new Thickness(0, 0, 8, 0) };
            icon.SetResourceReference(StyleProperty, "Sym");
            if (brush is not null) icon.Foreground = brush;
            panel.Children.Add(icon);
        }
        panel.Children.Add(new TextBlock { Text = text });
        return panel;
    }

    private void ShowDetails()
    {
        _details.Children.Clear();
        if (_list.SelectedItem is not DownloadRow row) return;
        void Line(string label, string value)
        {
            if (value.Length == 0) return;
            var caption = new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 0) };
            caption.SetResourceReference(StyleProperty, "Muted");
            _details.Children.Add(caption);
            _details.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
        }
        _details.Children.Add(new TextBlock { Text = row.FileName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        Line(Tr.T("Estado"), row.StatusLong);
        Line(Tr.T("Tamaño"), row.SizeLong);
        Line(Tr.T("Partes"), row.SegLabel);
        Line(Tr.T("Carpeta"), row.Folder);
        Line(Tr.T("Dirección"), row.Url);
        Line(Tr.T("Etiquetas"), row.TagsText);
        Line(Tr.T("Agregada"), row.Added);
    }

    private void RowAction(DownloadRow row)
    {
        var task = row.Task;
        if (task.IsRunning || task.Status == DownloadStatus.Queued) _ = task.PauseAsync();
        else if (task.Status == DownloadStatus.Completed) Open(row);
        else _ = task.StartAsync();
    }

    /// <summary>Doble clic: abre la terminada, o la ventana de progreso.</summary>
    private void Open(DownloadRow row)
    {
        if (row.Task.Status == DownloadStatus.Completed && row.Task.State.FilePath is { } path) DownloadFlow.Open(path);
        else _app.Flow.ShowProgress(row.Task);
    }

    private bool FillMenu()
    {
        var menu = _list.ContextMenu!;
        menu.Items.Clear();
        if (_list.SelectedItem is not DownloadRow row) return false;
        var task = row.Task;
        void Add(string text, Action action)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        if (task.IsRunning || task.Status == DownloadStatus.Queued) Add(Tr.T("Pausar"), () => _ = task.PauseAsync());
        else if (task.Status != DownloadStatus.Completed) Add(Tr.T("Reanudar"), () => _ = task.StartAsync());
        if (task.State.FilePath is { } path)
        {
            if (task.Status == DownloadStatus.Completed) Add(Tr.T("Abrir"), () => DownloadFlow.Open(path));
            Add(Tr.T("Abrir la carpeta"), () => DownloadFlow.ShowInFolder(path));
        }
        Add(Tr.T("Descargar de nuevo"), () => _ = _app.Downloads.RedownloadAsync(task.Id));
        menu.Items.Add(new Separator());
        Add(Tr.T("Quitar de la lista"), () => _ = _app.Downloads.RemoveAsync(task.Id, false));
        Add(Tr.T("Quitar y borrar el archivo"), () =>
        {
            if (Modal.Confirm(this, Tr.T("¿Borrar «{0}»?", row.FileName), Tr.T("El archivo se borra del disco."), Tr.T("Borrar"), danger: true))
                _ = _app.Downloads.RemoveAsync(task.Id, true);
        });
        return true;
    }

    /// <summary>Muestra y elige la fila de una descarga (con «Todas», para que se vea).</summary>
    public void Select(DownloadTask task)
    {
        _nav.SelectedIndex = 0;
        Sync();
        var row = _rows.FirstOrDefault(r => r.Task.Id == task.Id);
        if (row is null) return;
        _list.SelectedItem = row;
        _list.ScrollIntoView(row);
    }

    public void SavePlacement()
    {
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (bounds.IsEmpty) return;
        _app.SaveSettingsQuietly(_app.Settings with
        {
            MainWindowPlacement = new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                WindowState == WindowState.Maximized),
        });
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_app.IsExiting) return;
        // Cerrar la ventana no cierra MeldeRen cuando vive en la bandeja.
        e.Cancel = true;
        if (_app.Settings.CloseToTray)
        {
            SavePlacement();
            Hide();
        }
        // Fuera del cierre en curso: la pregunta y el cierre de la app no pueden ir dentro de él.
        else Dispatcher.BeginInvoke(() => _app.RequestQuit(this));
    }
}
