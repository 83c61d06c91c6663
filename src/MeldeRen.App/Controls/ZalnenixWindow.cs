/*
 * Builds a WPF window with a custom title bar. WindowChrome defines a caption strip of
 * CaptionHeight and turns off the system caption buttons, so the template's PART_Min, PART_Max and
 * PART_Close buttons handle minimize, maximize/restore and close. Every template part is looked up
 * by name, and a missing part is skipped, so margin, icon and scale updates do nothing until
 * OnApplyTemplate has run. ContentScale starts from ThemeManager.ContentScale and follows its
 * Changed event until the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using MeldeRen.App.Services;

namespace MeldeRen.App.Controls;

/// <summary>
/// Ventana con el estilo de MeldeRen: barra de título propia (WindowChrome), botones de
/// ventana y escala del contenido.
/// </summary>
public class ZalnenixWindow : Window
{
    /// <summary>
    /// No change callback is registered, so the window itself never reacts to TitleContent; it only
    /// holds the value for the style to use.
    /// </summary>
    public static readonly DependencyProperty TitleContentProperty =
        DependencyProperty.Register(nameof(TitleContent), typeof(object), typeof(ZalnenixWindow));

    public object? TitleContent
    {
        get => GetValue(TitleContentProperty);
        set => SetValue(TitleContentProperty, value);
    }

    /// <summary>
    /// The default caption is 40 units. WindowChrome copies this value when it is built rather than
    /// binding to it, so OnChromeChanged rebuilds the chrome on each change.
    /// </summary>
    public static readonly DependencyProperty CaptionHeightProperty =
        DependencyProperty.Register(nameof(CaptionHeight), typeof(double), typeof(ZalnenixWindow),
            new PropertyMetadata(40.0, OnChromeChanged));

    public double CaptionHeight
    {
        get => (double)GetValue(CaptionHeightProperty);
        set => SetValue(CaptionHeightProperty, value);
    }

    public static readonly DependencyProperty ShowMinimizeProperty =
        DependencyProperty.Register(nameof(ShowMinimize), typeof(bool), typeof(ZalnenixWindow),
            new PropertyMetadata(true));

    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    public static readonly DependencyProperty ShowMaximizeProperty =
        DependencyProperty.Register(nameof(ShowMaximize), typeof(bool), typeof(ZalnenixWindow),
            new PropertyMetadata(true));

    public bool ShowMaximize
    {
        get => (bool)GetValue(ShowMaximizeProperty);
        set => SetValue(ShowMaximizeProperty, value);
    }

    public static readonly DependencyProperty TitleBarBorderProperty =
        DependencyProperty.Register(nameof(TitleBarBorder), typeof(bool), typeof(ZalnenixWindow),
            new PropertyMetadata(true));

    /// <summary>Línea y sombra bajo la barra.</summary>
    public bool TitleBarBorder
    {
        get => (bool)GetValue(TitleBarBorderProperty);
        set => SetValue(TitleBarBorderProperty, value);
    }

    /// <summary>Escala de la ventana entera (barra y contenido), por la preferencia Mostrar. 1 = normal.</summary>
    public static readonly DependencyProperty ContentScaleProperty =
        DependencyProperty.Register(nameof(ContentScale), typeof(double), typeof(ZalnenixWindow),
            new PropertyMetadata(1.0, (d, _) => ((ZalnenixWindow)d).ApplyScale()));

    public double ContentScale
    {
        get => (double)GetValue(ContentScaleProperty);
        set => SetValue(ContentScaleProperty, value);
    }

    public ZalnenixWindow()
    {
        // The style is a dynamic resource reference, so a resource keyed "ZalnenixWindow" is
        // picked up, and replacing that resource restyles the window. The PART_ elements this
        // class looks for come from that style's template.
        SetResourceReference(StyleProperty, "ZalnenixWindow");
        UseLayoutRounding = true;
        ApplyChrome();
        StateChanged += (_, _) => UpdateMaximizedMargin(); // al cambiar de estado
        SourceInitialized += (_, _) => UpdateMaximizedMargin(); // al crearse el identificador (DPI)

        // Escala por la preferencia Mostrar, seguida en vivo.
        ContentScale = ThemeManager.ContentScale;
        Loaded += (_, _) => Localizer.Walk(this); // traduce los textos del XAML al idioma vigente
        ContentRendered += (_, _) => // si abre al frente, que de verdad lo sea
        {
            if (ShowActivated)
                Services.Foreground.Bring(this);
        };
        // ThemeManager.Changed is a static event and keeps a reference to this window. The Closed
        // handler removes that reference, so closed windows stop following the scale.
        ThemeManager.Changed += OnThemeChanged;
        Closed += (_, _) => ThemeManager.Changed -= OnThemeChanged;
    }

    private void OnThemeChanged() => ContentScale = ThemeManager.ContentScale;

    private static void OnChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ZalnenixWindow)d).ApplyChrome();

    /// <summary>
    /// ResizeMode is inherited from Window, so its changes are caught here rather than through
    /// metadata. ApplyChrome then adds or drops the resize border.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ResizeModeProperty)
            ApplyChrome();
    }

    private void ApplyChrome()
    {
        // Only CanResize and CanResizeWithGrip get a 6-unit resize border. NoResize and
        // CanMinimize get none.
        var resizable = ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = CaptionHeight,
            ResizeBorderThickness = resizable ? new Thickness(6) : new Thickness(0),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });
    }

    /// <summary>Al maximizar compensa el borde que Windows deja fuera de la pantalla.</summary>
    private void UpdateMaximizedMargin()
    {
        // While PART_Root does not exist yet, nothing changes. OnApplyTemplate calls this method
        // again once the parts exist.
        if (GetTemplateChild("PART_Root") is not Border border)
            return;
        if (WindowState == WindowState.Maximized)
        {
            // For example, a resize border of 4 and a padded border of 4 give a margin of 8 on
            // each side. The 1-unit frame border is also dropped while maximized.
            var extra = SystemParameters.WindowResizeBorderThickness;
            var pad = PaddedBorder();
            border.Margin = new Thickness(extra.Left + pad, extra.Top + pad, extra.Right + pad, extra.Bottom + pad);
            border.BorderThickness = new Thickness(0);
        }
        else
        {
            border.Margin = new Thickness(0);
            border.BorderThickness = new Thickness(1);
        }

        // The maximize button's glyph tracks the state: one icon while maximized, the other
        // otherwise.
        if (GetTemplateChild("PART_MaxIcon") is TextBlock icon)
            icon.Text = WindowState == WindowState.Maximized ? Icons.FilterNone : Icons.CropSquare;
    }

    /// <summary>
    /// Relleno extra del borde de la ventana (SM_CXPADDEDBORDER), en unidades
    /// independientes del DPI.
    /// </summary>
    private double PaddedBorder()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // The metric is in device pixels, and dividing it by DpiScaleX converts it to units. At
        // 150% scaling (1.5), 6 pixels become 4 units. The horizontal scale is used for all four
        // sides.
        return GetSystemMetrics(92) / dpi.DpiScaleX; // SM_CXPADDEDBORDER
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Maximize toggles between Maximized and Normal. Margin and scale are synced again afterwards,
    /// because earlier calls found no parts and changed nothing.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Min") is Button min)
            min.Click += (_, _) => WindowState = WindowState.Minimized;
        if (GetTemplateChild("PART_Max") is Button max)
            max.Click += (_, _) => WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
        if (GetTemplateChild("PART_Close") is Button close)
            close.Click += (_, _) => Close();
        UpdateMaximizedMargin();
        ApplyScale();
    }

    private void ApplyScale()
    {
        // A value within 0.001 of 1 gets Identity, so no scaling happens. Any other value scales
        // uniformly, so 1.25 enlarges by 25%. LayoutTransform makes layout measure at the scaled
        // size.
        if (GetTemplateChild("PART_Content") is FrameworkElement fe)
            fe.LayoutTransform = Math.Abs(ContentScale - 1) < 0.001
                ? System.Windows.Media.Transform.Identity
                : new System.Windows.Media.ScaleTransform(ContentScale, ContentScale);
    }

    /// <summary>Identificador de la ventana.</summary>
    protected nint Handle => new System.Windows.Interop.WindowInteropHelper(this).Handle;
}
