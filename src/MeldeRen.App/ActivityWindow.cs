using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldeRen.App.Controls;
using MeldeRen.App.Services;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;

namespace MeldeRen.App;

/// <summary>«Centro de actividad»: lo que pasó en la sesión y lo que está bajando ahora.</summary>
public sealed class ActivityWindow : ZalnenixWindow
{
    private static ActivityWindow? _instance;

    private readonly App _app = App.Current;
    private readonly ListBox _log = new() { BorderThickness = new Thickness(0) };
    private readonly StackPanel _running = new() { Margin = new Thickness(12, 8, 12, 8) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>Clic en la bandeja: la muestra o la esconde.</summary>
    public static void Toggle()
    {
        _instance ??= new ActivityWindow();
        if (_instance.IsVisible) _instance.Hide();
        else
        {
            _instance.Show();
            Services.Foreground.Bring(_instance);
        }
    }

    private ActivityWindow()
    {
        Title = Tr.T("Centro de actividad");
        Width = 460;
        Height = 520;
        ShowMaximize = false;
        var area = SystemParameters.WorkArea;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = area.Right - Width - 12;
        Top = area.Bottom - Height - 12;

        var title = new TextBlock { Text = Tr.T("Descargando ahora"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 10, 12, 0) };
        var history = new TextBlock { Text = Tr.T("Lo último"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 6, 12, 4) };
        var body = new DockPanel();
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(_running, Dock.Top);
        DockPanel.SetDock(history, Dock.Top);
        body.Children.Add(title);
        body.Children.Add(_running);
        body.Children.Add(history);
        body.Children.Add(_log);
        Content = body;

        foreach (var entry in _app.Log.Entries) AddEntry(entry);
        _app.Log.Added += OnAdded;
        _timer.Tick += (_, _) => RefreshRunning();
        _timer.Start();
        RefreshRunning();
        // Cerrar la esconde: sigue juntando lo que pasa para la próxima vez.
        Closing += (_, e) =>
        {
            if (_app.IsExiting) return;
            e.Cancel = true;
            Hide();
        };
    }

    private void OnAdded(TaskLog.Entry entry) => Dispatcher.InvokeAsync(() => AddEntry(entry));

    private void AddEntry(TaskLog.Entry entry)
    {
        var text = new TextBlock { Text = $"{entry.Time:HH:mm:ss}  {entry.Text}", TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, entry.Tone switch
        {
            LogTone.Ok => "Brush.Acc",
            LogTone.Warn => "Brush.Warn",
            LogTone.Error => "Brush.Err",
            LogTone.Muted => "Brush.Muted",
            _ => "Brush.Text",
        });
        _log.Items.Insert(0, text);
        if (_log.Items.Count > 300) _log.Items.RemoveAt(_log.Items.Count - 1);
    }

    private void RefreshRunning()
    {
        _running.Children.Clear();
        var running = _app.Downloads.Tasks.Where(t => t.IsRunning).ToList();
        if (running.Count == 0)
        {
            var none = new TextBlock { Text = Tr.T("Nada por ahora.") };
            none.SetResourceReference(StyleProperty, "Muted");
            _running.Children.Add(none);
            return;
        }
        foreach (var task in running)
        {
            var p = task.GetProgress();
            var name = Path.GetFileName(task.State.FilePath) ?? task.State.Request.FileName ?? task.State.Request.Url.Host;
            var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var speed = new TextBlock { Text = Format.Speed(p.BytesPerSecond), Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(speed, Dock.Right);
            line.Children.Add(speed);
            line.Children.Add(new TextBlock
            {
                Text = p.Fraction is { } f ? $"{name} · {f * 100:0}%" : name,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            _running.Children.Add(line);
        }
    }
}
