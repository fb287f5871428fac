using System.Buffers.Binary;

namespace PriviRen.RC.Wire;

/// <summary>A pointer picture as the viewer draws it: BGRA pixels and the size to draw them at.</summary>
internal sealed class PointerShape
{
    public readonly uint Id;
    public readonly int ShapeW, ShapeH, DrawW, DrawH, HotX, HotY;

    /// <summary>32-bit BGRA pixels, <see cref="ShapeW"/>×<see cref="ShapeH"/>.</summary>
    public readonly byte[] Bgra;

    public PointerShape(uint id, int shapeW, int shapeH, int drawW, int drawH, int hotX, int hotY, byte[] bgra)
    {
        Id = id;
        ShapeW = shapeW;
        ShapeH = shapeH;
        DrawW = drawW;
        DrawH = drawH;
        HotX = hotX;
        HotY = hotY;
        Bgra = bgra;
    }
}

/// <summary>
/// One pointer message: where the pointer is in frame pixels, whether it shows, and which shape it
/// wears. <see cref="Shape"/> is null when the viewer already holds shape <see cref="ShapeId"/>.
/// </summary>
internal readonly struct PointerUpdate
{
    public readonly bool Visible;
    public readonly int X, Y;
    public readonly uint ShapeId;
    public readonly PointerShape? Shape;

    public PointerUpdate(bool visible, int x, int y, uint shapeId, PointerShape? shape)
    {
        Visible = visible;
        X = x;
        Y = y;
        ShapeId = shapeId;
        Shape = shape;
    }
}

/// <summary>
/// The body of session packet type 15 (<see cref="RcPacket.Pointer"/>), little-endian:
/// <c>u8 version=1, u8 flags (1 visible, 2 shape follows), i32 x, i32 y, u32 shapeId</c> (0 = no shape
/// known), then with a shape <c>u16 shapeW, u16 shapeH, u16 drawW, u16 drawH, i16 hotX, i16 hotY,
/// i32 length, BGRA bytes</c>.
/// </summary>
internal static class PointerWire
{
    public const byte Version = 1;
    public const byte FlagVisible = 1;
    public const byte FlagShape = 2;
    private const int HeadSize = 14;
    private const int ShapeHeadSize = 16;

    /// <summary>
    /// The shape's id: 32-bit FNV-1a over its geometry and the first <paramref name="len"/> pixel bytes,
    /// so the same picture drawn at the same size always gets the same id. Never 0, which means "no shape".
    /// </summary>
    public static uint HashShape(byte[] bgra, int len, int shapeW, int shapeH, int drawW, int drawH, int hotX, int hotY)
    {
        uint h = 2166136261;
        foreach (int v in new[] { shapeW, shapeH, drawW, drawH, hotX, hotY })
            for (int i = 0; i < 32; i += 8)
                h = unchecked((h ^ (byte)(v >> i)) * 16777619);
        for (int i = 0; i < len; i++)
            h = unchecked((h ^ bgra[i]) * 16777619);
        return h == 0 ? 1 : h;
    }

    /// <summary>Encodes one update as the packet body.</summary>
    public static byte[] Encode(in PointerUpdate u)
    {
        var shape = u.Shape;
        var buf = new byte[HeadSize + (shape is null ? 0 : ShapeHeadSize + shape.Bgra.Length)];
        buf[0] = Version;
        buf[1] = (byte)((u.Visible ? FlagVisible : 0) | (shape is null ? 0 : FlagShape));
        var s = buf.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(s.Slice(2), u.X);
        BinaryPrimitives.WriteInt32LittleEndian(s.Slice(6), u.Y);
        BinaryPrimitives.WriteUInt32LittleEndian(s.Slice(10), u.ShapeId);
        if (shape is null) return buf;

        var t = s.Slice(HeadSize);
        BinaryPrimitives.WriteUInt16LittleEndian(t, (ushort)shape.ShapeW);
        BinaryPrimitives.WriteUInt16LittleEndian(t.Slice(2), (ushort)shape.ShapeH);
        BinaryPrimitives.WriteUInt16LittleEndian(t.Slice(4), (ushort)shape.DrawW);
        BinaryPrimitives.WriteUInt16LittleEndian(t.Slice(6), (ushort)shape.DrawH);
        BinaryPrimitives.WriteInt16LittleEndian(t.Slice(8), (short)shape.HotX);
        BinaryPrimitives.WriteInt16LittleEndian(t.Slice(10), (short)shape.HotY);
        BinaryPrimitives.WriteInt32LittleEndian(t.Slice(12), shape.Bgra.Length);
        shape.Bgra.CopyTo(t.Slice(ShapeHeadSize));
        return buf;
    }
}
