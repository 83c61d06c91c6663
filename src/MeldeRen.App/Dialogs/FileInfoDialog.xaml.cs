using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MeldeRen.App.Controls;
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;
using MeldeRen.Core.Media;
using MeldeRen.Core.Queue;
using MeldeRen.Core.Localization;
using MeldeRen.App.Services;
using Format = MeldeRen.App.Format;

namespace MeldeRen.App.Dialogs;

/// <summary>
/// Paso intermedio: muestra qué se va a descargar y dónde, antes de que arranque.
/// </summary>
public partial class FileInfoDialog : ZalnenixWindow
{
    private static readonly string AutoNamePlaceholder = Tr.T("(título del video)");

    private readonly App _app;
    private readonly DownloadRequest _request;
    private bool _userEditedPath;     // a partir de ahí no se pisa lo que el usuario escribió
    private bool _settingPath;        // SetName anda moviendo la caja sola
    private readonly string? _autoName;    // el placeholder de un video: hay que cambiarlo por el título real cuando yt-dlp lo diga
    private readonly string? _fixedFolder; // si viene una carpeta fija, la regla de categorías no la reemplaza
    private long? _size;
    private bool _categoryChosen;     // elegir la categoría a mano manda por sobre la regla del archivo

    public DownloadRequest Result { get; private set; } = null!;
    public bool StartNow { get; private set; }
    /// <summary>
    /// With no queue selected, a deferred download goes to the main queue.
    /// </summary>
    public Guid LaterQueue => (QueueBox.SelectedItem as DownloadQueue)?.Id ?? DownloadQueue.MainId;

    /// <summary>Se cancela al cerrar la ventana.</summary>
    private readonly CancellationTokenSource _probeCts = new();

    public FileInfoDialog(App app, DownloadRequest request, long? knownSize, string? fixedFolder = null)
    {
        InitializeComponent();
        _app = app;
        _request = request;
        _fixedFolder = fixedFolder;
        _size = knownSize ?? request.KnownSize;

        UrlBox.Text = request.Url.ToString();
        QueueBox.ItemsSource = app.Queues.Queues;
        QueueBox.SelectedIndex = 0;
        // "General" is always the first entry and is not a configured category: Finish stores it
        // as no category, and choosing it by hand uses the default download folder.
        CategoryBox.ItemsSource = new[] { "General" }.Concat(app.Settings.Categories.Select(c => c.Name)).ToList();

        // El nombre de arranque: el que vino con el pedido, o el de la URL.
        var name = request.FileName ?? FileNames.FromUrl(request.Url) ?? "descarga";
        // Un video por su página: el título recién va a saberse cuando yt-dlp
        // resuelva, así que el nombre queda como placeholder.
        if (request.Kind == DownloadKind.Video)
        {
            string wantedExt = request.Format == "audio" ? ".mp3" : ".mp4";
            // The placeholder is used only when the request carried no name. Finish compares the
            // final name against it, so an unchanged placeholder leaves the name for yt-dlp to
            // fill in.
            _autoName = request.FileName == null ? AutoNamePlaceholder + wantedExt : null;
            // A name given without an extension gets the extension of the chosen format, e.g.
            // "clip" with audio becomes "clip.mp3".
            name = _autoName ?? (Path.HasExtension(name) ? name : name + wantedExt);
        }
        // Una lista HLS queda como video: el nombre y la regla van con la extensión final, no .m3u8.
        else if (request.Kind == DownloadKind.Hls) name = Path.ChangeExtension(name, ".mp4");
        SetName(FileNames.Sanitize(name));

        // Si ya se sabía el tamaño, se muestra de entrada.
        if (knownSize is > 0) SizeText.Text = Format.Bytes(knownSize.Value);
        // Videos, listas de partes y archivos armados no se consultan al servidor;
        // lo demás pregunta el tamaño al cargar la ventana.
        if (request.Kind == DownloadKind.Video)
            SizeText.Text = Tr.T("Se descarga con yt-dlp: el tamaño se conoce al empezar") +
                (request.Format is "1080" or "720" ? Tr.T(" · hasta {0}p", request.Format!)
                 : request.Format == "audio" ? Tr.T(" · solo audio")
                 : Tr.T(" · mejor calidad"));
        else if (request.Kind == DownloadKind.VideoList)
            SizeText.Text = (knownSize is > 0 ? "≈ " + Format.Bytes(knownSize.Value) + " · " : "") +
                Tr.T("video por partes (HLS), se une al terminar") +
                (Ffmpeg.IsAvailable ? "" : Tr.T(" · sin ffmpeg se guarda como .ts"));
        else if (request.Kind == DownloadKind.Assembled)
            SizeText.Text = (knownSize is >= 0 ? Format.Bytes(knownSize.Value) + " · " : "") +
                Tr.T("archivo armado por la página: se copia desde la pestaña");
        else
            Loaded += async (_, _) => await ProbeAsync(knownSize);
        // Cancelling the probe on close stops a late reply from writing into a closed window.
        Closed += (_, _) => _probeCts.Cancel();
    }

    /// <summary>Cambia el nombre y vuelve a correr las reglas: la carpeta, la categoría
    /// y el cartel del motivo se actualizan solos.</summary>
    private void SetName(string name)
    {
        var match = FolderRules.Route(_app.Settings, FolderUi.Facts(_request, name, _size),
                                      _app.IsPro);
        // Raised before touching either box so the two change handlers treat these edits as
        // automatic. Otherwise _categoryChosen and _userEditedPath would be set, and the probe
        // could no longer re-route.
        _settingPath = true;
        CategoryBox.SelectedItem = match.Category?.Name ?? "General";
        // A fixed folder replaces only the rule's folder. The category and reason still come from
        // the rule.
        PathBox.Text = Path.Combine(_fixedFolder ?? match.Folder, name);
        _settingPath = false;
        ReasonText.Text = match.Category == null
            ? Tr.T("Ninguna carpeta la toma: va a Descargas")
            : Tr.T("Regla: {0}", match.Reason);
        ReasonText.ToolTip = ReasonText.Text;  // puede venir largo
        UpdateSummary();
    }

    private async Task ProbeAsync(long? knownSize)
    {
        try
        {
            var info = await _app.Downloads.Client.ProbeAsync(_request, _probeCts.Token);
            // Without a length from the server, the size known before probing is kept.
            long? size = info.Length ?? knownSize;
            _size = size;
            // _size is updated either way, so a category picked later is routed with the real
            // size. The path is only rebuilt while the user has not touched the path or the
            // category.
            if (!_userEditedPath && !_categoryChosen)
                SetName(_request.FileName ?? info.FileName);
            SizeText.Text = (size is > 0 ? Format.Bytes(size.Value) : Tr.T("Tamaño desconocido"))
                + (info.SupportsRanges ? Tr.T(" · se puede pausar y reanudar")
                                       : Tr.T(" · el servidor no permite reanudar"));
        }
        catch (OperationCanceledException) { /* la ventana se cerró antes de tiempo: no se muestra nada */ }
        catch (Exception ex)
        {
            // No impide descargar: avisa y el tamaño se calcula sobre la marcha.
            if (knownSize is not > 0)
                SizeText.Text = Tr.T("No se pudo consultar el tamaño: ") + ErrorText.Describe(ex);
        }
    }

    private void UpdateSummary()
    {
        var name = Path.GetFileName(PathBox.Text);
        NameText.Text = name;
        var (glyph, color) = DownloadRow.KindOf(name);
        TypeGlyph.Text = glyph;
        TypeGlyph.Foreground = ThemeManager.Frozen(color);
        TypeTile.Background = ThemeManager.Tint(color, 0.16);
    }

    // ─── elegir categoría o carpeta a mano: ganan a la regla del archivo ───

    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also ignores a cleared selection.
        if (_settingPath || CategoryBox.SelectedItem is not string category) return;
        _categoryChosen = true;
        var name = Path.GetFileName(PathBox.Text);
        var cat = _app.Settings.Categories.FirstOrDefault(c => c.Name == category);
        var folder = cat != null
            ? FolderRules.FolderFor(_app.Settings, cat, FolderUi.Facts(_request, name, _size), _app.IsPro)
            : _app.Settings.DownloadFolder;
        _settingPath = true;
        PathBox.Text = Path.Combine(folder, name);
        _settingPath = false;
        ReasonText.Text = Tr.T("Elegida a mano");
        ReasonText.ToolTip = null;
    }

    private void PathBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Automatic changes still refresh the name and icon.
        if (!_settingPath) _userEditedPath = true;   // lo escribió el usuario: la regla queda afuera
        UpdateSummary();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dir = Path.GetDirectoryName(PathBox.Text);
        var dialog = new SaveFileDialog
        {
            FileName = Path.GetFileName(PathBox.Text),
            InitialDirectory = Directory.Exists(dir) ? dir : _app.Settings.DownloadFolder,
            OverwritePrompt = false,
            Filter = Tr.T("Todos los archivos|*.*"),
        };
        if (dialog.ShowDialog(this) == true)
        {
            PathBox.Text = dialog.FileName;
            _userEditedPath = true;
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e) => Finish(startNow: true);
    private void Later_Click(object sender, RoutedEventArgs e) => Finish(startNow: false);

    private void Finish(bool startNow)
    {
        var path = PathBox.Text.Trim();
        var name = Path.GetFileName(path);
        var folder = Path.GetDirectoryName(path);
        // Relative paths are rejected, as are paths ending in a separator, which have no file
        // name.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(path))
        {
            Modal.Warning(this, Tr.T("Revisá dónde se guarda"), Tr.T("Elegí una carpeta y un nombre de archivo válidos."));
            return;
        }
        // The preference is saved only when the dialog is confirmed, never on cancel.
        if (DontAskCheck.IsChecked == true)
            _app.UpdateSettings(_app.Settings with { ShowFileInfoDialog = false });

        // Si el nombre sigue siendo el placeholder del video, no se fija ningún nombre.
        string? fixedName = _autoName != null && name == _autoName ? null : FileNames.Sanitize(name);
        string? chosen = CategoryBox.SelectedItem as string;
        Result = _request with
        {
            Directory = folder, FileName = fixedName,
            Category = chosen is null or "General" ? null : chosen,
        };
        StartNow = startNow;
        DialogResult = true;
    }
}
