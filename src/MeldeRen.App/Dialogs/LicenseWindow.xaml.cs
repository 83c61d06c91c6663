/*
 * Shows this machine's hardware code and the local license state, and lets the user copy the code,
 * activate a license from a file or pasted text, or remove the stored license. The constructor
 * renders `_app.License` through `Show`. The file and paste handlers both pass their text to
 * `Activate`. `Activate` imports the text through `LicenseStore`, reloads the app license when the
 * result is authentic, re-renders, and reports through the `Message` status line. Removal deletes
 * the stored license, reloads it and re-renders. The `_copied` timer is shared between the copy
 * handler and its `Tick` reset.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldeRen.App.Controls;
using MeldeRen.Core.Licensing;
using MeldeRen.Core.Localization;
using Microsoft.Win32;

namespace MeldeRen.App.Dialogs;

/// <summary>
/// Window for reviewing and activating the local desktop license.
/// </summary>
public partial class LicenseWindow : ZalnenixWindow
{
    /// <summary>
    /// Currently running application settings and license state.
    /// </summary>
    private readonly App _app;

    /// <summary>
    /// Timer that briefly marks the copy action as successful.
    /// </summary>
    private readonly DispatcherTimer _copied;

    /// <summary>
    /// Initializes the license window.
    /// </summary>
    public LicenseWindow()
    {
        _app = App.Current;
        _copied = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        InitializeComponent();

        // The title is set only here, so it keeps the edition from when the window opened even
        // after `Activate` or `Remove_Click` change the license.
        Title = _app.IsPro ? Tr.T("Licencia de MeldeRen Pro") : Tr.T("Licencia de MeldeRen");
        CodeBox.Text = HardwareFingerprint.MachineCode();

        // The handler stops the timer first so it fires once per copy. Clearing the local
        // `Foreground` value lets the button's styled brush apply again.
        _copied.Tick += (_, _) =>
        {
            _copied.Stop();
            Ui.SetIcon(CopyButton, Icons.ContentCopy);
            CopyButton.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        };

        Show(_app.License);
    }

    /// <summary>
    /// Owner window used to center this dialog.
    /// </summary>
    public static void Open(Window? owner)
    {
        // An owner is used only while it is visible. Otherwise the dialog centers on the screen.
        // `ShowDialog` blocks until the window closes.
        var window = new LicenseWindow();

        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();
    }

    /// <summary>
    /// Renders the current local license state.
    /// </summary>
    private void Show(LicenseResult r)
    {
        // There are three display states: Pro, `Unlicensed`, and anything else, which is treated
        // as invalid. For example, a non-Pro result whose status is not `Unlicensed` shows
        // "Licencia no válida" with `r.Message` as the status text.
        var unlicensed = r.Status == LicenseStatus.Unlicensed;

        EditionText.Text = r.IsPro ? "MeldeRen Pro" : "MeldeRen Free";
        PillText.Text = r.IsPro
            ? Tr.T("Licencia perpetua")
            : unlicensed ? Tr.T("Sin licencia") : Tr.T("Licencia no válida");
        StatusText.Text = r.IsPro
            ? Tr.T("Activada en este equipo.")
            : unlicensed
                ? Tr.T("No hay una licencia activada en este equipo.")
                : r.Message;

        // `SetResourceReference` binds the brushes by resource key rather than copying them, so
        // later changes to those resources still reach these elements.
        var tone = r.IsPro ? "Brush.Acc" : "Brush.Warn";
        StatusRing.SetResourceReference(Border.BorderBrushProperty, tone);
        StatusIcon.SetResourceReference(TextBlock.ForegroundProperty, tone);
        StatusIcon.Text = r.IsPro ? Icons.Check : Icons.PriorityHigh;
        Pill.SetResourceReference(Border.BackgroundProperty, r.IsPro ? "Brush.AccSoft" : "Brush.WarnSoft");
        PillText.SetResourceReference(TextBlock.ForegroundProperty, tone);

        // The owner and serial lines appear only for an authentic result with a payload. With a
        // blank name the owner text is just the email. Otherwise it reads "Name (Email)".
        var authentic = r.Payload is not null && r.IsAuthentic;
        OwnerText.Text = authentic
            ? Tr.T("A nombre de {0}", string.IsNullOrWhiteSpace(r.Payload!.Name) ? r.Payload.Email : $"{r.Payload.Name} ({r.Payload.Email})")
            : "";
        SerialText.Text = authentic ? Tr.T("Serie {0}", r.Payload!.Serial) : "";
        OwnerText.Visibility = SerialText.Visibility = authentic ? Visibility.Visible : Visibility.Collapsed;

        FreePanel.Visibility = r.IsPro ? Visibility.Collapsed : Visibility.Visible;
        // The remove button is hidden only when there is no license, so an invalid stored license
        // can still be removed.
        RemoveButton.Visibility = unlicensed ? Visibility.Collapsed : Visibility.Visible;

        ActivateButton.Content = r.IsPro ? Tr.T("Cambiar licencia") : Tr.T("Activar licencia");
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(CodeBox.Text);

            // Swap to a check mark and accent color briefly so the copy is unmistakable,
            // then settle back to the neutral copy mark after a short beat.
            Ui.SetIcon(CopyButton, Icons.Check);
            CopyButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Brush.Acc");
            // Stopping before starting restarts the 1.5-second countdown, so repeated clicks keep
            // the check mark up until 1.5 seconds after the last click.
            _copied.Stop();
            _copied.Start();
        }
        catch (COMException)
        {
            // Clipboard is busy or unavailable; the machine code is selectable as a fallback.
            CodeBox.SelectAll();
            CodeBox.Focus();
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Tr.T("Elegí la licencia"),
            Filter = Tr.T("Licencia de MeldeRen (*.dat)|*.dat|Todos los archivos|*.*")
        };

        // `ShowDialog` returns a nullable bool. Cancelling or closing the dialog gives a value
        // other than true.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        string text;

        try
        {
            // Only IO and access errors are reported in the status line. Other exceptions
            // propagate.
            text = File.ReadAllText(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message(Tr.T("No se pudo leer el archivo: {0}", ex.Message), "Brush.Err");
            return;
        }

        Activate(text);
    }

    private void PasteCode_Click(object sender, RoutedEventArgs e)
    {
        var box = new System.Windows.Controls.TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
            Style = (System.Windows.Style)FindResource("MonoBox"),
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        Ui.SetPlaceholder(box, Tr.T("Pegá aquí tu código de licencia (empieza con MDLIC1)…"));

        // `Modal.Show` returns the index of the pressed button, and index 1 is "Activar licencia".
        if (Modal.Show(this, ModalKind.None, Tr.T("Pegar el código de licencia"), null,
            [new Modal.ModalButton(Tr.T("Cancelar"), Modal.ButtonKind.Secondary),
             new Modal.ModalButton(Tr.T("Activar licencia"), Modal.ButtonKind.Primary)],
            fields: box) != 1)
        {
            return;
        }

        // Whitespace-only input is rejected here, before `LicenseStore.Import` sees it.
        if (string.IsNullOrWhiteSpace(box.Text))
        {
            Message(Tr.T("Pegá el código de licencia o abrí un archivo license.dat."), "Brush.Err");
            return;
        }

        Activate(box.Text);
    }

    private void Activate(string text)
    {
        LicenseResult r;
        // Only IO and access failures are caught here, and the message presents them as a save
        // failure of a valid license.
        try { r = LicenseStore.Import(text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message(Tr.T("La licencia es válida pero no se pudo guardar: {0}", ex.Message), "Brush.Err");
            return;
        }

        // An authentic import reloads the app license and renders the app's state. A rejected
        // import renders the rejected result itself.
        if (r.IsAuthentic) _app.ReloadLicense();
        Show(r.IsAuthentic ? _app.License : r);

        // A Pro result reports success. A rejection while the app is still Pro appends a note that
        // the current license stays active. Any other case shows just `r.Message`.
        if (r.IsPro)
        {
            Message(Tr.T("Licencia válida. MeldeRen Pro quedó activado en este equipo."), "Brush.Acc");
        }
        else if (_app.IsPro)
        {
            Message(r.Message + " " + Tr.T("Tu licencia actual sigue activa."), "Brush.Err");
        }
        else
        {
            Message(r.Message, "Brush.Err");
        }
    }

    /// <summary>Shows the dialog's own status line (bad license, save error…).</summary>
    private void Message(string text, string brush)
    {
        // The status line stays visible until `Remove_Click` collapses it.
        MessageText.Text = text;
        MessageText.SetResourceReference(TextBlock.ForegroundProperty, brush);
        MessageText.Visibility = Visibility.Visible;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!Modal.Confirm(this,
                Tr.T("¿Quitar la licencia de este equipo?"),
                Tr.T("MeldeRen Pro volverá a la versión gratuita. Podrás activarla de nuevo con tu código."),
                Tr.T("Quitar licencia"), danger: true))
        {
            return;
        }

        // The order matters: deleting before reloading makes `_app.License` reflect the removal
        // before it is rendered. The stale status line is then hidden.
        LicenseStore.Delete();
        _app.ReloadLicense();
        Show(_app.License);
        MessageText.Visibility = Visibility.Collapsed;
    }
}
