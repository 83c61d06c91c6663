using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MeldeRen.App.Controls;
using MeldeRen.App.Services;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Queue;


namespace MeldeRen.App.Dialogs;

/// <summary>Crear un lote de enlaces: por patrón `archivo[01-99].ext` o una lista pegada.</summary>
public partial class BatchDialog : ZalnenixWindow
{
    private IReadOnlyList<Uri> _urls = [];

    /// <summary>Los enlaces a descargar, ya con autenticación si se pidió.</summary>
    public IReadOnlyList<DownloadRequest> Result { get; private set; } = [];
    /// <summary>true si se eligió iniciar de inmediato; false, dejarlos en pausa.</summary>
    public bool StartNow { get; private set; }

    public BatchDialog()
    {
        InitializeComponent();
        // Si el portapapeles trae una lista de URLs, se abre con eso ya puesto.
        if (Clipboard.ContainsText() && BatchPattern.ParseUrlList(Clipboard.GetText()) is { Count: > 1 } urls)
        {
            ListBox.Text = string.Join(Environment.NewLine, urls);
            NavList.IsChecked = true;
        }
        Loaded += (_, _) => Update();
    }

    private void Input_Changed(object sender, RoutedEventArgs e) => Update();

    private void AuthCheck_Click(object sender, RoutedEventArgs e) =>
        AuthGrid.Visibility = AuthCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    // El PasswordBox no hace binding: se refleja en un Tag para la marca del placeholder.
    private void Password_Changed(object sender, RoutedEventArgs e) =>
        PasswordBox.Tag = PasswordBox.Password.Length > 0 ? "HasText" : null;

    private void Update()
    {
        // Input_Changed also fires while InitializeComponent builds the window (for the
        // pre-checked radios and the preset "1" and "10"), before every named control exists. The
        // Loaded handler runs the first real update.
        if (!IsLoaded) return;
        var list = NavList.IsChecked == true;
        PatternPanel.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
        ListPanel.Visibility = list ? Visibility.Visible : Visibility.Collapsed;

        string? error = null;
        try
        {
            _urls = list ? BatchPattern.ParseUrlList(ListBox.Text) : ExpandPattern();
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            _urls = [];
            // Only ArgumentException text is shown as is. Parse and overflow failures from the
            // Desde/Hasta boxes get a generic hint.
            error = ex is ArgumentException a ? a.Message : Tr.T("Revisá los valores de «Desde» y «Hasta».");
        }
        // Digits only applies to numeric ranges.
        WidthPanel.IsEnabled = NumbersRadio.IsChecked == true;
        StartButton.IsEnabled = _urls.Count > 0;
        CountText.Text = error
            ?? (_urls.Count == 1 ? Tr.T("Vista previa (1 archivo)") : Tr.T("Vista previa ({0} archivos)", _urls.Count));
        // More than six links show the first five, "…" and the last. For example, 99 links show
        // 1–5, …, 99, which is seven lines.
        var preview = _urls.Count > 6
            ? _urls.Take(5).Select(u => u.ToString()).Append("…").Append(_urls[^1].ToString()).ToList()
            : _urls.Select(u => u.ToString()).ToList();
        PreviewList.ItemsSource = error is null ? preview : [Tr.T("Revisá el patrón y el rango.")];
    }

    private IReadOnlyList<Uri> ExpandPattern()
    {
        var pattern = PatternBox.Text.Trim();
        var urls = NumbersRadio.IsChecked == true
            ? BatchPattern.ExpandNumbers(pattern, int.Parse(FromBox.Text), int.Parse(ToBox.Text), int.Parse(WidthBox.Text))
            : BatchPattern.ExpandLetters(pattern, Single(FromBox.Text), Single(ToBox.Text));
        // An invalid resulting address throws UriFormatException, a FormatException, which Update
        // catches.
        return urls.Select(u => new Uri(u)).ToList();
    }

    private static char Single(string text)
    {
        var t = text.Trim();
        // This message reaches CountText unchanged.
        return t.Length == 1 ? t[0] : throw new ArgumentException(Tr.T("En «Desde» y «Hasta» va una sola letra."));
    }

    private void Start_Click(object sender, RoutedEventArgs e) => Finish(startNow: true);
    private void Later_Click(object sender, RoutedEventArgs e) => Finish(startNow: false);

    private void Finish(bool startNow)
    {
        // Needed because "Agregar en pausa" is never disabled, unlike StartButton.
        if (_urls.Count == 0) return;
        var headers = new Dictionary<string, string>();
        // The header is sent only when a user name is given. An empty password is allowed.
        if (AuthCheck.IsChecked == true && UserBox.Text.Length > 0)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{UserBox.Text}:{PasswordBox.Password}"));
            // Un solo "Authorization: Basic ..." para todo el lote.
            headers["Authorization"] = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials).ToString();
        }
        var folder = App.Current.Settings.DownloadFolder;
        Result = _urls.Select(u => new DownloadRequest { Url = u, Directory = folder, Headers = headers }).ToList();
        StartNow = startNow;
        DialogResult = true;
    }
}

/// <summary>
/// Aviso de descarga completada. Solo avisa — los botones son Abrir, Abrir carpeta y Cerrar. Se
/// puede apagar con la casilla.
/// </summary>
public partial class CompleteDialog : ZalnenixWindow
{
    private readonly string _path;

    public CompleteDialog(DownloadTask task)
    {
        InitializeComponent();
        DownloadState ds = task.State;
        _path = ds.FilePath;
        NameText.Text = Path.GetFileName(_path);
        // El peso, y enseguida el tiempo que llevó (termina − creación); si el tiempo no se
        // registró, no aparece aparte.
        var took = ds.CompletedAt is { } end ? end - ds.CreatedAt : (TimeSpan?)null;
        DetailText.Text = (ds.TotalBytes is { } bytes ? Format.Bytes(bytes) : "") +
                          (took > TimeSpan.Zero ? Tr.T(" · descargado en {0}", Format.Duration(took.Value)) : "");
        PathBox.Text = _path;
        // A note replaces the whole size and duration line.
        if (ds.Note is { } note) DetailText.Text = note;
        // Topmost from the XAML makes the notice appear above other windows. Dropping it after the
        // first render keeps it from staying there.
        ContentRendered += (_, _) => Topmost = false;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        DownloadFlow.Open(_path);
        Close();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        DownloadFlow.ShowInFolder(_path);
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Solo se apaga; volver a activarlo queda en los Ajustes.
        if (DontShowCheck.IsChecked == true)
            App.Current.UpdateSettings(App.Current.Settings with { ShowCompleteDialog = false });
        base.OnClosed(e);
    }
}

/// <summary>
/// Datos para crear o editar una cola. Con <see cref="Id"/> se edita una cola existente.
/// </summary>
public sealed record QueueDraft
{
    /// <summary>La cola que se edita, o null si es nueva.</summary>
    public Guid? Id { get; init; }
    public string Name { get; init; } = "";
    public bool IsMain { get; init; }
    public int MaxActive { get; init; } = 1;
    public int Retries { get; init; } = 3;

    public bool Sched { get; init; }
    public string Start { get; init; } = "23:00";
    /// <summary>Fin del rango del modo diario, vacío si no hay.</summary>
    public string End { get; init; } = "";
    public string Mode { get; init; } = "daily";
    /// <summary>
    /// Seven flags, the first five on.
    /// </summary>
    public IReadOnlyList<bool> Days { get; init; } = [true, true, true, true, true, false, false];
    public string Date { get; init; } = DateTime.Today.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    public QueueFinishAction Action { get; init; }
    public bool Notify { get; init; } = true;
    public bool Sound { get; init; }
    public bool Clear { get; init; }
    public bool StartOnLaunch { get; init; }
}
