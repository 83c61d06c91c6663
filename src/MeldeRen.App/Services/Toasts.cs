using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace MeldeRen.App.Services;

/// <summary>
/// Avisos chicos en la esquina inferior derecha del área de trabajo, encima de todo; se apilan y
/// se cierran solos a los pocos segundos. Un clic hace lo que el aviso ofrezca.
/// </summary>
public static class Toasts
{
    /// <summary>
    /// Open is ordered oldest first, and Stack walks it from the end. It is only touched from the
    /// UI thread that shows and closes toasts.
    /// </summary>
    private static readonly List<Window> Open = [];

    public static void Show(ToastKind kind, string title, string? body = null, string? detail = null, Action? onClick = null)
    {
        var (glyph, brush) = kind switch
        {
            ToastKind.Warning => (Icons.Warning, "Brush.Warn"),
            ToastKind.Error => (Icons.Error, "Brush.Err"),
            ToastKind.Info => (Icons.Info, "Brush.Acc"),
            ToastKind.Capture => (Icons.Radar, "Brush.Acc"),
            _ => (Icons.CheckCircle, "Brush.Acc"),
        };
        var icon = new TextBlock { Text = glyph, FontSize = 20, Margin = new Thickness(0, 0, 12, 0) };
        icon.SetResourceReference(FrameworkElement.StyleProperty, "Sym");
        icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        var texts = new StackPanel();
        texts.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var line in new[] { body, detail }.Where(l => !string.IsNullOrEmpty(l)))
        {
            var t = new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            t.SetResourceReference(FrameworkElement.StyleProperty, "Muted");
            texts.Children.Add(t);
        }
        var row = new DockPanel();
        row.Children.Add(icon);
        row.Children.Add(texts);
        var card = new Border
        {
            Child = row, Padding = new Thickness(14, 12, 14, 12), BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(6),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Brush.Surface");
        card.SetResourceReference(Border.BorderBrushProperty, brush);
        card.SetResourceReference(TextElement.ForegroundProperty, "Brush.Text");

        // ShowActivated false keeps the toast from taking focus, and Topmost keeps it above other
        // windows.
        var window = new Window
        {
            Content = card, Width = 340, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.None,
            AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, Topmost = true,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, Cursor = Cursors.Hand,
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        timer.Tick += (_, _) => window.Close();
        window.MouseLeftButtonUp += (_, _) =>
        {
            // The toast closes before onClick runs, so the action starts with the toast already
            // gone.
            window.Close();
            onClick?.Invoke();
        };
        // Both the timer and a click end here. The timer stops so it cannot close an already
        // closed window, and the remaining toasts close the gap.
        window.Closed += (_, _) =>
        {
            timer.Stop();
            Open.Remove(window);
            Stack();
        };
        // Stacking waits for Loaded, because ActualHeight is only real after layout.
        window.Loaded += (_, _) => Stack();
        Open.Add(window);
        window.Show();
        timer.Start();
    }

    /// <summary>El más nuevo abajo; los demás encima, sin salirse del área de trabajo.</summary>
    private static void Stack()
    {
        var area = SystemParameters.WorkArea;
        double bottom = area.Bottom - 12;
        // Newest at the bottom, with 12 px from the edges and 8 px between toasts. For example, a
        // work area bottom of 1040 with heights 90 and 80 gives tops of 938 and 850.
        for (int i = Open.Count - 1; i >= 0; i--)
        {
            var w = Open[i];
            // Before measuring, a height of 80 is assumed so the toast still gets a place.
            var height = double.IsNaN(w.ActualHeight) || w.ActualHeight == 0 ? 80 : w.ActualHeight;
            w.Left = area.Right - w.Width - 12;
            w.Top = bottom - height;
            bottom = w.Top - 8;
        }
    }
}
