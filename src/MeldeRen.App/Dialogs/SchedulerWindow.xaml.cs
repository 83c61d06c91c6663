/*
 * Edits one queue at a time, the one whose id is in `_selected`, reading from and writing to the
 * shared `_app.Queues` manager. `RefreshList` rebuilds the queue list and reconciles the
 * selection, then calls `LoadForm` unless told to keep the form. `ReadForm` checks the form's
 * fields and builds an updated copy of the queue, which `Save` hands to the manager. Changes
 * raised by the manager are handled on the window's dispatcher, and the handler is detached when
 * the window closes. The `_loading` flag stops selection events caused by the code itself from
 * reloading the form.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldeRen.App.Controls;
using MeldeRen.Core.Download;
using MeldeRen.Core.Queue;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Dialogs;

/// <summary>
/// «Colas e inicio automático» — la ventana de planificación de colas: arranca y
/// detiene las colas a una hora y en los días que el usuario marque («comenzar solo
/// en horarios establecidos»), y gestiona las colas y los archivos de cada una. El
/// backend es <see cref="DownloadQueue.Schedule"/>.
/// </summary>
public partial class SchedulerWindow : ZalnenixWindow
{
    private readonly App _app = App.Current;
    /// <summary>
    /// Stays true while `RefreshList` replaces the list's source and selection, so
    /// `QueueBox_SelectionChanged` ignores those changes.
    /// </summary>
    private bool _loading;

    /// <summary>Días de lunes a domingo, con su etiqueta.</summary>
    private static readonly (DayOfWeek Day, string Label)[] Week =
    {
        (DayOfWeek.Monday, Tr.T("Lun")), (DayOfWeek.Tuesday, Tr.T("Mar")), (DayOfWeek.Wednesday, Tr.T("Mié")),
        (DayOfWeek.Thursday, Tr.T("Jue")), (DayOfWeek.Friday, Tr.T("Vie")),
        (DayOfWeek.Saturday, Tr.T("Sáb")), (DayOfWeek.Sunday, Tr.T("Dom")),
    };
    /// <summary>
    /// Filled in the constructor with one checkbox per `Week` entry; `ReadForm` collects the ticked
    /// days from it.
    /// </summary>
    private readonly Dictionary<DayOfWeek, CheckBox> _days = new();

    // Cola cuyo formulario se muestra.
    private Guid _selected = DownloadQueue.MainId;

    // Descargas a la vez y reintentos, que se ajustan con −/+.
    private int _maxActive = 1;
    /// <summary>
    /// The stepper handlers keep `_maxActive` within 1–16 and `_retries` within 0–16.
    /// </summary>
    private int _retries = 3;

    public SchedulerWindow(Guid? select = null)
    {
        InitializeComponent();
        foreach (var (day, label) in Week)
        {
            var box = new CheckBox
            {
                Content = label,
                FontSize = 12,
                Margin = new Thickness(0, 0, 10, 0),
            };
            // Ticking any day also selects the days mode, so picking a day always implies that
            // mode.
            box.Click += (_, _) => DaysRadio.IsChecked = true;
            _days[day] = box;
            DaysPanel.Children.Add(box);
        }

        _selected = select ?? DownloadQueue.MainId;
        _app.Queues.QueuesChanged += OnQueuesChanged;
        // The manager's event holds a delegate to this window, so detaching it on close lets the
        // window be collected.
        Closed += (_, _) => _app.Queues.QueuesChanged -= OnQueuesChanged;

        // Called with `keepForm` false, so the form is loaded for the initial selection.
        RefreshList();
    }

    /// <summary>
    /// `keepForm: true` keeps unsaved edits in the form, unless the selected queue has disappeared.
    /// </summary>
    private void OnQueuesChanged() => Dispatcher.InvokeAsync(() => { RefreshList(keepForm: true); RefreshItems(); });

    // ---------- colas ----------

    private void RefreshList(bool keepForm = false)
    {
        _loading = true;
        // Each row captures the running state as it is right now; rows are rebuilt on each
        // refresh.
        var items = _app.Queues.Queues.Select(q => new QueueItem(q, _app.Queues.IsRunning(q.Id))).ToList();
        QueueBox.ItemsSource = items;
        // If the selected queue no longer exists, the first queue is shown and becomes the selected
        // one, with its own form. With no queues, the selection is null.
        var shown = items.FirstOrDefault(i => i.Queue.Id == _selected) ?? items.FirstOrDefault();
        // If the selected queue has been deleted, the first queue takes its place and `keepForm`
        // is forced to false, so the form shows that queue's data and not the old one.
        if (shown != null && shown.Queue.Id != _selected) { _selected = shown.Queue.Id; keepForm = false; }
        QueueBox.SelectedItem = shown;
        _loading = false;
        // Runs after `_loading` is cleared, since the selection is already set.
        if (!keepForm) LoadForm();
        UpdateState();
    }

    private DownloadQueue? Current => _app.Queues.Get(_selected);

    private void QueueBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || QueueBox.SelectedItem is not QueueItem item) return;
        _selected = item.Queue.Id;
        LoadForm();
        UpdateState();
    }

    /// <summary>Alterna entre el panel de agenda y el de archivos en la cola.</summary>
    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Skips `Checked` events raised before initialization finishes.
        if (!IsInitialized) return;
        SchedulePanel.Visibility = TabSchedule.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        FilesPanel.Visibility = TabFiles.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Sched_Click(object sender, RoutedEventArgs e) => UpdateSchedEnabled();

    private void UpdateSchedEnabled() => SchedBody.IsEnabled = SchedSwitch.IsChecked == true;

    private void UpdateSteppers()
    {
        MaxActiveText.Text = _maxActive.ToString();
        RetriesText.Text = _retries.ToString();
    }

    /// <summary>
    /// The value is clamped, not wrapped: at 16, pressing + keeps 16, and at 1, pressing − keeps 1.
    /// </summary>
    private void MaxUp_Click(object sender, RoutedEventArgs e) { _maxActive = Math.Min(16, _maxActive + 1); UpdateSteppers(); }
    private void MaxDown_Click(object sender, RoutedEventArgs e) { _maxActive = Math.Max(1, _maxActive - 1); UpdateSteppers(); }
    private void RetriesUp_Click(object sender, RoutedEventArgs e) { _retries = Math.Min(16, _retries + 1); UpdateSteppers(); }
    private void RetriesDown_Click(object sender, RoutedEventArgs e) { _retries = Math.Max(0, _retries - 1); UpdateSteppers(); }

    /// <summary>Rellena la lista de archivos de la cola actual, conservando la selección.</summary>
    private void RefreshItems()
    {
        // Remembered by task reference, because every refresh creates new `FileItem` rows.
        var selected = (ItemsList.SelectedItem as FileItem)?.Task;
        var items = _app.Queues.ItemsOf(_selected).Select(t =>
        {
            // A `DownloadRow` is built only to compute the file name and status text shown in the
            // list.
            var row = new DownloadRow(t);
            row.Refresh();
            return new FileItem(t, row.FileName, row.Status);
        }).ToList();
        ItemsList.ItemsSource = items;
        ItemsList.SelectedItem = items.FirstOrDefault(i => ReferenceEquals(i.Task, selected));
        // With three files, the tab reads "Archivos en la cola (3)"; with none, the count is left
        // out.
        TabFiles.Content = items.Count > 0 ? Tr.T("Archivos en la cola ({0})", items.Count) : Tr.T("Archivos en la cola");
    }

    private void UpdateState()
    {
        var running = _app.Queues.IsRunning(_selected);
        var items = _app.Queues.ItemsOf(_selected).Count;
        StateText.Text = (running ? Tr.T("En marcha") : Tr.T("Detenida")) + Tr.T(" · {0} descargas", items);
        // A resource reference, so the dot follows theme brush changes.
        StateDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, running ? "Brush.Acc" : "Brush.Faint");
        StartButton.IsEnabled = !running;
        StopButton.IsEnabled = running;
    }

    // ---------- agenda ----------

    /// <summary>Lee el formulario hacia el modelo; null si algún dato no es válido.</summary>
    private DownloadQueue? ReadForm()
    {
        if (Current is not { } queue) return null;
        // A blank stop time means no scheduled stop; only a non-blank stop time is checked.
        var stopSet = StopTimeBox.Text.Trim().Length > 0;
        // The start time must be valid even when scheduling is switched off.
        if (!Draft.TryTime(StartTimeBox.Text, out var start) || (stopSet && !Draft.TryTime(StopTimeBox.Text, out _)))
        {
            Modal.Warning(this, Tr.T("Revisá las horas"), Tr.T("Las horas van en formato 24 h, por ejemplo 23:00 o 07:30."));
            return null;
        }
        // Parsed again only to obtain the value, since it was already checked above whenever
        // `stopSet` is true.
        Draft.TryTime(StopTimeBox.Text, out var stop);

        if (OnceRadio.IsChecked == true && !Draft.TryDate(OnceDateBox.Text, out _))
        {
            Modal.Warning(this, Tr.T("Revisá la fecha"), Tr.T("La fecha va como día/mes/año, por ejemplo 24/12/2026."));
            return null;
        }

        // La cola principal conserva su nombre; no se renombra desde acá.
        var name = queue.IsMain ? queue.Name : NameBox.Text.Trim();
        if (name.Length == 0)
        {
            Modal.Warning(this, Tr.T("La cola necesita un nombre"), null);
            return null;
        }

        // In any mode other than days, an empty list is stored.
        var days = DaysRadio.IsChecked == true
            ? _days.Where(d => d.Value.IsChecked == true).Select(d => d.Key).ToList()
            : new List<DayOfWeek>();
        // An empty day set is rejected only when the days mode is chosen and scheduling is on.
        if (DaysRadio.IsChecked == true && SchedSwitch.IsChecked == true && days.Count == 0)
        {
            Modal.Warning(this, Tr.T("Elegí al menos un día"), Tr.T("Marcá los días en que tiene que arrancar la cola, o elegí «Todos los días»."));
            return null;
        }

        // Parsed again to get the value; it was checked earlier for the once mode.
        var once = OnceRadio.IsChecked == true && Draft.TryDate(OnceDateBox.Text, out var d) ? (DateOnly?)d : null;
        // The `with` copy keeps every property not set here. A `FinishBox` index of −1 (nothing
        // selected) is clamped to 0. A blank stop time keeps the previous `StopAt`. When the start
        // or stop time changes, its last-run marker is cleared; when it is unchanged, the marker
        // is carried over.
        return queue with
        {
            Name = name,
            MaxActive = _maxActive,
            Retries = _retries,
            WhenFinished = (QueueFinishAction)Math.Max(0, FinishBox.SelectedIndex),
            Schedule = new QueueSchedule
            {
                StartEnabled = SchedSwitch.IsChecked == true,
                StartAt = start,
                Days = days,
                OnceOn = once,
                StopEnabled = SchedSwitch.IsChecked == true && stopSet,
                StopAt = stopSet ? stop : queue.Schedule.StopAt,
                StartOnAppLaunch = LaunchCheck.IsChecked == true,
            },
            LastScheduledStart = queue.Schedule.StartAt == start ? queue.LastScheduledStart : null,
            LastScheduledStop = queue.Schedule.StopAt == stop ? queue.LastScheduledStop : null,
        };
    }

    /// <summary>Guarda la cola actual; avisa y devuelve false si el formulario no es válido.</summary>
    private bool Save()
    {
        var queue = ReadForm();
        if (queue == null) return false;
        _app.Queues.Save(queue);
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The "saved" prefix is put in front of the current state text and is not shown when
        // saving fails.
        if (Save()) StateText.Text = Tr.T("Guardado · ") + StateText.Text;
    }

    private void StartNow_Click(object sender, RoutedEventArgs e)
    {
        // Starting always saves first, so an invalid form blocks the start.
        if (!Save()) return;
        _app.Queues.Start(_selected);
        UpdateState();
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        // The state is refreshed only after the stop has finished.
        await _app.Queues.StopAsync(_selected);
        UpdateState();
    }

    // Crear colas con nombre es una función Pro.
    private void NewQueue_Click(object sender, RoutedEventArgs e)
    {
        // Users without Pro go on only if `OfferPro` returns true.
        if (!_app.IsPro && !_app.OfferPro(this, Tr.T("Crear colas con nombre"))) return;
        // Numbered by the current count of queues: with two queues, the new one is called "Cola
        // 2".
        var q = _app.Queues.Create(Tr.T("Cola {0}", _app.Queues.Queues.Count));
        _selected = q.Id;
        // `_selected` already holds the new id, so `RefreshList` selects it and loads its form
        // before the name box is focused for renaming.
        RefreshList();
        TabSchedule.IsChecked = true;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private async void DeleteQueue_Click(object sender, RoutedEventArgs e)
    {
        // The main queue can never be deleted from here.
        if (Current is not { } queue || queue.IsMain) return;
        if (!Modal.Confirm(this, Tr.T("¿Eliminar la cola «{0}»?", queue.Name), Tr.T("Sus descargas quedan en la lista, fuera de la cola."), Tr.T("Eliminar"), danger: true)) return;
        await _app.Queues.DeleteAsync(queue.Id);
        // After deletion, the selection goes back to the main queue.
        _selected = DownloadQueue.MainId;
        RefreshList();
    }

    // ---------- archivos de la cola ----------

    private void Up_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int direction)
    {
        // −1 moves the task up and +1 moves it down; with no selection, nothing happens.
        if (ItemsList.SelectedItem is FileItem item) _app.Queues.Move(item.Task, direction);
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is FileItem item) _app.Queues.RemoveFromQueue(item.Task);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Fila de la lista de colas.</summary>
    public sealed record QueueItem(DownloadQueue Queue, bool Running)
    {
        /// <summary>
        /// The running suffix reflects the state captured when the row was built.
        /// </summary>
        public string Name => Queue.Name + (Running ? Tr.T("  (en marcha)") : "");
        public string Icon => Running ? Icons.PlayCircle : Icons.FormatListBulleted;
    }

    /// <summary>Fila de la lista «Archivos en la cola».</summary>
    public sealed record FileItem(DownloadTask Task, string FileName, string Status);
}
