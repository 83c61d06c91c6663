using System.Security.Cryptography;

namespace MeldeRen.Core.Media;

/// <summary>Rango de bytes: desplazamiento y longitud dentro de un recurso.</summary>
public sealed record ByteRange(long Offset, long Length);

/// <summary>Cifrado de los segmentos: método, URI de la clave y vector de inicialización.</summary>
public sealed record HlsKey(string Method, Uri? Uri, byte[]? Iv);

/// <summary>Mapa de inicialización: cabecera que precede a los segmentos (CMAF).</summary>
public sealed record HlsMap(Uri Uri, ByteRange? Range);
