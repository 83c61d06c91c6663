using System.Security.Cryptography;

namespace MeldeRen.Core.Licensing;

/// <summary>
/// Clave pública RSA-2048 embebida, para que verificar una licencia no dependa de un
/// fichero que el usuario pueda tocar. El cliente sólo VERIFICA: la privada no está aquí.
/// SPKI en PEM = lo que escribe <c>ExportSubjectPublicKeyInfoPem</c> y lo que
/// <c>ImportFromPem</c> lee.
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// Claves aceptadas, en orden. Una licencia vale si alguna verifica.
    /// </summary>
    public static IReadOnlyList<string> PublicKeys { get; } =
    [
        PublicKeyPem,
        NextPublicKeyPem,
    ];

    /// <summary>
    /// PEM with "\n" line breaks is what ImportFromPem expects; the text must stay exactly as
    /// exported.
    /// </summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxuygarQh18+s8gDJJcVayo/+HiW4+1rf74HCQB7LgB8G2QfHWT5LlryIrb4eWyuFzGvNiMpELytM425nulXIi/MyLXEiyMjcHvekR5vZjWnWt9bynWaP72mMBY8mynlmoUu0qkx0o+GdEt0VGV3HzJikiIZmiQK1WnRAN1awfXy5ltG9joRO31s/v2oWwkjMX++c71Bu0zEpgKjKQklB2m9VYmz6EDsVLafLchVV7Ut92lNW4utQN8DOHFmAWM312gg5R2NQWr6RCPrN0T4LicYfq0otw4p9OIShY39303bThP58s4exQVBG2sRHU7njVUllx6FeW0EdGTFqiBdG+QIDAQAB\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Segunda clave, para rotar: una licencia vale si alguna de las dos verifica. La vigente
    /// debe seguir verificando lo que ya se emitió. Vacía mientras no haya rotación.
    /// </summary>
    public const string NextPublicKeyPem = "";
}
