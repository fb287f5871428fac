using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace PriviRen.RC.Codec;

// The block codec: constants and pixel/hash primitives shared by encoder and decoder.
internal sealed class BlockProtocolException : Exception
{
    public BlockProtocolException(string message) : base(message) { }
}

internal static class BlockCodec
{
    // Wire format version. Any byte-level change bumps this.
    public const byte Version = 1;
    public const int BlockSize = 16;            // tiles are 16×16 pixels
    public const int PaletteRingSize = 4096;
    public const int BlockRingSize = 8192;
    public const int RingSlotStride = 256;      // entries per ring slot
    public const int MaxBlocksPerFrame = 65535; // u16 block count
    public const int MinDeflateLen = 64;        // below this, deflate cannot win

    // 64-bit FNV-1a offset basis and prime.
    public const ulong FnvOffset = 14695981039346656037;
    public const ulong FnvPrime = 1099511628211;

    // Bits needed to address a ring of n slots (n = 2^k).
    public static int BitsFor(int n) => n <= 1 ? 0 : BitOperations.Log2((uint)(n - 1)) + 1;

    public static ulong HashByte(ulong h, byte b) { unchecked { h = (h ^ b) * FnvPrime; } return h; }

    // FNV-1a over a byte stream.
    public static ulong Hash(ulong h, ReadOnlySpan<byte> data)
    {
        unchecked { foreach (byte b in data) h = (h ^ b) * FnvPrime; }
        return h;
    }

    public static ulong HashPalette(ReadOnlySpan<int> colors) =>
        Hash(HashByte(FnvOffset, (byte)(colors.Length - 1)), MemoryMarshal.AsBytes(colors));

    public static ulong HashBlock(int w, int hgt, bool turbo, ReadOnlySpan<int> pixels) =>
        Hash(HashByte(HashByte(HashByte(FnvOffset, (byte)w), (byte)hgt), (byte)(turbo ? 1 : 0)),
             MemoryMarshal.AsBytes(pixels));

    // 32-bit ARGB, alpha always opaque (0xFF) — desktop frames carry no alpha.
    public static int PackColor(byte r, byte g, byte b) => unchecked((int)0xFF000000) | r << 16 | g << 8 | b;

    // Turbo: each channel is rounded to 5 bits and expanded back to a byte value,
    // which deflates far better than full-depth noise.
    public static int QuantizeTurbo(int packed) =>
        unchecked((int)0xFF000000) |
        (((packed >> 16 & 255) >> 3) * 33 >> 2) << 16 |       // 5-bit round-trip, expanded
        (((packed >> 8 & 255) >> 3) * 33 >> 2) << 8 |
        (((packed & 255) >> 3) * 33 >> 2);

    // RGB555: 5 bits per channel. FromRgb555 expands each 5-bit code back to a full
    // byte; keep these bit layouts byte-identical to each other.
    public static ushort ToRgb555(int packed) =>
        (ushort)((packed >> 16 & 255) >> 3 << 10 | (packed >> 8 & 255) >> 3 << 5 | (packed & 255) >> 3);

    public static int FromRgb555(ushort v) =>
        unchecked((int)0xFF000000) |
        ((v >> 10 & 31) * 33 >> 2) << 16 |
        ((v >> 5 & 31) * 33 >> 2) << 8 |
        ((v & 31) * 33 >> 2);
}
