using System.Linq;
using MeldeRen.Core.Localization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MeldeRen.App.Dialogs;
using MeldeRen.Core.Download;
using Forms = System.Windows.Forms;

namespace MeldeRen.App.Services;

public sealed partial class TrayIcon : IDisposable
{
    private readonly App _app;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _limiter, _capture;
    private readonly System.Windows.Threading.DispatcherTimer _clickTimer;
    private readonly System.Windows.Threading.DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromSeconds(2) };

    public TrayIcon(App app)
    {
        _app = app;

        var menu = new ContextMenuStrip
        {
            ShowImageMargin = false, Padding = new Forms.Padding(4),
            Font = new Font("Segoe UI", 9.5f)
        };
        menu.Items.Add(Item(Tr.T("Abrir MeldeRen"), app.ShowMainWindow, bold: true));
        menu.Items.Add(Item(Tr.T("Centro de actividad"), ActivityWindow.Toggle));

        // Menú breve: solo lo más frecuente. Lo demás —comportamiento, rendimiento, red, pistas,
        // conversión, integración y el cierre— está en el Centro de control.
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item(Tr.T("Nueva descarga…"), () => app.Flow.AskForUrl(null)));
        // The task is discarded, so the menu closes without waiting for every download to pause.
        menu.Items.Add(Item(Tr.T("Pausar todo"), () => { _ = app.Downloads.PauseAllAsync(); }));
        // The setting is read when clicked, so each click flips the value that is current at that
        // moment.
        _limiter = Item(Tr.T("Límite de velocidad"), () =>
            app.UpdateSettings(app.Settings with { SpeedLimitEnabled = !app.Settings.SpeedLimitEnabled }));
        menu.Items.Add(_limiter);
        _capture = Item(Tr.T("Captura del navegador"), () =>
            app.UpdateSettings(app.Settings with { CaptureEnabled = !app.Settings.CaptureEnabled }));
        menu.Items.Add(_capture);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item(Tr.T("Centro de control"), () => ControlCenterWindow.Open(null)));
        menu.Items.Add(Item(Tr.T("Salir"), () => app.RequestQuit()));

        // Al abrir se actualizan las marcas, el renderer con el tema vigente y el color del texto
        // (si no, conservaría el que quedó en el primer despliegue, con el tema de entonces).
        menu.Opening += (_, _) =>
        {
            // Settings can change elsewhere, so the check marks are refreshed on every opening.
            _limiter.Checked = app.Settings.SpeedLimitEnabled;
            _capture.Checked = app.Settings.CaptureEnabled;
            menu.Renderer = new Renderer(ThemeManager.IsDark);
            var ink = ThemeManager.IsDark ? Color.FromArgb(233, 241, 237) : Color.FromArgb(15, 26, 21);
            // Separators are included too. They take the same colour, which the renderer may
            // ignore.
            foreach (ToolStripItem item in menu.Items) item.ForeColor = ink;
        };

        var exe = Environment.ProcessPath!;
        _icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(exe),
            Text = "MeldeRen",
            ContextMenuStrip = menu,
            Visible = true
        };

        // El clic simple alterna el Centro de actividad, pero en Windows un doble clic dispara
        // antes dos clics simples: se espera el tiempo que la propia configuración de Windows
        // considera doble clic, y si aparece el segundo el temporizador se anula. Así el simple
        // y el doble clic no se pisan.
        _clickTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime)
        };
        _clickTimer.Tick += (_, _) => { _clickTimer.Stop(); ActivityWindow.Toggle(); };
        _icon.MouseClick += (_, e) =>
        {
            // Only left clicks arm the timer. A right click opens the menu without toggling
            // anything.
            if (e.Button == MouseButtons.Left) _clickTimer.Start();
        };
        _icon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // Stopping the timer here discards the single click that Windows sent before the
            // double click.
            _clickTimer.Stop();
            app.ShowMainWindow();
        };

        // The tooltip is refreshed every 2 s, so the speed shown can lag by up to that long.
        _timer.Tick += (_, _) => UpdateTooltip();
        _timer.Start();
    }

    private static ToolStripMenuItem Item(string text, Action onClick, bool bold = false)
    {
        var item = new ToolStripMenuItem(text) { Padding = new Forms.Padding(6, 5, 6, 5) };
        if (bold) item.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>El tooltip del tray tiene 63 caracteres de límite y muestra el estado vivo.</summary>
    private void UpdateTooltip()
    {
        // ToList takes a snapshot, so count and speed come from the same set of tasks.
        var active = _app.Downloads.Tasks.Where(t => t.Status == DownloadStatus.Downloading).ToList();
        var text = active.Count == 0
            ? "MeldeRen"
            : Tr.T("MeldeRen · {0} descargando · {1}", active.Count, Format.Speed(active.Sum(t => t.GetProgress().BytesPerSecond)));
        // Example: a 70-character text keeps its first 63, which may cut the speed in half.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    public void Dispose()
    {
        // The timer is stopped first so no Tick touches the icon after it is disposed. Hiding it
        // before Dispose removes it from the notification area straight away.
        _timer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>
    /// Los menús del tray no siguen al tema: se pintan con un ToolStripProfessionalRenderer
    /// a la medida, que dibuja además la marca de las opciones activas.
    /// </summary>
    private sealed partial class Renderer : ToolStripProfessionalRenderer
    {
        private readonly bool _dark;

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // This is the image rectangle inset by 2 px on each side: a 16×16 area gives a 12×12
            // box. The three points form the tick, with its low vertex 3 px above the bottom.
            var r = new Rectangle(e.ImageRectangle.X + 2, e.ImageRectangle.Y + 2,
                e.ImageRectangle.Width - 4, e.ImageRectangle.Height - 4);
            using var pen = new Pen(_dark ? Color.FromArgb(43, 212, 106) : Color.FromArgb(21, 128, 61), 2f);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(pen, new[]
            {
                new Point(r.Left + 2, r.Top + r.Height / 2),
                new Point(r.Left + r.Width / 2 - 1, r.Bottom - 3),
                new Point(r.Right - 2, r.Top + 3)
            });
        }
    }

    /// <summary>
    /// Every override maps to one of three tones per theme. Raised is the background, Hover the
    /// selected item, and Line the borders and separators.
    /// </summary>
    private sealed class Colors : ProfessionalColorTable
    {
        private readonly bool _dark;
        public Colors(bool dark) => _dark = dark;

        private Color Raised => _dark ? Color.FromArgb(26, 38, 33) : Color.FromArgb(234, 240, 236);
        private Color Hover => _dark ? Color.FromArgb(30, 44, 38) : Color.FromArgb(229, 236, 232);
        private Color Line => _dark ? Color.FromArgb(43, 60, 53) : Color.FromArgb(204, 215, 209);

        public override Color ToolStripDropDownBackground => Raised;
        public override Color ImageMarginGradientBegin => Raised;
        public override Color ImageMarginGradientMiddle => Raised;
        public override Color ImageMarginGradientEnd => Raised;
        public override Color MenuBorder => Line;
        /// <summary>
        /// The border equals the fill, so a selected item shows as a flat block with no outline.
        /// </summary>
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color SeparatorDark => Line;
        /// <summary>
        /// SeparatorLight uses the background colour, so each separator shows as a single line.
        /// </summary>
        public override Color SeparatorLight => Raised;
        public override Color CheckBackground => Raised;
        public override Color CheckSelectedBackground => Hover;
        public override Color CheckPressedBackground => Hover;
    }
}
