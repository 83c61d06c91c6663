using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Licensing;

/// <summary>
/// Restricción opcional que se puede emitir junto con la licencia: la aparea con el
/// hardware de un equipo. Ausente en licencias normales.
/// </summary>
public sealed class LicenseBinding
{
    /// <summary>Huella de hardware (componentes con fuente: tag:hash). Ver HardwareFingerprint.Matches.</summary>
    [JsonPropertyName("hw")] [JsonPropertyOrder(0)] public string[]? Hw { get; set; }
    /// <summary>Mínimo de componentes que deben coincidir (def 2; min 1).</summary>
    [JsonPropertyName("hwMatchMin")] [JsonPropertyOrder(1)] public int HwMatchMin { get; set; } = 2;
}

/// <summary>
/// Contenido del token de licencia.
/// </summary>
/// <remarks>
/// El orden de las propiedades está fijado con <see cref="JsonPropertyOrderAttribute"/>:
/// el payload se serializa a UTF-8 y se FIRMA tal cual, así que serializar con un orden
/// distinto al que se firmó invalidaría toda licencia. Añadir campos solo al final, y
/// subir <see cref="LicenseToken.SchemaVersion"/> si el cambio no fuera compatible.
/// </remarks>
public sealed class LicensePayload
{
    /// <summary>
    /// Kept at 1 to match LicenseToken.SchemaVersion.
    /// </summary>
    [JsonPropertyName("v")][JsonPropertyOrder(0)] public int V { get; set; } = 1;
    /// <summary>Identificador del producto al que pertenece la licencia.</summary>
    [JsonPropertyName("product")][JsonPropertyOrder(1)] public string? Product { get; set; }
    /// <summary>
    /// These strings have no initializer; with the Canonical options a missing field deserializes
    /// as null and is serialized back as null.
    /// </summary>
    [JsonPropertyName("serial")][JsonPropertyOrder(2)] public string Serial { get; set; }
    [JsonPropertyName("name")][JsonPropertyOrder(3)] public string Name { get; set; }
    [JsonPropertyName("email")][JsonPropertyOrder(4)] public string Email { get; set; }
    /// <summary>
    /// Nivel de la licencia, tal cual viene.
    /// </summary>
    [JsonPropertyName("tier")][JsonPropertyOrder(5)] public string Tier { get; set; }
    /// <summary>
    /// Kept as text, not DateTime, so its characters are signed exactly as issued.
    /// </summary>
    [JsonPropertyName("issuedUtc")][JsonPropertyOrder(6)] public string IssuedUtc { get; set; }
    /// <summary>Fecha de caducidad ISO 8601; null = perpetua.</summary>
    [JsonPropertyName("expiryUtc")][JsonPropertyOrder(7)] public string? ExpiryUtc { get; set; }
    /// <summary>Apareo con el hardware. Ausente en licencias normales.</summary>
    [JsonPropertyName("binding")][JsonPropertyOrder(8)] public LicenseBinding? Binding { get; set; }
    /// <summary>Valor aleatorio por licencia.</summary>
    [JsonPropertyName("nonce")][JsonPropertyOrder(9)] public string? Nonce { get; set; }
}

/// <summary>
/// Formato del token de licencia firmado: payload JSON canónico y firma, empaquetados en un
/// texto pegable.
/// </summary>
public static class LicenseToken
{
    /// <summary>Primer renglón del envelope de texto pegable.</summary>
    public const string EnvelopeMagic = "MDLIC1";
    /// <summary>
    /// Version of the payload layout; the envelope's own version lives in EnvelopeMagic.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Identificador de producto para el campo <c>product</c> del payload.
    /// </summary>
    public const string Product = "melderen";

    /// <summary>
    /// Opciones del JSON que se firma. Contrato: UTF-8, sin indentación, con las propiedades
    /// nulas incluidas, en el orden que fijan los <see cref="JsonPropertyOrderAttribute"/>.
    /// Esos bytes son los que cubre la firma.
    /// </summary>
    static readonly JsonSerializerOptions Canonical = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // no escapar "áé" ni "/" en nombres
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Any change to Canonical changes the bytes and breaks every issued signature.
    /// </summary>
    public static string SerializePayload(LicensePayload p)
        => JsonSerializer.Serialize(p, Canonical);

    /// <summary>
    /// A JSON literal "null" gives a null payload and is turned into an exception here.
    /// </summary>
    public static LicensePayload ParsePayload(string json)
        => JsonSerializer.Deserialize<LicensePayload>(json, Canonical)
           ?? throw new JsonException(Tr.T("payload vacío"));

    /// <summary>Los bytes del payload tal como viajan en el envelope.</summary>
    public static byte[] CanonicalBytes(string payloadJson) => Encoding.UTF8.GetBytes(payloadJson);

    /// <summary>Los bytes que se firman: marca de versión + salto + payload.</summary>
    public static byte[] SignedBytes(string payloadJson) =>
        Encoding.UTF8.GetBytes(EnvelopeMagic + "\n" + payloadJson);

    /// <summary>Empaqueta payload y firma en el texto pegable.</summary>
    public static string BuildEnvelope(string payloadJson, byte[] signature) =>
        $"{EnvelopeMagic}\n{Convert.ToBase64String(CanonicalBytes(payloadJson))}\n" +
        $"{Convert.ToBase64String(signature)}\n";

    /// <summary>
    /// Desempaqueta el texto pegable. Solo se acepta con exactamente tres renglones no vacíos,
    /// el primero la marca de versión, y una firma no vacía.
    /// </summary>
    public static bool TryParseEnvelope(string text, out string payloadJson, out byte[] signature)
    {
        // The out values are set first so they are defined on every false return.
        payloadJson = ""; signature = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text)) return false;

        // "\r" is removed so pastes with Windows line endings work; blank lines and surrounding
        // spaces are dropped.
        var lines = text.Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        // Exact comparison: a different magic, a fourth line or a missing signature line is
        // rejected.
        if (lines.Length != 3 || lines[0] != EnvelopeMagic) return false;

        try
        {
            // The payload is decoded but not parsed here; broken JSON only shows up later.
            payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
            signature = Convert.FromBase64String(lines[2]);
        }
        catch (FormatException) { return false; }
        // Decoding "" would give an empty array without throwing, so length is checked.
        return signature.Length > 0;
    }
}
