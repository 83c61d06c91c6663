/*
 * Checks a pasted license in a fixed order and returns at the first failure. The order is: blank
 * text, a bad envelope, a signature no key accepts, an unreadable payload, a wrong product or
 * schema version, an expiry in the past, then a hardware binding that does not match. Callers may
 * pass their own hardware values, current time and PEM keys; otherwise the built-in defaults
 * apply.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Licensing;

/// <summary>Comprueba una licencia pegada: envelope, firma RSA, producto, caducidad y equipo.</summary>
public static class LicenseVerifier
{
    public static LicenseResult Verify(string? text, string[]? hardware = null, DateTime? nowUtc = null,
        IReadOnlyList<string>? publicKeysPem = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new(LicenseStatus.Missing, null, Tr.T("No hay licencia: MeldeRen funciona en su edición gratuita."));
        if (!LicenseToken.TryParseEnvelope(text, out var payloadJson, out var signature))
            return new(LicenseStatus.Malformed, null, Tr.T("El texto no es una licencia de MeldeRen completa."));

        var signed = LicenseToken.SignedBytes(payloadJson);
        bool verified = false;
        // Any one key that verifies the signature is enough. A blank key is skipped, and a key
        // that fails to import or verify is passed over.
        foreach (var pem in publicKeysPem ?? LicenseKeys.PublicKeys)
        {
            if (string.IsNullOrWhiteSpace(pem)) continue;
            using var rsa = RSA.Create();
            try
            {
                rsa.ImportFromPem(pem);
                if (rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    verified = true;
                    break;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException) { }
        }
        // The signature is checked over bytes derived from the raw payload JSON, before that JSON
        // is parsed.
        if (!verified)
            return new(LicenseStatus.BadSignature, null, Tr.T("La firma de la licencia no es válida."));

        LicensePayload payload;
        try { payload = LicenseToken.ParsePayload(payloadJson); }
        catch (JsonException)
        {
            return new(LicenseStatus.Malformed, null, Tr.T("El contenido de la licencia no se puede leer."));
        }
        if (payload.Product != LicenseToken.Product || payload.V != LicenseToken.SchemaVersion)
            return new(LicenseStatus.Malformed, payload, Tr.T("La licencia no es de esta versión de MeldeRen."));

        var result = new LicenseResult(LicenseStatus.Valid, payload, Tr.T("Licencia Pro activa."));
        // Expiry is compared in UTC and the test is strict, so a license expiring exactly at
        // nowUtc is still valid. An expired license reports Expired even if it also belongs to
        // another machine.
        if (result.Expiry is { } expiry && expiry.ToUniversalTime() < (nowUtc ?? DateTime.UtcNow))
            return result with { Status = LicenseStatus.Expired, Message = Tr.T("La licencia venció el {0:d}.", expiry) };
        // Only a binding with a non-empty Hw list is checked against the hardware values.
        if (payload.Binding is { Hw: { Length: > 0 } hw } binding
            && !HardwareFingerprint.Matches(hw, binding.HwMatchMin, hardware))
            return result with { Status = LicenseStatus.WrongMachine, Message = Tr.T("La licencia es de otro equipo.") };
        return result;
    }
}
