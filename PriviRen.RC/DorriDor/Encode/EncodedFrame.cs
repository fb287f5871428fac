using System.Drawing;

namespace DorriDor.Encode;

/// <summary>One captured picture handed to an <see cref="IFrameEncoder"/>.</summary>
internal readonly struct FrameToEncode
{
    /// <summary>The 32 bpp picture; the caller owns it.</summary>
    public readonly Bitmap Pixels;

    public FrameToEncode(Bitmap pixels)
    {
        Pixels = pixels;
    }
}

/// <summary>What an encoder made of one frame: a packet to send, nothing new, or no frame to work on.</summary>
internal readonly struct EncodedFrame
{
    public readonly EncodeOutcome Outcome;

    /// <summary>Session packet type of <see cref="Payload"/> when <see cref="Outcome"/> is Sent.</summary>
    public readonly byte PacketType;

    public readonly byte[]? Payload;

    /// <summary>Tiles or blocks the payload carries, for the sender's statistics.</summary>
    public readonly int Units;

    private EncodedFrame(EncodeOutcome outcome, byte packetType, byte[]? payload, int units)
    {
        Outcome = outcome;
        PacketType = packetType;
        Payload = payload;
        Units = units;
    }

    /// <summary>There was no picture to encode.</summary>
    public static EncodedFrame Unavailable => new(EncodeOutcome.Unavailable, 0, null, 0);

    /// <summary>The picture holds nothing the viewer lacks.</summary>
    public static EncodedFrame Nothing => new(EncodeOutcome.Nothing, 0, null, 0);

    /// <summary>A packet to send, then <see cref="IFrameEncoder.Commit"/> once it went out.</summary>
    public static EncodedFrame Send(byte packetType, byte[] payload, int units) =>
        new(EncodeOutcome.Sent, packetType, payload, units);
}
