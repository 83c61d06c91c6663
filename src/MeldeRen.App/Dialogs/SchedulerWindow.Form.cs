using System.Globalization;

namespace MeldeRen.App.Dialogs;

public partial class SchedulerWindow
{
    /// <summary>Llena el formulario con la cola elegida: lo inverso de ReadForm.</summary>
    private void LoadForm()
    {
        if (Current is not { } queue) return;
        var s = queue.Schedule;
        NameBox.Text = queue.Name;
        // La cola principal no se renombra ni se borra.
        NameBox.IsReadOnly = queue.IsMain;
        DeleteButton.IsEnabled = !queue.IsMain;
        SchedSwitch.IsChecked = s.StartEnabled;
        StartTimeBox.Text = s.StartAt.ToString("HH:mm", CultureInfo.InvariantCulture);
        StopTimeBox.Text = s.StopEnabled ? s.StopAt.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
        OnceRadio.IsChecked = s.OnceOn is not null;
        DaysRadio.IsChecked = s.OnceOn is null && s.Days.Count > 0;
        EveryDayRadio.IsChecked = s.OnceOn is null && s.Days.Count == 0;
        foreach (var (day, box) in _days) box.IsChecked = s.Days.Contains(day);
        OnceDateBox.Text = (s.OnceOn ?? DateOnly.FromDateTime(DateTime.Today)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        FinishBox.SelectedIndex = (int)queue.WhenFinished;
        LaunchCheck.IsChecked = s.StartOnAppLaunch;
        _maxActive = Math.Max(1, queue.MaxActive);
        _retries = queue.Retries;
        UpdateSteppers();
        UpdateSchedEnabled();
        RefreshItems();
    }
}
