/*
 * Shows the live state of one DownloadTask in a WPF window and lets the user pause, resume,
 * cancel, cap its speed and pick what happens after it completes. The constructor fills the
 * controls from the task and the given AfterCompletion, then starts a timer. On each tick, Refresh
 * takes the task's State and a GetProgress snapshot and rewrites every label, the bar and the
 * segment map. The button handlers act on the task or on App.Current.Downloads, and then call
 * Refresh or close the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using MeldeRen.App.Controls;
using MeldeRen.App.Services;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Dialogs;

/// <summary>
/// Detail window for a download: progress, speed, estimated time remaining and controls. The download itself
/// runs on DownloadManager; this window is only a view that refreshes every 400 ms. It does not close when
/// the download ends: it stays open until the user closes it, so the final state can be seen.
/// </summary>
public partial class ProgressWindow : ZalnenixWindow
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly DownloadTask _task;
    /// <summary>
    /// True while the constructor sets the checkbox and text box, so Limit_Changed ignores the
    /// change events this raises and does not write SpeedLimit back.
    /// </summary>
    private bool _loading = true;

    /// <summary>Post-processing chosen at the moment: read it when the window closes to save it for this download.</summary>
    public AfterCompletion After { get; private set; }

    public ProgressWindow(DownloadTask task, AfterCompletion after)
    {
        InitializeComponent();
        _task = task;
        After = after;

        OpenFileCheck.IsChecked = after.OpenFile;
        OpenFolderCheck.IsChecked = after.OpenFolder;
        if (task.SpeedLimit > 0)
        {
            LimitCheck.IsChecked = true;
            // The task holds bytes and the box shows KB; integer division truncates, so 2,097,152
            // shows as "2048" and 1,500 shows as "1".
            LimitBox.Text = (task.SpeedLimit / 1024).ToString();
        }
        _loading = false;

        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Closing only stops this view's ticks; it does not pause or remove the task.
        Closed += (_, _) => _timer.Stop();
        // Fills the labels at once instead of waiting for the first tick.
        Refresh();
    }

    private void Refresh()
    {
        var s = _task.State;
        var p = _task.GetProgress();
        // Uses the file name once a path exists; before that it falls back to the requested name,
        // then a name taken from the URL, then empty.
        var name = s.FilePath is null
            ? s.Request.FileName ?? FileNames.FromUrl(s.Request.Url) ?? ""
            : System.IO.Path.GetFileName(s.FilePath);
        // An unknown fraction counts as 0; a fraction of 0.425 gives 42.5, which the bar and
        // labels use as a percent.
        double ratio = (p.Fraction ?? 0) * 100;
        bool segmented = p.MediaSegmentsTotal > 0;

        Title = p.Status == DownloadStatus.Downloading && p.Fraction is { } ? $"{ratio:0}% {name}" : name;
        NameText.Text = name;
        UrlText.Text = s.Request.Url.ToString();
        UrlText.ToolTip = UrlText.Text;

        StatusText.Text = p.Status switch
        {
            DownloadStatus.Connecting => Tr.T("Conectando…"),
            DownloadStatus.Downloading => Tr.T("Descargando"),
            DownloadStatus.Paused => Tr.T("En pausa"),
            DownloadStatus.Queued => Tr.T("En cola, esperando un lugar libre"),
            DownloadStatus.Completed => Tr.T("Completo"),
            DownloadStatus.Merging => Tr.T("Uniendo las partes del video…"),
            DownloadStatus.Expired => s.Error ?? Tr.T("El enlace venció: volvé a hacer clic en la página para renovarlo"),
            DownloadStatus.Failed => Tr.T("Error: ") + s.Error,
            _ => p.Status.ToString(),
        };
        // For segmented media the total is only an estimate until the status is Completed.
        SizeText.Text = p.TotalBytes is { } t
            ? segmented && p.Status != DownloadStatus.Completed ? Tr.T("≈ {0} (estimado)", Format.Bytes(t)) : Format.Bytes(t)
            : Tr.T("Desconocido");
        DoneText.Text = !segmented
            ? p.TotalBytes is > 0
                ? $"{Format.Bytes(p.DownloadedBytes)} ({ratio:0.0}%)"
                : Format.Bytes(p.DownloadedBytes)
            : Tr.T("{0} · parte {1} de {2} ({3:0.0}%)", Format.Bytes(p.DownloadedBytes), p.MediaSegmentsDone, p.MediaSegmentsTotal, ratio);
        SpeedText.Text = p.Status == DownloadStatus.Downloading ? Format.Speed(p.BytesPerSecond) : "—";
        EtaText.Text = p.Status == DownloadStatus.Downloading && p.Eta is { } eta ? Format.Duration(eta) : "—";
        // Shows "—" only when the status is Queued or Connecting and the size is still unknown,
        // because range support is not known yet.
        ResumeText.Text = segmented ? Tr.T("Sí (por partes)")
            : p.Status is DownloadStatus.Queued or DownloadStatus.Connecting && p.TotalBytes is null ? "—"
            : s.SupportsRanges ? Tr.T("Sí")
            : Tr.T("No (si se corta, empieza de nuevo)");
        Bar.Value = ratio;
        // The bar spins instead of filling while connecting or merging, or while downloading with
        // no known fraction.
        Bar.IsIndeterminate = p.Status is DownloadStatus.Connecting or DownloadStatus.Merging
                              || (p.Status == DownloadStatus.Downloading && p.Fraction is null);

        Segments.Update(p.Segments, p.MapUnits, p.Status == DownloadStatus.Completed);
        // The server limit note appears only when ranges work and the server's connection limit is
        // above 0 and below this setting.
        int window = App.Current.Settings.MaxConnections;
        ConnectionsText.Text = s.Request.Kind == DownloadKind.TabCapture ? Tr.T("Se copia desde la pestaña del navegador que armó el archivo: dejala abierta hasta que termine.")
            : segmented && s.Request.UseBrowser ? Tr.T("A través del navegador (el servidor solo acepta al navegador): dejá abierta la pestaña del video · {0} de {1} listas", p.MediaSegmentsDone, p.MediaSegmentsTotal)
            : segmented ? Tr.T("{0} partes descargándose a la vez · {1} de {2} listas", p.ActiveConnections, p.MediaSegmentsDone, p.MediaSegmentsTotal)
            : p.Status == DownloadStatus.Downloading ? $"{Tr.T("{0} conexiones activas · {1} partes", p.ActiveConnections, p.Segments.Count)}"
                + (s.SupportsRanges && p.ConnectionLimit > 0 && p.ConnectionLimit < window ? Tr.T(" · el servidor solo permite {0}", p.ConnectionLimit) : "")
            : Tr.T("{0} partes", p.Segments.Count);
        bool running = _task.IsRunning;
        ToggleButton.Content = running ? Tr.T("Detener") : Tr.T("Reanudar");
        // Once the download completes, there is nothing to pause or cancel.
        ToggleButton.IsEnabled = p.Status != DownloadStatus.Completed;
        CancelButton.Visibility = p.Status == DownloadStatus.Completed ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Asks for confirmation, removes the download from the list and closes the window.</summary>
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_task.Status == DownloadStatus.Completed) return;
        // Modal returns the index of the chosen button. Only 1, the danger button, goes on; any
        // other result leaves the download running.
        if (Modal.Show(this, ModalKind.Warning, Tr.T("¿Cancelar esta descarga?"),
                Tr.T("Se detiene, se borra lo descargado hasta ahora y sale de la lista."),
                [
                    new(Tr.T("Seguir descargando"), Modal.ButtonKind.Secondary),
                    new(Tr.T("Cancelar descarga"), Modal.ButtonKind.Danger),
                ], null, null, 420) != 1) return;
        // The buttons are disabled and the timer stopped before the await, so a tick cannot run
        // Refresh and turn the buttons back on while removal runs.
        CancelButton.IsEnabled = ToggleButton.IsEnabled = false;
        _timer.Stop();
        await App.Current.Downloads.RemoveAsync(_task.Id, false);
        Close();
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (_task.IsRunning)
        {
            // Kept disabled during the pause; the Refresh below enables it again unless the status
            // is Completed.
            ToggleButton.IsEnabled = false;
            await _task.PauseAsync();
        }
        else _task.StartAsync();
        Refresh();
    }

    private void Limit_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // An unchecked box, non-numeric text or a value of 0 or less gives 0, which counts as no
        // limit. "512" gives 524,288, and the long multiply keeps large values from overflowing
        // int.
        _task.SpeedLimit = LimitCheck.IsChecked == true && int.TryParse(LimitBox.Text, out int kb) && kb > 0 ? kb * 1024L : 0;
    }

    /// <summary>
    /// Rebuilt from both checkboxes on every change, so After always matches what is ticked now.
    /// </summary>
    private void After_Changed(object sender, RoutedEventArgs e) => After = new AfterCompletion
    {
        OpenFile = OpenFileCheck.IsChecked == true,
        OpenFolder = OpenFolderCheck.IsChecked == true,
    };

    private void Hide_Click(object sender, RoutedEventArgs e) => Close();
}
