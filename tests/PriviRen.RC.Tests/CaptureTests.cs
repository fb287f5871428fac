using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DorriDor;
using DorriDor.Capture;
using DorriDor.Encode;
using PriviRen.RC.Codec;
using Xunit;

namespace PriviRen.RC.Tests;

public class CaptureTests
{
    private static Bitmap MakeBitmap(int[] px, int w, int h)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, d.Scan0 + y * d.Stride, w);
        bmp.UnlockBits(d);
        return bmp;
    }

    private static int[] ReadBitmap(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        var px = new int[w * h];
        var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < h; y++) Marshal.Copy(d.Scan0 + y * d.Stride, px, y * w, w);
        bmp.UnlockBits(d);
        return px;
    }

    private static int[] Noise(int n, int seed)
    {
        var r = new Random(seed);
        var px = new int[n];
        for (int i = 0; i < n; i++) px[i] = BlockCodec.PackColor((byte)r.Next(256), (byte)r.Next(256), (byte)r.Next(256));
        return px;
    }

    [Fact]
    public void CodecSelfTestPassesEveryCase()
    {
        Assert.Equal(0, BlockCodecSelfTest.Run());

        var bw = new BitWriter();
        bw.WriteBits(5, 3);
        bw.WriteBits(0xFFFFFFFF, 32);   // spans five bytes
        var br = new BitReader();
        br.Init(bw.Buffer, 0, bw.ByteLength);
        Assert.Equal(5u, br.ReadBits(3));
        Assert.Equal(0xFFFFFFFFu, br.ReadBits(32));
    }

    [Fact]
    public void DecoderRefusesAFrameThatDoesNotAddUp()
    {
        var px = Noise(32 * 32, 3);
        using var bmp = MakeBitmap(px, 32, 32);
        var wire = new BlockFrameEncoder(10).EncodeFrame(bmp, false, false, out _, out _, out _)!;
        Assert.True(BlockFrameHeader.TryParse(wire, out var hdr));
        using var remote = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
        var cut = wire.AsSpan(0, wire.Length - 5).ToArray();
        Assert.Throws<BlockProtocolException>(() => new BlockFrameDecoder().ApplyFrame(cut, in hdr, remote, new List<Rectangle>()));
        using var small = new Bitmap(16, 32, PixelFormat.Format32bppArgb);
        Assert.Throws<BlockProtocolException>(() => new BlockFrameDecoder().ApplyFrame(wire, in hdr, small, new List<Rectangle>()));
    }

    /// <summary>Encodes through the block slot, checks the packet, decodes it and compares every pixel.</summary>
    private sealed class BlockLink
    {
        public readonly BlockCodecEncoder Enc;
        public readonly BlockFrameDecoder Dec = new();
        public readonly Bitmap Remote;
        public BlockFrameHeader Last;

        public BlockLink(ScreenSettings st, int w, int h)
        {
            Enc = new BlockCodecEncoder(_ => { }, st);
            Remote = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        }

        public int Push(int[] px, ScreenSettings st, bool commit = true)
        {
            using var bmp = MakeBitmap(px, Remote.Width, Remote.Height);
            var f = Enc.Encode(new FrameToEncode(bmp), st);
            if (f.Outcome == EncodeOutcome.Nothing) return 0;
            Assert.Equal(EncodeOutcome.Sent, f.Outcome);
            Assert.Equal(13, f.PacketType);
            Assert.True(BlockFrameHeader.TryParse(f.Payload!, out Last));
            Dec.ApplyFrame(f.Payload!, in Last, Remote, new List<Rectangle>());
            bool turbo = (Last.Flags & BlockFrameFlags.Turbo) != 0;
            Assert.Equal(turbo ? px.Select(BlockCodec.QuantizeTurbo).ToArray() : px, ReadBitmap(Remote));
            if (commit) Enc.Commit();
            return f.Units;
        }

        public bool Has(BlockFrameFlags flag) => (Last.Flags & flag) != 0;
    }

    [Fact]
    public void BlockSlotKeyframesOnStartRequestAndUnsentFrame()
    {
        var st = new ScreenSettings { Turbo = TurboMode.Off };
        const int w = 40, h = 40; // 3x3 blocks, ragged edges
        var px = Noise(w * h, 1);
        var link = new BlockLink(st, w, h);

        Assert.Equal(9, link.Push(px, st));
        Assert.True(link.Has(BlockFrameFlags.Reset) && link.Has(BlockFrameFlags.KeyFrame));
        Assert.Equal(0, link.Push(px, st));

        px[17 * w + 35] ^= 0xFF;
        Assert.Equal(1, link.Push(px, st));
        Assert.False(link.Has(BlockFrameFlags.KeyFrame));

        link.Enc.RequestKeyframe("test");
        Assert.Equal(9, link.Push(px, st));
        Assert.True(link.Has(BlockFrameFlags.KeyFrame) && !link.Has(BlockFrameFlags.Reset));

        px[0] ^= 0xFF;
        Assert.Equal(1, link.Push(px, st, commit: false));
        px[w * h - 1] ^= 0xFF;
        Assert.Equal(9, link.Push(px, st));
        Assert.True(link.Has(BlockFrameFlags.Reset) && link.Has(BlockFrameFlags.KeyFrame));
    }

    [Fact]
    public void BlockSlotAutoTurboFollowsABusyThenCalmScreen()
    {
        var st = new ScreenSettings { Turbo = TurboMode.Auto, TurboAutoEnterSeconds = 0 };
        const int w = 48, h = 32;
        var link = new BlockLink(st, w, h);

        link.Push(Noise(w * h, 1), st);
        link.Push(Noise(w * h, 2), st);
        Assert.False(link.Has(BlockFrameFlags.Turbo));

        var px = Noise(w * h, 3);
        Assert.Equal(6, link.Push(px, st));
        Assert.True(link.Has(BlockFrameFlags.Turbo) && link.Has(BlockFrameFlags.KeyFrame));
        Assert.Equal("TURBO", link.Enc.SubMode);

        px[5] ^= 0xFFFF;
        Assert.Equal(1, link.Push(px, st));
        Assert.True(link.Has(BlockFrameFlags.Turbo));
        px[6] ^= 0xFFFF;
        Assert.Equal(6, link.Push(px, st));
        Assert.False(link.Has(BlockFrameFlags.Turbo));
        Assert.True(link.Has(BlockFrameFlags.KeyFrame));
    }

    private static (int w, int h, int n, List<(Rectangle r, byte[] jpeg)> tiles) ParseTiles(byte[] p)
    {
        var br = new BinaryReader(new MemoryStream(p));
        int w = br.ReadUInt16(), h = br.ReadUInt16(), n = br.ReadUInt16();
        var tiles = new List<(Rectangle, byte[])>();
        for (int i = 0; i < n; i++)
        {
            var r = new Rectangle(br.ReadUInt16(), br.ReadUInt16(), br.ReadUInt16(), br.ReadUInt16());
            tiles.Add((r, br.ReadBytes(br.ReadInt32())));
        }
        Assert.Equal(p.Length, br.BaseStream.Position);
        return (w, h, n, tiles);
    }

    [Fact]
    public void TileEncoderSendsOnlyChangedTilesUntilCommitted()
    {
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
        var st = new ScreenSettings { TileColumns = 4, TileRows = 4 };
        const int w = 64, h = 64;
        var px = new int[w * h];
        Array.Fill(px, BlockCodec.PackColor(10, 120, 200));
        using var enc = new TileJpegEncoder(_ => { }, jpeg, st);

        EncodedFrame Push()
        {
            using var bmp = MakeBitmap(px, w, h);
            return enc.Encode(new FrameToEncode(bmp), st);
        }

        var key = Push();
        Assert.Equal(5, key.PacketType);
        Assert.Equal(16, ParseTiles(key.Payload!).n);
        enc.Commit();
        Assert.Equal(EncodeOutcome.Nothing, Push().Outcome);

        px[40 * w + 20] = BlockCodec.PackColor(255, 0, 0);
        var delta = Push();
        Assert.Equal(EncodeOutcome.Sent, delta.Outcome);
        var (fw, fh, n, tiles) = ParseTiles(delta.Payload!);
        Assert.Equal((64, 64, 1), (fw, fh, n));
        Assert.Equal(new Rectangle(16, 32, 16, 16), tiles[0].r);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, tiles[0].jpeg.Take(2).ToArray());

        // Not committed (the send failed): the same tile goes again.
        Assert.Equal(new Rectangle(16, 32, 16, 16), ParseTiles(Push().Payload!).tiles.Single().r);
        enc.Commit();
        Assert.Equal(EncodeOutcome.Nothing, Push().Outcome);
    }

    private sealed class PointerRig
    {
        public readonly Queue<DxgiCapture.PointerState?> Samples = new();
        public (int, int, int, int) Geom = (1000, 500, 2000, 1000);
        public bool SendOk = true;
        public readonly List<byte[]> Sent = new();
        public readonly PointerFeed Feed;

        public PointerRig() =>
            Feed = new PointerFeed(() => Samples.Count > 0 ? Samples.Dequeue() : null, () => Geom,
                b => { if (SendOk) Sent.Add(b); return SendOk; }, _ => { });

        public static DxgiCapture.PointerState At(int x, int y, byte[]? shape = null) =>
            new(true, x, y, shape, 32, 32, 2, 4, 6);

        /// <summary>(x, y, shape id, drawW or -1 when no shape rides along).</summary>
        public (int x, int y, uint id, int drawW) Last()
        {
            var b = Sent[Sent.Count - 1];
            bool shape = (b[1] & 2) != 0;
            return (BitConverter.ToInt32(b, 2), BitConverter.ToInt32(b, 6), BitConverter.ToUInt32(b, 10),
                shape ? BitConverter.ToUInt16(b, 18) : -1);
        }
    }

    [Fact]
    public void PointerFeedScalesAndSendsEachShapeOnce()
    {
        var rig = new PointerRig();
        var arrow = Enumerable.Repeat((byte)0x80, 32 * 32 * 4).ToArray();
        rig.Samples.Enqueue(PointerRig.At(400, 300, arrow));
        rig.Feed.Service();
        var (x, y, id, drawW) = rig.Last();
        Assert.Equal((200, 150, 16), (x, y, drawW));
        Assert.NotEqual(0u, id);

        rig.Samples.Enqueue(PointerRig.At(402, 300, (byte[])arrow.Clone()));
        rig.Feed.Service();
        Assert.Equal((201, 150, id, -1), rig.Last());

        rig.Feed.ResetForNewSession();
        rig.Samples.Enqueue(PointerRig.At(402, 300, arrow));
        rig.Feed.Service();
        Assert.Equal(16, rig.Last().drawW);
    }

    [Fact]
    public void PointerFeedHoldsASampleUntilItCanBeSent()
    {
        var rig = new PointerRig();
        rig.Feed.Service();
        Assert.Empty(rig.Sent);

        rig.Geom = (0, 0, 0, 0);
        rig.Samples.Enqueue(PointerRig.At(100, 100, new byte[32 * 32 * 4]));
        rig.Feed.Service();
        Assert.Empty(rig.Sent);

        rig.Geom = (1000, 500, 2000, 1000);
        rig.SendOk = false;
        rig.Feed.Service();
        rig.SendOk = true;
        rig.Samples.Enqueue(PointerRig.At(600, 200));
        rig.Feed.Service();
        Assert.Single(rig.Sent);
        Assert.Equal((300, 100), (rig.Last().x, rig.Last().y));
        Assert.Equal(16, rig.Last().drawW); // the held shape rode along with the newer position
    }

    [Fact]
    public void DesktopWatchMovesOnlyAfterTheNewDesktopHolds()
    {
        var watch = new ScreenDesktopWatch(_ => { });
        const long t = 50_000_000, hold = ScreenDesktopWatch.HoldTicks;
        watch.Begin("Default", "", t);
        Assert.Equal(1, watch.Settled.Seq);

        Assert.Null(watch.Observe("Winlogon", "", t + 1));
        Assert.Null(watch.Observe("Default", "", t + hold));
        Assert.Null(watch.Observe("Winlogon", "", t + hold + 1));
        Assert.Null(watch.Observe("Winlogon", "", t + 2 * hold));
        Assert.Equal("Default", watch.Settled.Name);

        Assert.Contains("moved to", watch.Observe("winlogon", "", t + 2 * hold + 1));
        Assert.Equal(("winlogon", 2L), (watch.Settled.Name, watch.Settled.Seq));
        Assert.True(watch.OnWinlogon);
    }

    [Fact]
    public void DxgiCaptureFailsCleanlyWithoutDxgi()
    {
        var lines = new List<string>();
        using var dxgi = new DxgiCapture();
        Assert.False(dxgi.Initialize(DxgiCapture.PrimaryMonitorIndex(), lines.Add));
        Assert.False(string.IsNullOrEmpty(dxgi.LastInitFailure));
        Assert.Contains(lines, l => l.Contains("failed"));
        Assert.False(dxgi.IsInitialized);
        Assert.Null(dxgi.TryCaptureBitmap());
        Assert.Equal(DxgiCapture.NullReason.NotInitialized, dxgi.LastNullReason);
        Assert.Null(dxgi.TakePointerChange());
        dxgi.MarkLost();
        dxgi.Dispose();
    }
}
