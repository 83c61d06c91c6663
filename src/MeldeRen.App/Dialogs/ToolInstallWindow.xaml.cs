/*
 * Downloads one optional tool through ToolService.InstallAsync, reporting progress in a bar and
 * status line. The constructor chooses texts for the tool and probes for an existing copy with
 * Find. Install_Click and Cancel_Click share two pieces of state: _cts and
 * InstallButton.IsEnabled. A disabled button with an uncancelled token means a download is
 * running. Run's result comes from IsAvailable after the dialog closes, not from DialogResult.
 */
using System.Windows;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Media;
using MeldeRen.App.Services;

namespace MeldeRen.App.Dialogs;

/// <summary>Descarga e instalación de una herramienta opcional (ffmpeg, yt-dlp).</summary>
public partial class ToolInstallWindow : Controls.ZalnenixWindow
{
    private readonly Tool _tool;
    /// <summary>
    /// Stays null until the first click on Install. Each attempt creates a new source.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ToolInstallWindow(Tool tool)
    {
        InitializeComponent();
        _tool = tool;

        // Every Tool value other than Ffmpeg gets the yt-dlp texts.
        if (tool == Tool.Ffmpeg)
        {
            Title = Tr.T("Instalar ffmpeg");
            HeadText.Text = Tr.T("ffmpeg une el audio y el video de los streams y los guarda como .mp4");
            BodyText.Text = Tr.T("Se descarga una sola vez (unos 110 MB, desde gyan.dev, el sitio que recomienda ffmpeg.org para Windows) ") +
                Tr.T("y se guarda en la carpeta de MeldeRen. Solo se usa para unir: no recodifica, así que tarda segundos.");
        }
        else
        {
            Title = Tr.T("Instalar yt-dlp");
            HeadText.Text = Tr.T("yt-dlp descarga de YouTube y de más de 1000 sitios cuyos reproductores esconden el video");
            BodyText.Text = Tr.T("Es un programa libre y de código abierto (unos 18 MB, desde su página oficial en GitHub). ") +
                Tr.T("Los sitios cambian seguido: si alguno deja de funcionar, volvé a instalarlo para tener la última versión.");
        }

        var found = tool == Tool.Ffmpeg ? Ffmpeg.Find() : YtDlp.Find();
        StatusText.Text = found is not null ? Tr.T("Ya está instalado: {0}", found) : Tr.T("No está instalado.");
        InstallButton.Content = found is not null ? Tr.T("Descargar la última versión") : Tr.T("Descargar e instalar");
    }

    /// <summary>Muestra la ventana; true si la herramienta queda lista.</summary>
    public static bool Run(Tool tool, Window? owner)
    {
        var win = new ToolInstallWindow(tool) { Owner = owner };
        if (owner is null) win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
        // A tool that was already installed counts as ready even if the user just closes the
        // dialog.
        return tool == Tool.Ffmpeg ? Ffmpeg.IsAvailable : YtDlp.IsAvailable;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        _cts = new CancellationTokenSource();

        // Progress is created on the UI thread, so reports run there. A null fraction makes the
        // bar indeterminate. A fraction of 0.42 sets the bar to 42.
        var progress = new Progress<(double? fraction, string name)>(p =>
        {
            Bar.IsIndeterminate = p.fraction is null;
            if (p.fraction is { } f)
                Bar.Value = f * 100;
            StatusText.Text = p.name;
        });

        try
        {
            await ToolService.InstallAsync(_tool, progress, _cts.Token);
            StatusText.Text = Tr.T("Listo.");
            // DialogResult can only be set while the dialog is shown, and setting it closes the
            // dialog. The IsVisible check skips it if the window was closed meanwhile.
            if (IsVisible)
                DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // The button stays disabled and the token is cancelled, so the next Cancel click
            // closes the window.
            StatusText.Text = Tr.T("Cancelado.");
        }
        catch (Exception ex)
        {
            // The button is enabled again so the user can retry with a new token source.
            StatusText.Text = Tr.T("No se pudo instalar: ") + ErrorText.Describe(ex);
            InstallButton.IsEnabled = true;
        }
        finally
        {
            Bar.IsIndeterminate = false;
        }
    }

    /// <summary>
    /// During a download (button disabled, token not cancelled), this cancels. Otherwise it closes,
    /// which covers before, after, failed or already cancelled.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Mientras se baja, Cancelar; al terminar (o cancelado), cerrar.
        if (_cts is { IsCancellationRequested: false } && !InstallButton.IsEnabled)
            _cts.Cancel();
        else
            Close();
    }
}
