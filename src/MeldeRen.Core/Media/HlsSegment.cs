/*
 * Holds one HLS media segment's location, duration and sequence number, plus its optional byte
 * range, key and map, with value equality from the record.
 */
namespace MeldeRen.Core.Media;

public sealed record HlsSegment(
    Uri Uri,
    double Duration,
    long Sequence,
    ByteRange? Range,
    HlsKey? Key,
    HlsMap? Map);
