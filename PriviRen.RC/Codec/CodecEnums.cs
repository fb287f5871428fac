/*
 * Byte-sized codec enums: the frame flags are single bits that combine, while palette source and
 * pixel encoding each pick one value.
 */
namespace PriviRen.RC.Codec;

[Flags]
internal enum BlockFrameFlags : byte
{
    None = 0,
    Deflate = 1,
    Reset = 2,
    KeyFrame = 4,
    Turbo = 8,
}

internal enum PalSrc : byte
{
    Inline = 0,
    PalRef = 1,
    Same = 2,
}

internal enum PixelEnc : byte
{
    Solid = 0,
    Rle = 1,
    Bitmap = 2,
    Raw = 3,
    BlockRef = 4,
}
