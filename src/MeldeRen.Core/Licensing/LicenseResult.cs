using System.Globalization;

namespace MeldeRen.Core.Licensing;

/// <summary>
/// Outcome of a license verification, what the engine and the UI branch on.
/// </summary>
/// <param name="Status">Precise cause, incl. tamper-defeat states.</param>
/// <param name="Payload">Decoded payload, or null when unavailable.</param>
/// <param name="Message">Human-readable explanation for the status.</param>
public sealed record LicenseResult(LicenseStatus Status, LicensePayload? Payload, string Message)
{
    /// <summary>
    /// Convenience gate for callers: a Valid key grants Pro features.
    /// </summary>
    public bool IsPro => Status == LicenseStatus.Valid;

    /// <summary>
    /// Expiry instant parsed from the payload, or null for lifetime keys.
    /// </summary>
    public DateTime? Expiry
    {
        get
        {
            // A null Payload and a null ExpiryUtc both give null here, so callers cannot tell a
            // lifetime key from an absent payload.
            var raw = Payload?.ExpiryUtc;
            // An unparseable ExpiryUtc also yields null, so it reads the same as a lifetime key.
            // RoundtripKind keeps a trailing "Z" as DateTimeKind.Utc instead of converting to
            // local time.
            return raw is not null
                && DateTime.TryParse(
                    raw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var parsed)
                    ? parsed
                    : null;
        }
    }

    /// <summary>False when the key is missing, malformed or tampered with.</summary>
    public bool IsAuthentic => Status is not (LicenseStatus.Missing
        or LicenseStatus.Malformed or LicenseStatus.BadSignature or LicenseStatus.BadExecutable);
}
