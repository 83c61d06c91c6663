using System.Globalization;
using System.Text.Json;

namespace MeldeRen.Core.Localization;

/// <summary>
/// Traducción de la interfaz.
/// </summary>
/// <remarks>
/// La clave es la cadena en español tal como aparece en el código. Así, si no hay traducción
/// (o no se ha cargado ninguna), <see cref="T(string)"/> devuelve la propia clave y la interfaz
/// sigue funcionando sin un solo registro.
/// </remarks>
public static class Tr
{
    /// <summary>
    /// Starts empty, so before Use is called every non-Spanish lookup falls back to the key.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _table
        = new Dictionary<string, string>();

    /// <summary>Código de idioma activo, p. ej. "es" o "en-US".</summary>
    public static string Language { get; private set; } = "es";
    /// <summary>
    /// Exact match: "es-ES" does not count as Spanish and goes through the table.
    /// </summary>
    public static bool IsSpanish => Language == "es";

    /// <summary>Activa un idioma y su tabla de cadenas.</summary>
    public static void Use(string language, IReadOnlyDictionary<string, string> table)
    {
        // Two separate writes: a thread reading between them may briefly see the new language with
        // the old table.
        Language = language;
        _table = table;
    }

    /// <summary>Devuelve la cadena en curso; sin traducción, la propia clave española.</summary>
    public static string T(string spanish)
        => IsSpanish ? spanish
            : _table.TryGetValue(spanish, out var s) && s.Length > 0 ? s : spanish;

    /// <summary>Con argumentos estilo <c>string.Format</c>: "Ver {0} registros".</summary>
    public static string T(string spanish, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(spanish), args);

    /// <summary>
    /// La traducción si hay, o null. Para textos que no son del programa: en español ni
    /// siquiera se busca.
    /// </summary>
    public static string? TryT(string text) =>
        IsSpanish ? null : (_table.TryGetValue(text, out var t) && t.Length > 0 ? t : null);
}
