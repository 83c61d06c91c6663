using System.IO;
using System.Windows;
using System.Windows.Controls;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Dialogs;

/// <summary>Términos y Condiciones de MeldeRen: se muestran la primera vez y desde Ayuda.</summary>
public partial class TermsWindow : Controls.ZalnenixWindow
{
    /// <summary>Versión del texto: al subirla, se vuelven a aceptar.</summary>
    public const int Version = 1;

    /// <param name="ask">True = ventana de aceptación obligatoria; False = solo lectura.</param>
    private TermsWindow(bool ask)
    {
        InitializeComponent();
        TermsText.Text = Load();
        // Ask mode keeps the XAML defaults: Accept stays disabled until the box is checked, and
        // Close, as cancel, makes the dialog return false.
        if (ask)
            return;
        IntroText.Visibility = Visibility.Collapsed;
        AcceptCheck.Visibility = Visibility.Collapsed;
        AcceptButton.Visibility = Visibility.Collapsed;
        // Read-only mode has nothing to accept, so Close becomes the default button and Enter
        // closes.
        CloseButton.Content = Tr.T("Cerrar");
        CloseButton.IsDefault = true;
    }

    /// <summary>Muestra los términos pidiendo aceptarlos (a la espera). True si los aceptó.</summary>
    public static bool Ask() => new TermsWindow(true).ShowDialog() == true;

    /// <summary>Muestra solo lectura (desde Ayuda).</summary>
    public static void Show(Window? owner)
    {
        var w = new TermsWindow(false);
        // A hidden or null owner is ignored, and the XAML's CenterScreen stays in effect.
        if (owner is { IsVisible: true })
        {
            w.Owner = owner;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        w.ShowDialog();
    }

    /// <summary>Texto completo, en el idioma vigente.</summary>
    private static string Load()
    {
        var uri = new Uri($"pack://application:,,,/Terms/terms.{Tr.Language}.txt");
        // With no text for the current language (GetResourceStream throws IOException for a missing
        // resource), the Spanish file is used; the null-forgiving operator assumes it is always embedded.
        System.Windows.Resources.StreamResourceInfo? info;
        try { info = Application.GetResourceStream(uri); } catch (IOException) { info = null; }
        using var stream = (info
            ?? Application.GetResourceStream(new Uri("pack://application:,,,/Terms/terms.es.txt"))!).Stream;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private void AcceptCheck_Click(object sender, RoutedEventArgs e)
    {
        // Unchecking disables Accept again.
        AcceptButton.IsEnabled = AcceptCheck.IsChecked == true;
    }

    /// <summary>
    /// DialogResult closes the modal dialog and makes Ask return true; any other way of closing
    /// returns false.
    /// </summary>
    private void Accept_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
