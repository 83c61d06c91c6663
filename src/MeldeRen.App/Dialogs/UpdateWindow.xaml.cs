/*
 * Offers an update, downloads the installer to a temp folder, launches it and quits the app. _busy
 * marks a download in progress, so closing the window cancels _cts.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Update;
using MeldeRen.App.Services;

namespace MeldeRen.App.Dialogs;

/// <summary>Oferta de actualización: descarga con barra y, al terminar, se reinstala sola.</summary>
public partial class UpdateWindow : Controls.ZalnenixWindow
{
    private readonly UpdateOffer _offer;
    private readonly CancellationTokenSource _cts = new();
    private bool _busy;

    public UpdateWindow(UpdateOffer offer)
    {
        InitializeComponent();
        _offer = offer;

        // ToString(3) keeps three parts, e.g. 2.1.0.
        HeadText.Text = Tr.T("Hay una versión nueva: MeldeRen {0}", offer.Version.ToString(3));
        // Bytes are divided by 1,048,576. For example, 16,252,928 bytes shows as 15.5 MB.
        SubText.Text = Tr.T("Tenés la {0}. La actualización pesa {1:0.#} MB; las descargas en curso se pausan y siguen después.", App.Version, offer.File.Size / 1_048_576.0);
        NotesBox.Text = offer.Notes ?? "";
        // Empty or whitespace notes hide both the title and the box.
        NotesTitle.Visibility = NotesBox.Visibility = string.IsNullOrWhiteSpace(offer.Notes)
            ? Visibility.Collapsed : Visibility.Visible;

        // Cancelling makes the pending download throw OperationCanceledException, which
        // Install_Click ignores.
        Closing += (_, e) =>
        {
            if (_busy) _cts.Cancel();
        };
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        _busy = true;
        InstallButton.IsEnabled = false;
        LaterButton.Content = Tr.T("Cancelar");
        Bar.Visibility = ProgressText.Visibility = Visibility.Visible;
        ProgressText.Text = Tr.T("Descargando…");

        var progress = new Progress<double>(p =>
        {
            Bar.Value = p;
            // P0 shows a fraction of 0.37 as 37 percent.
            ProgressText.Text = Tr.T("Descargando… {0:P0}", p);
        });

        try
        {
            var temp = Path.Combine(Path.GetTempPath(), "MeldeRen-update");
            var installer = await Updater.DownloadAsync(_offer, temp, progress, _cts.Token);

            ProgressText.Text = Tr.T("Instalando: MeldeRen se cierra y vuelve a abrir solo.");
            Updater.LaunchInstaller(installer);
            App.Current.Quit();
        }
        catch (OperationCanceledException) { /* cancelado */ }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException)
        {
            _busy = false;
            Modal.Error(this, Tr.T("No se pudo actualizar"), Tr.T("Revisá tu conexión a Internet e intentá nuevamente."), ex.Message);
            InstallButton.IsEnabled = true;
            LaterButton.Content = Tr.T("Más tarde");
            Bar.Visibility = ProgressText.Visibility = Visibility.Collapsed;
        }
    }
}
