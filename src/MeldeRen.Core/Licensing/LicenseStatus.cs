namespace MeldeRen.Core.Licensing;

/// <summary>Estado de la licencia; «sin licencia» tiene tres nombres, uno por versión.</summary>
public enum LicenseStatus
{
    Missing,
    Valid,
    Malformed,
    BadSignature,
    BadExecutable,
    Expired,
    WrongMachine,
    Free = Missing,
    Unlicensed = Missing,
}
