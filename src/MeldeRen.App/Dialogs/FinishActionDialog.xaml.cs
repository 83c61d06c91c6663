/*
 * Shows a 60-second countdown after a queue finishes, ticking once per second and running the
 * queue's finish action at zero or when the user presses the now button. The _done flag makes the
 * action run at most once, and cancelling sets it before closing. Closing the window, by any
 * route, stops the timer.
 */
using System.Windows;
using System.Windows.Threading;
using MeldeRen.App.Controls;
using MeldeRen.Core.Queue;
using MeldeRen.Core.Localization;
using MeldeRen.App.Services;

namespace MeldeRen.App.Dialogs;

/// <summary>
/// La cuenta regresiva antes de apagar/suspender/hibernar: el usuario la ve y puede
/// cancelar. Al vencer se ejecuta la acción; cancelada o cerrada con la X, no pasa nada.
/// </summary>
public partial class FinishActionDialog : ZalnenixWindow
{
    private const int Seconds = 60;
    private readonly QueueFinishAction _action;
    private readonly App _app;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Seconds left; the bar shows elapsed time, so after 15 ticks _left is 45 and Bar.Value is 15.
    /// </summary>
    private int _left = Seconds;
    private bool _done;

    public FinishActionDialog(App app, DownloadQueue queue)
    {
        InitializeComponent();
        _app = app;
        _action = queue.WhenFinished;
        string what = PowerActions.Describe(_action);
        HeadText.Text = Tr.T("La cola «{0}» terminó.", queue.Name);
        // Capitalizes the first letter of the action description for the button label.
        NowButton.Content = (char.ToUpper(what[0])) + what[1..] + Tr.T(" ahora");
        UpdateText();
        _timer.Tick += (_, _) => { _left--; UpdateText(); if (_left <= 0) Execute(); };
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    private void UpdateText()
    {
        CountText.Text = Tr.T("En {0} segundos se va a {1}. Tocá Cancelar si querés seguir usando la PC.",
                              _left, PowerActions.Describe(_action));
        Bar.Value = Seconds - _left;
    }

    private void Execute()
    {
        // A tick and the now button can both get here; the flag keeps the action from running
        // twice.
        if (_done) return;
        _done = true;
        _timer.Stop();
        Close();
        PowerActions.Run(_action, _app);
    }

    private void Now_Click(object sender, RoutedEventArgs e) => Execute();
    private void Cancel_Click(object sender, RoutedEventArgs e) { _done = true; Close(); }
}
