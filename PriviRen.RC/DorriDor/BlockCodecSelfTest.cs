/*
 * Runs a fixed sequence of codec checks, each of which builds an ARGB pixel array, pushes it
 * through the Sim harness and compares the decoded bitmap with the input pixel by pixel. Sim.Push
 * converts the array into a Bitmap, encodes it, parses the header, checks the block count and
 * applies the frame to a persistent remote bitmap. Sim.Verify then reads that bitmap back. Any
 * failed check throws through Assert, which stops the sequence; Run turns the outcome into exit
 * code 0 or 1. All output goes through Say, which shares the static log writer opened at the start
 * of Run.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PriviRen.RC.Codec;

namespace DorriDor;

/// <summary>
/// Pixel-exact self-test of BlockCodec: an in-process Sim feeds BlockFrameEncoder
/// output through BlockFrameHeader parsing and BlockFrameDecoder.ApplyFrame into a
/// remote bitmap, then every pixel is compared against the encoder input. Covers:
/// bit-stream round-trips, RGB555 round-trip, odd/1080p dims, solid / text-like /
/// noise / zero-change frames, BLOCKREF + PALREF content caching, turbo
/// quantization + the mode-flip internal keyframe, RESET mid-stream, >64k-block
/// dims, and a ~300-frame fuzz.
/// Headless: no GPU, no sockets. Output is also mirrored into codec-selftest.log
/// next to the EXE.
/// </summary>
internal static class BlockCodecSelfTest
{
    /// <summary>
    /// Stays null when the log file cannot be opened, and Say then writes to the console only.
    /// </summary>
    private static StreamWriter? s_log;

    /// <summary>
    /// Flushes after every line so the log holds everything up to a crash, and swallows console
    /// errors so a missing console cannot fail a run.
    /// </summary>
    private static void Say(string msg)
    {
        s_log?.WriteLine(msg);
        s_log?.Flush();
        try { Console.WriteLine(msg); } catch { }
    }

    /// <summary>
    /// Tests run in the order listed and stop at the first one that throws; returns 0 when all pass
    /// and 1 otherwise, after logging the message and stack trace.
    /// </summary>
    public static int Run()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var logPath = Path.Combine(baseDir, "codec-selftest.log");
            // A log that cannot be created is ignored; results still reach the console.
            try { s_log = new StreamWriter(logPath, append: false); } catch { }
            // Reports exceptions that escape the try below, such as ones raised on other threads.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Say("UNHANDLED: " + e.ExceptionObject);
            BitsForTable();
            BitIoRoundTrip();
            Rgb555RoundTrip();
            SolidFrameOddDims();
            SmallDeltaAndZeroChange();
            RepeatedContentBlockRef();
            TextLikeFrame();
            NoiseFrame();
            TurboRoundTripAndFlip();
            ResetMidStream();
            OversizeDimsGuard();
            Fuzz();
            Say("CODEC SELF-TEST: ALL PASS");
            return 0;
        }
        catch (Exception ex)
        {
            Say("CODEC SELF-TEST FAILED: " + ex.Message);
            Say(ex.StackTrace ?? "");
            return 1;
        }
    }

    /// <summary>
    /// Throws a plain Exception carrying the message, which Run's catch reports as the failure.
    /// </summary>
    private static void Assert(bool cond, string msg)
    {
        if (!cond) throw new Exception(msg);
    }

    /// <summary>
    /// Copies one row of w ints at a time to Scan0 plus y times Stride, because a row's Stride in
    /// bytes need not equal w times 4.
    /// </summary>
    private static Bitmap MakeBitmap(int[] pixels, int w, int h)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * w, d.Scan0 + y * d.Stride, w);
        }
        finally { bmp.UnlockBits(d); }
        return bmp;
    }

    /// <summary>
    /// Inverse of MakeBitmap: reads the locked rows back into a dense w by h array, so results
    /// compare directly with the input ints.
    /// </summary>
    private static int[] ReadBitmap(Bitmap bmp, int w, int h)
    {
        var result = new int[w * h];
        var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + y * d.Stride, result, y * w, w);
        }
        finally { bmp.UnlockBits(d); }
        return result;
    }

    /// <summary>
    /// Shorthand for building test colors; the byte casts keep only the low 8 bits, so callers mask
    /// with 255 where values could exceed it.
    /// </summary>
    private static int C(int r, int g, int b) => BlockCodec.PackColor((byte)r, (byte)g, (byte)b);

    // -- tests --

    private static void BitsForTable()
    {
        // Each pair is (n, expected bits): the bits needed to index n values, with 0 for n = 1.
        // For example, 5 values need indices 0..4, and 4 needs 3 bits.
        var cases = new[] { (1, 0), (2, 1), (3, 2), (4, 2), (5, 3), (8, 3), (9, 4), (16, 4), (17, 5), (32, 5),
                            (64, 6), (65, 7), (128, 7), (129, 8), (255, 8), (256, 8) };
        foreach (var (n, b) in cases)
            Assert(BlockCodec.BitsFor(n) == b, $"BitsFor({n}) = {BlockCodec.BitsFor(n)}, expected {b}");
        Say("PASS BitsFor table");
    }

    private static void BitIoRoundTrip()
    {
        var r = new Random(42);
        // One writer is reused across all trials; Reset clears it each time so earlier bits cannot
        // leak into the next stream.
        var bw = new BitWriter(512);
        for (var trial = 0; trial < 200; trial++)
        {
            bw.Reset();
            var count = r.Next(1, 400);
            var bitsArr = new int[count];
            var valsArr = new uint[count];
            for (var i = 0; i < count; i++)
            {
                // Widths run from 0 to 24 inclusive, so zero-width writes are mixed in and must
                // read back as 0.
                bitsArr[i] = r.Next(0, 25);
                // The mask keeps only the low bits of the width; for 5 bits it is 0x1F, so the
                // value always fits the field written.
                valsArr[i] = bitsArr[i] == 0 ? 0u : (uint)r.NextInt64() & ((1u << bitsArr[i]) - 1);
                bw.WriteBits(valsArr[i], bitsArr[i]);
            }
            var br = new BitReader();
            // The reader sees only ByteLength bytes of the writer's buffer, so reads must stop
            // inside the bits actually written.
            br.Init(bw.Buffer, 0, bw.ByteLength);
            for (var i = 0; i < count; i++)
            {
                var got = br.ReadBits(bitsArr[i]);
                Assert(got == valsArr[i], $"bit round-trip iter {trial} item {i}: {got} != {valsArr[i]} ({bitsArr[i]} bits)");
            }
        }
        Say("PASS bit writer/reader round-trip");
    }

    private static void Rgb555RoundTrip()
    {
        // Exhaustive over every 15-bit value. QuantizeTurbo must leave an already-RGB555 color
        // unchanged, which keeps the turbo expectations in Verify consistent.
        for (var v = 0; v < 32768; v++)
        {
            var c = BlockCodec.FromRgb555((ushort)v);
            Assert(BlockCodec.ToRgb555(c) == v, $"RGB555 {v} round-trip failed");
            Assert(BlockCodec.QuantizeTurbo(c) == c, $"QuantizeTurbo not idempotent for RGB555 {v}");
            Assert(c >>> 24 == 0xFF, $"RGB555 {v} lost opaque alpha");
        }
        Say("PASS RGB555 round-trip (32768 values)");
    }

    private static void SolidFrameOddDims()
    {
        // With 16-pixel blocks, the odd size gives partial edge blocks: ceil(1919/16) = 120
        // columns times ceil(1079/16) = 68 rows = 8160 blocks.
        const int w = 1919, h = 1079;
        var pixels = new int[w * h];
        Array.Fill(pixels, C(30, 60, 90));
        using var sim = new Sim();
        var total = sim.Push(pixels, w, h);
        Assert(total == 8160, $"expected 8160 keyframe blocks, got {total}");
        var st = sim.Enc.LastStats;
        Assert(st.Reset, "first frame must carry RESET");
        Assert(st.KeyFrame, "first frame must be a keyframe");
        Assert(st.Solid == total, $"all-solid frame: {st.Solid} SOLID of {total}");
        // Only the first block carries its palette inline; every later solid block reuses it.
        Assert(st.PalInline == 1 && st.PalSame == total - 1,
            $"solid palette reuse: inline={st.PalInline} same={st.PalSame}");
        sim.Verify(pixels, w, h, false, "solid odd-dims");
        Say($"PASS solid frame 1919x1079 ({sim.LastWireBytes} B on the wire)");
    }

    private static void SmallDeltaAndZeroChange()
    {
        const int w = 640, h = 480;
        var pixels = new int[w * h];
        Array.Fill(pixels, C(200, 200, 200));
        using var sim = new Sim();
        sim.Push(pixels, w, h);
        // Identical pixels must yield a null payload, so Push returns 0 before the decoder runs
        // and Remote keeps the previous frame, which Verify then checks.
        Assert(sim.Push(pixels, w, h) == 0 && sim.LastWireBytes == 0, "zero-change frame sent bytes");
        sim.Verify(pixels, w, h, false, "zero-change");

        // Paint a 40x22 red rect → exactly 3x2=6 dirty blocks.
        for (var y = 100; y < 122; y++)
            for (var x = 100; x < 140; x++)
                pixels[y * w + x] = C(255, 0, 0);
        // Columns 100..139 fall in blocks 6..8 and rows 100..121 in blocks 6..7, which gives the 6
        // asserted.
        var sent = sim.Push(pixels, w, h);
        Assert(sent == 6, $"expected 6 dirty blocks, got {sent}");
        sim.Verify(pixels, w, h, false, "small delta");
        Say("PASS small delta + zero-change");
    }

    /// <summary>
    /// Content cache: the SAME 16x16 patch drawn at a second position must be
    /// sent as a BLOCKREF in the second frame.
    /// </summary>
    private static void RepeatedContentBlockRef()
    {
        const int w = 320, h = 320;
        var px = new int[w * h];
        // Both stamp positions are multiples of 16, so each patch fills exactly one block; the
        // per-pixel gradient keeps it from being solid.
        void StampPatch(int bx, int by)
        {
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 16; x++)
                    px[(by + y) * w + bx + x] = C(x * 16 & 255, y * 16 & 255, (x ^ y) * 16 & 255);
        }
        Array.Fill(px, C(255, 255, 255));
        using var sim = new Sim();
        StampPatch(16, 16);
        sim.Push(px, w, h);
        sim.Verify(px, w, h, false, "repeat-content frame 1");
        StampPatch(160, 240);
        sim.Push(px, w, h);
        // Requires only one or more BLOCKREF, not an exact count.
        Assert(sim.Enc.LastStats.BlockRef >= 1,
            $"repeated content should BLOCKREF, stats: ref={sim.Enc.LastStats.BlockRef}");
        sim.Verify(px, w, h, false, "repeat-content frame 2");
        Say("PASS repeated content → BLOCKREF");
    }

    private static void TextLikeFrame()
    {
        const int w = 1024, h = 768;
        var pixels = new int[w * h];
        Array.Fill(pixels, C(255, 255, 255));
        var r = new Random(7);
        // Every 18th row gets 1 or 2 pixel high dark marks over a random length, with about one
        // column in three left blank; all marks stay at least 20 pixels from the top and bottom
        // edges.
        for (var y = 20; y < h - 20; y += 18)
        {
            var len = 40 + r.Next(w - 80);
            for (var x = 40; x < 40 + len; x++)
            {
                if (r.Next(3) == 0) continue;
                var glyph = 1 + r.Next(2);
                for (var k = 0; k < glyph; k++) pixels[(y + k) * w + x] = C(20, 20, 20);
            }
        }
        // A flat highlight box (large solid area).
        for (var y = 200; y < 236; y++)
            for (var x = 100; x < 500; x++)
                pixels[y * w + x] = pixels[y * w + x] == C(255, 255, 255) ? C(60, 120, 215) : C(255, 255, 255);

        // The highlight loop above inverts the box, turning white background blue and dark marks
        // white.
        using var sim = new Sim();
        sim.Push(pixels, w, h);
        sim.Verify(pixels, w, h, false, "text-like");
        var st = sim.Enc.LastStats;
        // Sizes and block-kind counts are only reported here; just pixel exactness is asserted.
        Say($"PASS text-like 1024x768 — {sim.LastWireBytes} B wire " +
            $"(raw {st.RawBytes} B, deflate={st.Deflated}; " +
            $"solid={st.Solid} rle={st.Rle} bmp={st.Bitmap} raw={st.Raw})");
    }

    private static void NoiseFrame()
    {
        const int w = 640, h = 480;
        var px = new int[w * h];
        var r = new Random(1234);
        // Independent random colors per pixel give blocks with no repetition, so only exact
        // reconstruction is checked.
        for (var i = 0; i < px.Length; i++) px[i] = C(r.Next(256), r.Next(256), r.Next(256));
        using var sim = new Sim();
        sim.Push(px, w, h);
        sim.Verify(px, w, h, false, "noise");
        Say($"PASS noise 640x480 — {sim.LastWireBytes} B wire (raw path escape)");
    }

    private static void TurboRoundTripAndFlip()
    {
        const int w = 400, h = 300;
        var px = new int[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                px[y * w + x] = C(x * 255 / w, y * 255 / h, (x + y) & 255);
        using var sim = new Sim();
        sim.Push(px, w, h, turbo: true);
        sim.Verify(px, w, h, turbo: true, "turbo gradient");

        // Mode flip → next frame must be an internal keyframe.
        var sentFlip = sim.Push(px, w, h, turbo: false);
        // The remote still holds quantized colors, so without a keyframe unchanged blocks would be
        // skipped and the exact non-turbo Verify would fail.
        Assert(sim.Enc.LastStats.KeyFrame, "turbo flip must force an internal keyframe");
        Assert(sentFlip > 0, "turbo flip frame sent nothing");
        sim.Verify(px, w, h, turbo: false, "turbo→high flip");
        Say("PASS turbo quantization + mode-flip keyframe");
    }

    private static void ResetMidStream()
    {
        const int w = 320, h = 240;
        var px = new int[w * h];
        var r = new Random(99);
        // Each channel takes one of 4 levels (0, 80, 160, 240), giving at most 64 colors.
        for (var i = 0; i < px.Length; i++) px[i] = C(r.Next(4) * 80, r.Next(4) * 80, r.Next(4) * 80);
        using var sim = new Sim();
        sim.Push(px, w, h);
        sim.Verify(px, w, h, false, "pre-reset");

        // Simulate a newly authenticated viewer: fresh encoder, first frame = RESET.
        sim.Enc = new BlockFrameEncoder(3600);
        // Changes every third pixel so the post-reset frame differs from what the decoder already
        // shows.
        for (var i = 0; i < px.Length; i += 3) px[i] = C(255, 128, 0);
        sim.Push(px, w, h);
        Assert(sim.Enc.LastStats.Reset, "fresh encoder's first frame must carry RESET");
        sim.Verify(px, w, h, false, "post-reset");

        // Steady state resumes (delta, no reset).
        for (var i = 1; i < px.Length; i += 7) px[i] = C(0, 255, 128);
        sim.Push(px, w, h);
        sim.Verify(px, w, h, false, "post-reset delta");
        Say("PASS RESET mid-stream");
    }

    private static void OversizeDimsGuard()
    {
        // 8192/16 = 512 columns times 2048/16 = 128 rows = 65536 blocks, one more than 65535.
        using var bmp = new Bitmap(8192, 2048, PixelFormat.Format32bppArgb);
        var enc = new BlockFrameEncoder(3600);
        // Called directly rather than through Sim, because Sim.Push asserts that unsupportedDims
        // stays false.
        var frame = enc.EncodeFrame(bmp, false, false, out _, out _, out var unsupported);
        Assert(unsupported && frame == null, "oversize frame must set unsupportedDims");
        Say("PASS >65535-block dims guard");
    }

    /// <summary>Random layouts + randomized encoder-state churn, ~300 frames.</summary>
    private static void Fuzz()
    {
        // A fixed seed makes every run identical, so a failing iteration can be reproduced.
        var r = new Random(20260709);
        const int w = 640, h = 480;
        var px = new int[w * h];
        Array.Fill(px, C(240, 240, 240));
        // Twelve shared colors make flat content recur across frames, which is what drives the
        // palette and block caches.
        var palette = new int[12];
        for (var k = 0; k < palette.Length; k++) palette[k] = C(r.Next(256), r.Next(256), r.Next(256));
        using var sim = new Sim();
        var turbo = false;
        long blockRefs = 0, palRefs = 0, sames = 0, frames = 0;
        for (var iter = 0; iter < 300; iter++)
        {
            if (iter % 50 == 0) Say($"  fuzz iter {iter} (turbo={turbo})...");
            // Randomly: reuse an existing encoder (normal delta run), reset, or toggle turbo.
            switch (r.Next(100))
            {
                // Draws 0..99: 0..3 swaps in a fresh encoder (4%), 4..9 toggles turbo (6%), and
                // the rest keeps the current state.
                case < 4: sim.Enc = new BlockFrameEncoder(3600); break;
                case < 10: turbo = !turbo; break;
            }
            // 0-5 random rectangles with brand-new content.
            var rects = r.Next(0, 6);
            for (var k = 0; k < rects; k++)
            {
                var rw = r.Next(1, 120); var rh = r.Next(1, 90);
                // Next's upper bound is exclusive, so each rectangle always fits inside the frame.
                var x0 = r.Next(0, w - rw); var y0 = r.Next(0, h - rh);
                var noisy = r.Next(5) == 0;
                var flat = palette[r.Next(palette.Length)];
                for (var y = y0; y < y0 + rh; y++)
                    for (var x = x0; x < x0 + rw; x++)
                        px[y * w + x] = noisy ? C(r.Next(256), r.Next(256), r.Next(256))
                                       : r.Next(4) == 0 ? palette[r.Next(palette.Length)] : flat;
            }
            // Forces a keyframe roughly one frame in twenty.
            var forceKey = r.Next(20) == 0;
            sim.Push(px, w, h, forceKey, turbo);
            sim.Verify(px, w, h, turbo, $"fuzz iter {iter}");
            var st = sim.Enc.LastStats;
            blockRefs += st.BlockRef; palRefs += st.PalRef; sames += st.PalSame; frames++;
        }
        // Fails a run that passed without ever taking the BLOCKREF, PALREF or palette-reuse paths.
        Assert(blockRefs > 0 && palRefs > 0 && sames > 0,
            $"fuzz never exercised the caches (blockRef={blockRefs} palRef={palRefs} same={sames})");
        Say($"PASS fuzz — {frames} frames verified pixel-exact " +
            $"(blockRef={blockRefs}, palRef={palRefs}, palSame={sames})");
    }

    // -- encoder → parser → decoder harness --

    private sealed class Sim : IDisposable
    {
        /// <summary>
        /// Replaced by tests to simulate a new viewer, while Dec and Remote persist across that
        /// change.
        /// </summary>
        public BlockFrameEncoder Enc = new(3600);
        /// <summary>
        /// Recreated only when the frame size changes, so it carries content across frames the way
        /// a viewer's screen does.
        /// </summary>
        public Bitmap? Remote;
        public int LastWireBytes;
        public readonly BlockFrameDecoder Dec = new();
        /// <summary>
        /// Reused for every frame; Push clears it before each decode.
        /// </summary>
        public readonly List<Rectangle> Rects = new();

        /// <summary>Encode, parse the frame header, apply to the remote bitmap.</summary>
        public int Push(int[] pixels, int w, int h, bool forceKey = false, bool turbo = false)
        {
            using var bmp = MakeBitmap(pixels, w, h);
            // dirty is the number of blocks the encoder sent, and the header must report the same
            // count.
            var payload = Enc.EncodeFrame(bmp, forceKey, turbo, out var dirty, out _, out var unsupported);
            Assert(!unsupported, "unexpected unsupportedDims");
            LastWireBytes = payload == null ? 0 : payload.Length;
            // A null payload means nothing changed, so the decoder is not called and 0 is
            // returned.
            if (payload is null) return 0;
            Assert(BlockFrameHeader.TryParse(payload, out var header), "header TryParse failed");
            Assert(header.BlockCount == dirty, $"header blockCount {header.BlockCount} != out {dirty}");
            if (Remote == null || Remote.Width != w || Remote.Height != h) { Remote?.Dispose(); Remote = new Bitmap(w, h, PixelFormat.Format32bppArgb); }
            Rects.Clear();
            Dec.ApplyFrame(payload, in header, Remote, Rects);
            // The decoder may merge neighboring blocks into fewer rectangles, but never more than
            // one per block.
            Assert(Rects.Count <= dirty, $"rects {Rects.Count} > blocks {dirty} (coalescing broke?)");
            return dirty;
        }

        /// <summary>
        /// Throws at the first mismatching pixel and reports its x and y, computed as i % w and i /
        /// w.
        /// </summary>
        public void Verify(int[] pixels, int w, int h, bool turbo, string ctx)
        {
            Assert(Remote != null, ctx + ": no remote bitmap");
            var px = ReadBitmap(Remote!, w, h);
            for (var i = 0; i < w * h; i++)
            {
                var want = turbo ? BlockCodec.QuantizeTurbo(pixels[i]) : pixels[i];
                if (px[i] != want)
                    throw new Exception($"{ctx}: pixel {i % w},{i / w} = 0x{px[i]:X8}, expected 0x{want:X8}");
            }
        }

        /// <summary>
        /// Releases the remote bitmap; the encoder and decoder are left as they are.
        /// </summary>
        public void Dispose() => Remote?.Dispose();
    }
}
