using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldeRen.App.Controls;

/// <summary>Ayudas chicas para controles armados en código.</summary>
public static class Ui
{
    /// <summary>Pone el glifo (fuente de iconos) como contenido del botón.</summary>
    public static void SetIcon(Button button, string glyph)
    {
        var icon = new TextBlock { Text = glyph, FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(FrameworkElement.StyleProperty, "Sym");
        button.Content = icon;
    }

    /// <summary>Texto tenue dentro de la caja mientras está vacía.</summary>
    public static void SetPlaceholder(this TextBox box, string text)
    {
        var hint = new VisualBrush
        {
            Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center,
            Visual = new TextBlock { Text = text, Margin = new Thickness(4, 0, 0, 0), Opacity = 0.55, FontStyle = FontStyles.Italic },
        };
        var normal = box.Background;
        void Update() => box.Background = box.Text.Length == 0 ? hint : normal;
        box.TextChanged += (_, _) => Update();
        Update();
    }
}
