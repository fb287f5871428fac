using System.Drawing;
using System.Drawing.Imaging;
using DorriDor;
using DorriDor.Capture;
using DorriDor.Encode;
using PriviRen.RC.Codec;
using Xunit;

namespace PriviRen.RC.Tests;

public class SenderTests
{
    /// <summary>A sender whose capture is replaced by the test's bitmaps and whose session is a list.</summary>
    private sealed class Rig
    {
        public readonly List<(byte type, byte[] body)> Sent = new();
        public readonly List<string> Lines = new();
        public readonly List<(int mon, Rectangle r, int w, int h)> Geoms = new();
        public ScreenSettings Settings;
        public int SendDelayMs;
        public DxgiCapture.PointerState? Pointer;
        public readonly ScreenSender Sender;

        public Rig(ScreenSettings st, Func<Bitmap, Bitmap>? fit = null)
        {
            Settings = st;
            Sender = new ScreenSender(l => { lock (Lines) Lines.Add(l); }, () => Settings,
                (t, b, n) => { Thread.Sleep(SendDelayMs); Sent.Add((t, b.Take(n).ToArray())); },
                _ => throw new InvalidOperationException("no snapshot without capture"),
                fit ?? (b => b), (m, r, w, h) => Geoms.Add((m, r, w, h)), 0, false, () => 0);
            Sender.PointerSource = () => { var p = Pointer; Pointer = null; return p; };
        }

        /// <summary>Delivers the picture and returns what went out for it.</summary>
        public List<(byte type, byte[] body)> Push(Bitmap bmp)
        {
            int before = Sent.Count;
            Sender.Deliver(bmp);
            return Sent.Skip(before).ToList();
        }

        public bool Logged(string text)
        {
            lock (Lines) return Lines.Any(l => l.Contains(text));
        }
    }

    private static Bitmap Picture(int w, int h, int seed)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var r = new Random(seed);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bmp.SetPixel(x, y, Color.FromArgb(255, r.Next(256), r.Next(256), r.Next(256)));
        return bmp;
    }

    /// <summary>(width, height, units, keyframe) from a type 13 or type 5 body.</summary>
    private static (int w, int h, int units, bool key) Header(byte type, byte[] body)
    {
        if (type == 13)
        {
            Assert.True(BlockFrameHeader.TryParse(body, out var hdr));
            return (hdr.FrameW, hdr.FrameH, hdr.BlockCount, (hdr.Flags & BlockFrameFlags.KeyFrame) != 0);
        }
        Assert.Equal(5, type);
        return (BitConverter.ToUInt16(body, 0), BitConverter.ToUInt16(body, 2), BitConverter.ToUInt16(body, 4), false);
    }

    [Theory]
    [InlineData(EncoderSlots.Block, 13, 12)]
    [InlineData(EncoderSlots.Tiles, 5, 16)]
    public void DeliversTheSlotsFramesAKeyframeOnRequestAndNothingForNoChange(string slot, byte type, int whole)
    {
        var rig = new Rig(new ScreenSettings { Slot = slot, TileColumns = 4, TileRows = 4 });
        using var a = Picture(64, 48, 1);

        var first = Assert.Single(rig.Push(a));
        Assert.Equal(type, first.type);
        var (w, h, units, _) = Header(first.type, first.body);
        Assert.Equal((64, 48, whole), (w, h, units));
        Assert.Empty(rig.Push(a));

        a.SetPixel(20, 20, Color.Red);
        var delta = Assert.Single(rig.Push(a));
        Assert.Equal((64, 48, 1, false), Header(delta.type, delta.body));

        rig.Sender.RequestKeyframe("viewer asked");
        var key = Assert.Single(rig.Push(a));
        Assert.Equal(whole, Header(key.type, key.body).units);
        if (type == 13) Assert.True(Header(key.type, key.body).key);
        Assert.Empty(rig.Push(a));
    }

    [Fact]
    public void TileQualityStepsDownUnderCostAndBackUp()
    {
        var rig = new Rig(new ScreenSettings { Slot = EncoderSlots.Tiles, TileColumns = 4, TileRows = 4 });
        using var a = Picture(64, 48, 2);
        rig.SendDelayMs = 25; // past half the 33 ms budget: wire pressure
        rig.Push(a);
        Assert.True(rig.Logged("dropping JPG quality to 99"));

        rig.SendDelayMs = 0;
        Thread.Sleep(2100); // one step per 2 s, and the dear frames leave the one-second window
        a.SetPixel(1, 1, Color.Blue);
        Assert.Single(rig.Push(a));
        Assert.True(rig.Logged("raising JPG quality to 100"));
    }

    [Fact]
    public void PointerIsScaledToTheSizeTheViewerIsSent()
    {
        var rig = new Rig(new ScreenSettings(), b => new Bitmap(b, b.Width / 2, b.Height / 2));
        using var a = Picture(200, 100, 3);
        rig.Pointer = new DxgiCapture.PointerState(true, 100, 60, new byte[32 * 32 * 4], 32, 32, 2, 1, 1);

        var sent = rig.Push(a);
        Assert.Equal(new byte[] { 13, RcPacket.Pointer }, sent.Select(s => s.type).ToArray());
        Assert.Equal((100, 50), (Header(13, sent[0].body).w, Header(13, sent[0].body).h));
        var (mon, r, w, h) = Assert.Single(rig.Geoms);
        Assert.Equal((0, new Size(200, 100), 100, 50), (mon, r.Size, w, h));
        var ptr = sent[1].body;
        Assert.Equal((50, 30), (BitConverter.ToInt32(ptr, 2), BitConverter.ToInt32(ptr, 6)));
        Assert.Equal(16, BitConverter.ToUInt16(ptr, 18)); // the shape is drawn at half size too

        rig.Pointer = new DxgiCapture.PointerState(true, 10, 10, null, 0, 0, 0, 0, 0);
        var moved = Assert.Single(rig.Push(a)).body; // the picture did not change: the pointer alone
        Assert.Equal((5, 5), (BitConverter.ToInt32(moved, 2), BitConverter.ToInt32(moved, 6)));
    }

    [Fact]
    public void WithoutCaptureTheSenderSaysWhyOnceAndKeepsTakingRequests()
    {
        var rig = new Rig(new ScreenSettings { TargetFps = 50 });
        rig.Sender.Start();
        for (int i = 0; i < 100 && !rig.Logged("No picture"); i++) Thread.Sleep(20);
        rig.Sender.RequestKeyframe("viewer asked");
        rig.Sender.SwitchMonitor(1);
        rig.Sender.SetScreenWanted(false);
        Thread.Sleep(200);
        rig.Sender.Stop();
        lock (rig.Lines)
        {
            Assert.Single(rig.Lines, l => l.Contains("[SENDER] No picture"));
            Assert.Contains(rig.Lines, l => l.Contains("to monitor 1"));
            Assert.DoesNotContain(rig.Lines, l => l.Contains("FAULTED") || l.Contains("tick failed"));
        }
        Assert.DoesNotContain(rig.Sent, s => s.type != 9);
    }
}
