/*
 * Defines one-byte payload format codes, numbered from 1, so zero matches no named kind.
 */
namespace RemoteSupport.App.Services;

public enum WirePayloadKind : byte
{
    Json = 1,
    PngImage = 2,
    JpegImage = 3,
    DeflateBgr24Tiles = 4,
    JpegTiles = 5,
    H264AccessUnit = 6,
}
