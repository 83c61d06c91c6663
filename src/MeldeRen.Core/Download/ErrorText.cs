/*
 * Turns exceptions raised while downloading and saving files into localized, user-facing messages,
 * and decides whether a failure is worth retrying. Describe, IsPermanentDiskProblem and
 * IsTransient all share the same private HResult checks, so disk-full and file-in-use cases are
 * recognised the same way by each. Describe only picks a message. IsPermanentDiskProblem and
 * IsTransient only classify, with IsTransient deferring to IsPermanentDiskProblem for
 * IOExceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Download;

// Convierte las excepciones técnicas (network / IO) en mensajes legibles.
public static class ErrorText
{
    /// <summary>
    /// Arms are tried top to bottom, so order decides the message. A socket inner exception wins
    /// over an HTTP status, and PathTooLongException is caught before the general IOException arms.
    /// For example, an HttpRequestException carrying status 503 yields "HTTP 503". An IOException
    /// with HResult 0x80070070 yields the disk-space message. Unmatched exceptions fall back to
    /// their own Message.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        // Nuestra propia lógica (política por host): ya va explicada en mensaje.
        DownloadException or ThrottledException => ex.Message,
        TimeoutException or OperationCanceledException =>
            Tr.T("El servidor no responde (se agotó el tiempo de espera)."),
        HttpRequestException http when http.InnerException is SocketException se => se.SocketErrorCode switch
        {
            SocketError.HostNotFound or SocketError.NoData =>
                Tr.T("No se encontró el servidor. Revisá la dirección o la conexión a internet."),
            SocketError.ConnectionRefused =>
                Tr.T("El servidor rechazó la conexión."),
            SocketError.TimedOut =>
                Tr.T("El servidor no responde (se agotó el tiempo de espera)."),
            SocketError.NetworkDown or SocketError.NetworkUnreachable =>
                Tr.T("No hay conexión a internet."),
            _ => Tr.T("No se pudo conectar con el servidor ({0}).", se.SocketErrorCode),
        },
        HttpRequestException http when http.StatusCode is { } status =>
            Tr.T("El servidor respondió con un error (HTTP {0}).", (int)status),
        HttpRequestException =>
            Tr.T("No se pudo conectar con el servidor."),
        UnauthorizedAccessException =>
            Tr.T("No hay permiso para escribir en la carpeta de destino."),
        PathTooLongException =>
            Tr.T("La ruta del archivo es demasiado larga para Windows: elegí una carpeta más corta o un nombre más corto."),

        IOException io when IsDiskFull(io) =>
            Tr.T("No hay espacio suficiente en el disco."),
        IOException io when IsFileInUse(io) =>
            Tr.T("Otro programa tiene abierto el archivo (puede ser el antivirus)."),
        // HttpIOException hereda de IOException pero es congestión de red, no falla del disco.
        IOException io when IsLocalDisk(io)
            => Tr.T("Error del disco al guardar el archivo: {0}", io.Message),
        IOException => Tr.T("Se cortó la conexión con el servidor."),

        _ => ex.Message,
    };

    // win32 112 ERROR_DISK_FULL / 39 ERROR_HANDLE_DISK_FULL; ambos como HRESULT firmado.
    static bool IsDiskFull(IOException io)
        => io.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027);

    // win32 33 ERROR_LOCK_VIOLATION / 32 ERROR_SHARING_VIOLATION.
    static bool IsFileInUse(IOException io)
        => io.HResult is unchecked((int)0x80070021) or unchecked((int)0x80070020);

    /// <summary>
    /// Masking keeps the upper 16 bits, so any Win32 failure code passes except the two network
    /// ones excluded below. For example, 0x80070040 masks to 0x80070000 but is then rejected, so
    /// Describe reports a dropped connection instead of a disk error. An IOException whose HResult
    /// is not a Win32 code also fails here.
    /// </summary>
    static bool IsLocalDisk(IOException io)
        => io is not HttpIOException
        && io.InnerException is not SocketException
        // win32 FACILITY_WIN32, salvo 64 ERROR_NETNAME_DELETED y 121 ERROR_SEM_TIMEOUT
        && (unchecked((uint)io.HResult) & 0xFFFF0000) is 0x80070000
        && io.HResult
            is not unchecked((int)0x80070040)
            and not unchecked((int)0x80070079);

    // Errores permanentes en el disco de DESTINO: reintentar la misma ruta no sirve.
    public static bool IsPermanentDiskProblem(Exception ex)
        => ex is PathTooLongException
            or UnauthorizedAccessException
            or DirectoryNotFoundException
            or DriveNotFoundException
            || (ex is IOException io && IsDiskFull(io));

    /// <summary>
    /// Reports whether retrying can help. HTTP errors without a status (connection failures) or
    /// with status 500 and above are retried. For example, 502 is retried but 404 is not.
    /// Cancellation is retried only when the caller's token is not cancelled. Any other
    /// IOException, including file-in-use, counts as transient. Unknown exception types are never
    /// retried.
    /// </summary>
    public static bool IsTransient(Exception ex, CancellationToken ct) => ex switch
    {
        ThrottledException => true,
        TimeoutException => true,
        HttpRequestException hre when hre.StatusCode is null or >= HttpStatusCode.InternalServerError => true,
        HttpRequestException => false,
        // ct.IsCancellationRequested distingue pausa/cancelar del timeout interno de HttpClient.
        OperationCanceledException => !ct.IsCancellationRequested,

        IOException io when IsPermanentDiskProblem(io) => false,
        IOException io when io is FileNotFoundException or DirectoryNotFoundException => false,
        IOException => true,

        _ => false,
    };
}
