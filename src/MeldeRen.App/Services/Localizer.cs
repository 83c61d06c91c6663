using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Services;

/// <summary>
/// El idioma de la interfaz: una tabla por idioma, {código}.json junto al programa.
/// Sin tabla (no se entrega ninguna) queda el español de las claves.
/// </summary>
public static class Localizer
{
    public static void Start(string language)
    {
        var code = Resolve(language);
        Tr.Use(code, Load(code));
    }

    /// <summary>"" o "system": el idioma de la interfaz de Windows.</summary>
    public static string Resolve(string language) =>
        string.IsNullOrWhiteSpace(language) || language == "system"
            ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            : language;

    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        var path = Path.Combine(AppContext.BaseDirectory, code + ".json");
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
                : new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            FileLog.Error($"No se pudo leer el idioma {code}: {ex.Message}");
            return new Dictionary<string, string>();
        }
    }

    /// <summary>Traduce los textos que vienen del XAML de la ventana.</summary>
    public static void Walk(Window window)
    {
        if (Tr.IsSpanish) return;
        if (Tr.TryT(window.Title) is { } title) window.Title = title;
        Visit(window);
    }

    private static void Visit(DependencyObject node)
    {
        switch (node)
        {
            case TextBlock { Text: { } text } tb when Tr.TryT(text) is { } t:
                tb.Text = t;
                break;
            case HeaderedContentControl { Header: string header } hc when Tr.TryT(header) is { } h:
                hc.Header = h;
                break;
            case HeaderedItemsControl { Header: string header } hi when Tr.TryT(header) is { } h:
                hi.Header = h;
                break;
            case ContentControl { Content: string content } cc when Tr.TryT(content) is { } c:
                cc.Content = c;
                break;
        }
        if (node is FrameworkElement { ToolTip: string tip } fe && Tr.TryT(tip) is { } tt) fe.ToolTip = tt;
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Visit(child);
    }
}
