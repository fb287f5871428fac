using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DorriDor;

// ---------------------------------------------------------------------------
// Benchmark harness.
//
// Runs a battery of timed scenarios against the DxgiCapture code path and
// JPEG encoding, so the numbers reflect this specific machine. No network
// is opened. Output is written to both the console AND a timestamped log
// file next to the EXE.
//
// CONCEPTS BEING MEASURED
// -----------------------
//   Capture-only:  how fast DXGI Desktop Duplication returns frames when
//                  encoding is not in the loop.
//
//   Encode-only:   how fast Bitmap.Save() can JPEG-serialize a frame at
//                  various quality settings, single-threaded.
//
//   Combined:      capture + encode throughput.
//
//   Tile sweep:    how time and bytes change as cols×rows grows.
// ---------------------------------------------------------------------------

internal static class Benchmark {
    private const int CapturePhaseMs = 5000;
    private const int CombinedPhaseMs = 5000;
    private const int EncodeIters = 50;
    private static readonly (int Cols, int Rows)[] s_tileGrids = {
        (1,1), (2,2), (4,4), (8,8),
        (16,12), (24,18), (32,24), (48,36)
    };

    // Returns process exit code: 1 when capture could not be set up,
    // otherwise 0.
    public static int Run() {
        // Small helper that logs to both console + a string buffer.
        // The string buffer is dumped to file at the end.
        var log = new BenchLog();
        string dir = AppContext.BaseDirectory;
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string logPath = Path.Combine(dir, "benchmark-" + stamp + ".log");

        log.lines = new StringBuilder();
        try {
            log.Log("================================================================");
            log.Log("DorriDor COMPREHENSIVE BENCHMARK");
            log.Log($"  Timestamp:  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            log.Log("  Output:     " + logPath);
            log.Log("  Reminder:   For accurate Phase A, MOVE A WINDOW or PLAY A VIDEO during the run.");
            log.Log("================================================================");

            // ---- Phase 0: System Specs -------------------------------------
            Phase0_SystemSpecs(log.Log);

            using (var dxgi = new DxgiCapture()) {
                if (!dxgi.Initialize(DxgiCapture.PrimaryMonitorIndex(), log.Log)) {
                    log.Log("[BENCH] FATAL: DXGI did not initialize. Cannot benchmark capture.");
                    return 1;
                }

                // ---- Phase A: Capture-only ---------------------------------
                double captureFps = PhaseA_CaptureOnly(dxgi, log.Log);

                // Grab a representative bitmap for the encode tests.
                var sample = GrabSampleBitmap(dxgi, log.Log);
                try {
                    if (sample == null) {
                        log.Log("[BENCH] FATAL: Could not grab a sample bitmap for encoding tests.");
                        return 1;
                    }
                    log.Log($"[BENCH] Sample bitmap: {sample.Width}×{sample.Height}, {sample.PixelFormat}");

                    // ---- Phase B: Encode-only ------------------------------
                    var jpegResults = PhaseB_EncodeOnly(sample, log.Log);

                    // ---- Phase C: Combined ---------------------------------
                    double combinedFps = PhaseC_Combined(dxgi, log.Log);

                    // ---- Phase D: Tile-count sweep -------------------------
                    var sweep = PhaseD_TileSweep(sample, log.Log);

                    // ---- Phase E: Recommendations --------------------------
                    PhaseE_Recommendations(captureFps, combinedFps, jpegResults, sweep, log.Log);
                } finally {
                    sample?.Dispose();
                }
            }

            log.Log("================================================================");
            log.Log("BENCHMARK COMPLETE");
            log.Log("================================================================");
            return 0;
        } catch (Exception ex) {
            log.Log("[BENCH] UNHANDLED EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
            log.Log(ex.StackTrace ?? "(no stack)");
            return 0;
        } finally {
            // Always write the log file even if a phase crashed — partial
            // data is still useful.
            string? notWritten = null;
            try { File.WriteAllText(logPath, log.lines.ToString()); } catch (Exception ex) { notWritten = ex.Message; }
            Console.WriteLine();
            Console.WriteLine(notWritten == null ? "Full log written to: " + logPath : "The full log could not be written to " + logPath + ": " + notWritten);
            Console.WriteLine("Press any key to close…");
            try { Console.ReadKey(true); } catch {}
        }
    }

    // ========================================================================
    // Phase 0 — System specifications
    //
    // WHY: To correlate fps numbers with the hardware they were measured on.
    // ========================================================================
    private static void Phase0_SystemSpecs(System.Action<string> Log) {
        Log("");
        Log("--- PHASE 0: SYSTEM SPECS ----------------------------------");
        try {
            Log($"  OS:          {Environment.OSVersion}");
            Log($"  64-bit OS:   {Environment.Is64BitOperatingSystem}");
            Log($"  Logical CPUs:{Environment.ProcessorCount}");
            Log($"  .NET:        {Environment.Version}");
            Log($"  Hostname:    {Environment.MachineName}");

            // CPU details — best-effort via WMI.
            try {
                using var cpu = new ManagementObjectSearcher("SELECT Name, NumberOfCores, MaxClockSpeed FROM Win32_Processor");
                foreach (ManagementObject mo in cpu.Get()) {
                    Log("  CPU:         " + mo["Name"]?.ToString()?.Trim());
                    Log($"    Cores:     {mo["NumberOfCores"]}");
                    Log($"    Max MHz:   {mo["MaxClockSpeed"]}");
                }
            } catch (Exception ex) { Log("  CPU detail unavailable: " + ex.Message); }

            // GPU details.
            try {
                using var gpu = new ManagementObjectSearcher("SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController");
                foreach (ManagementObject mo in gpu.Get()) {
                    Log($"  GPU:         {mo["Name"]}");
                    var vram = mo["AdapterRAM"];
                    // AdapterRAM is a uint32 in WMI. The pattern-match scopes the
                    // uint cast so a NULL AdapterRAM doesn't crash the benchmark.
                    if (vram is uint bytes) Log($"    VRAM:      {bytes / (1024 * 1024)} MB (as reported by WMI)");
                    Log($"    Driver:    {mo["DriverVersion"]}");
                }
            } catch (Exception ex) { Log("  GPU detail unavailable: " + ex.Message); }

            // Physical memory (both values are reported in KB).
            try {
                using var ram = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
                foreach (ManagementObject mo in ram.Get()) {
                    var total = mo["TotalVisibleMemorySize"];
                    if (total is ulong tKb) Log($"  RAM total:   {tKb * 1024UL / (1024UL * 1024 * 1024)} GB");
                    var free = mo["FreePhysicalMemory"];
                    if (free is ulong fBytes) Log($"  RAM free:    {fBytes * 1024UL / (1024UL * 1024 * 1024)} GB (approx.)");
                }
            } catch (Exception ex) { Log("  RAM detail unavailable: " + ex.Message); }

            // Screen geometry via WinForms (no main window needed — just
            // reads the enumerated displays).
            try {
                foreach (var s in Screen.AllScreens) {
                    Log($"  Screen:      {s.DeviceName}  {s.Bounds.Width}×{s.Bounds.Height}  primary={s.Primary}");
                }
            } catch (Exception ex) { Log("  Screen detail unavailable: " + ex.Message); }
        } catch (Exception ex) {
            Log("[BENCH] Phase 0 error: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------------
    // Phase A - capture-only throughput over CapturePhaseMs.
    //
    // WHY: This is the ceiling of the capture pipeline — how fast DXGI
    // Desktop Duplication can hand over a new frame when encoding is NOT
    // in the loop.
    //
    // WHY null returns are counted: TryCaptureBitmap() returns null when
    // the desktop hasn't composed anything new. Counting those separately
    // tells "capturing as fast as frames are offered" apart from "the
    // desktop is idle".
    // ------------------------------------------------------------------------
    private static double PhaseA_CaptureOnly(DxgiCapture dxgi, System.Action<string> Log) {
        Log("");
        Log("--- PHASE A: CAPTURE-ONLY THROUGHPUT -----------------------");
        Log($"  (Running {CapturePhaseMs / 1000} s — MOVE A WINDOW for accurate results)");

        int frames = 0, nulls = 0;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < CapturePhaseMs) {
            using Bitmap? b = dxgi.TryCaptureBitmap();
            if (b == null) { nulls++; continue; }
            frames++;
        }
        sw.Stop();

        double fps = frames * 1000.0 / sw.ElapsedMilliseconds;
        Log($"  Captured frames:   {frames}");
        Log($"  Null returns:      {nulls}  (DWM hadn't composed a new frame)");
        Log($"  Elapsed:           {sw.ElapsedMilliseconds} ms");
        Log($"  Capture rate:      {fps:F1} fps");
        if (fps < 30 && nulls > frames) {
            Log("  HINT: Most returns were null — the desktop was idle during this");
            Log("        phase. The true hardware ceiling is higher than this number.");
            Log("        Re-run while moving a window to see the real ceiling.");
        }
        return fps;
    }

    // Grab one captured frame for use as a template in the encode phases.
    // We retry because TryCaptureBitmap returns null on an idle desktop,
    // but give up after 3 s so the benchmark doesn't hang on it.
    private static Bitmap? GrabSampleBitmap(DxgiCapture dxgi, System.Action<string> Log) {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 3000) {
            var b = dxgi.TryCaptureBitmap();
            if (b != null) return b;
            Thread.Sleep(50);
        }
        return null;
    }

    // ------------------------------------------------------------------------
    // Phase B - encode-only at multiple qualities.
    //
    // WHY: Surface the CPU ceiling of the JPEG encode loop in isolation (no
    // capture, no tiling). The "ceiling" column is the maximum frame rate
    // the encoder could reach on its own.
    //
    // The sample is a single captured frame encoded repeatedly so we
    // measure encode cost only, not capture cost.
    // ------------------------------------------------------------------------
    private static (long Q, double MsPerFrame, double AvgKB)[] PhaseB_EncodeOnly(Bitmap sample, System.Action<string> Log) {
        Log("");
        Log("--- PHASE B: ENCODE-ONLY AT MULTIPLE QUALITIES -------------");
        ImageCodecInfo codec = GetJpegEncoder();
        long[] qualities = { 60, 75, 90, 100 };
        var results = new (long Q, double MsPerFrame, double AvgKB)[qualities.Length];
        for (int i = 0; i < qualities.Length; i++) {
            long q = qualities[i];
            using var p = new EncoderParameters(1);
            p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);

            var sw = Stopwatch.StartNew();
            long totalBytes = 0;
            for (int j = 0; j < EncodeIters; j++) {
                using var ms = new MemoryStream();
                sample.Save(ms, codec, p);
                totalBytes += ms.Length;
            }
            sw.Stop();

            double msPer = sw.ElapsedMilliseconds / (double)EncodeIters;
            double kbPer = totalBytes / 1024.0 / EncodeIters;
            double maxFps = 1000.0 / Math.Max(0.01, msPer);
            Log($"  Q={q,-3}: {msPer,6:F2} ms/frame, {kbPer,7:F1} KB/frame, ceiling {maxFps,6:F1} fps");
            results[i] = (q, msPer, kbPer);
        }
        return results;
    }

    // ------------------------------------------------------------------------
    // Phase C - combined capture + encode at Q=75.
    //
    // WHY: The end-to-end frame-in / bytes-out rate (no network, no tiling).
    // Comparing it to the Phase A and Phase B ceilings shows whether the
    // two steps contend when chained.
    // ------------------------------------------------------------------------
    private static double PhaseC_Combined(DxgiCapture dxgi, System.Action<string> Log) {
        Log("");
        Log("--- PHASE C: CAPTURE + ENCODE COMBINED ---------------------");
        Log($"  (Running {CombinedPhaseMs / 1000} s — MOVE A WINDOW)");
        ImageCodecInfo codec = GetJpegEncoder();
        using var p = new EncoderParameters(1);
        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);

        int frames = 0; long totalBytes = 0;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < CombinedPhaseMs) {
            using Bitmap? b = dxgi.TryCaptureBitmap();
            if (b == null) continue;
            using var ms = new MemoryStream();
            b.Save(ms, codec, p);
            totalBytes += ms.Length;
            frames++;
        }
        sw.Stop();

        double fps = frames * 1000.0 / sw.ElapsedMilliseconds;
        double avgKB = frames > 0 ? totalBytes / 1024.0 / frames : 0;
        Log($"  Frames:            {frames}");
        Log($"  Elapsed:           {sw.ElapsedMilliseconds} ms");
        Log($"  Sustained fps:     {fps:F1}");
        Log($"  Avg KB/frame:      {avgKB:F1}");
        Log($"  Implied Mbps:      {fps * avgKB * 8.0 / 1024.0:F2}");
        return fps;
    }

    // ------------------------------------------------------------------------
    // Phase D - tile count sweep at Q=75 over the full sample bitmap.
    //
    // WHY: For each tile grid we measure the wall-time cost of cloning the
    // bitmap into N sub-bitmaps and JPEG-encoding each one. The "ms/tile"
    // column shows how much fixed per-tile overhead adds as the grid grows.
    // ------------------------------------------------------------------------
    private static (int Tiles, double TotalMs, double TotalKB)[] PhaseD_TileSweep(Bitmap sample, System.Action<string> Log) {
        Log("");
        Log("--- PHASE D: TILE-COUNT SWEEP (Q=75) -----------------------");
        Log("  cols×rows    tiles    total ms    total KB   avg ms/tile");
        ImageCodecInfo codec = GetJpegEncoder();
        using var p = new EncoderParameters(1);
        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);

        var results = new (int Tiles, double TotalMs, double TotalKB)[s_tileGrids.Length];
        for (int gi = 0; gi < s_tileGrids.Length; gi++) {
            var g = s_tileGrids[gi];
            int cols = g.Cols, rows = g.Rows, tiles = cols * rows;
            int tw = sample.Width / cols, th = sample.Height / rows;

            long totalBytes = 0;
            var sw = Stopwatch.StartNew();
            for (int gy = 0; gy < rows; gy++) {
                for (int gx = 0; gx < cols; gx++) {
                    var r = new Rectangle(gx * tw, gy * th, tw, th);
                    using Bitmap sub = sample.Clone(r, sample.PixelFormat);
                    using var ms = new MemoryStream();
                    sub.Save(ms, codec, p);
                    totalBytes += ms.Length;
                }
            }
            sw.Stop();

            double totalMs = sw.ElapsedMilliseconds;
            double totalKB = totalBytes / 1024.0;
            double perTileMs = totalMs / Math.Max(1, tiles);
            Log($"  {cols,2}×{rows,-2}      {tiles,5}    {totalMs,7:F1} ms  {totalKB,8:F1}   {perTileMs,6:F3}");
            results[gi] = (tiles, totalMs, totalKB);
        }
        return results;
    }

    // ------------------------------------------------------------------------
    // Phase E - recommendations.
    //
    // WHY: Synthesizes the raw measurements from Phases A-D into the
    // numbers the operator actually wants: the largest tile grid whose full
    // encode pass fits a 16 ms budget (30 fps) and an 8 ms budget (60 fps),
    // plus a verdict band based on the combined fps:
    //   >= 50 fps = fast
    //   >= 25 fps = comfortable
    //   >= 12 fps = budget-limited
    //   <  12 fps = struggles
    // ------------------------------------------------------------------------
    private static void PhaseE_Recommendations(double captureFps, double combinedFps,
            (long Q, double MsPerFrame, double AvgKB)[] encodeResults,
            (int Tiles, double TotalMs, double TotalKB)[] sweepResults,
            System.Action<string> Log) {
        Log("");
        Log("--- PHASE E: RECOMMENDATIONS -------------------------------");
        int? fits30 = null;
        int? fits60 = null;
        foreach (var r in sweepResults) {
            if (r.TotalMs <= 16) fits30 = r.Tiles;
            if (r.TotalMs <= 8) fits60 = r.Tiles;
        }

        Log($"  Phase A capture-only:    {captureFps:F1} fps");
        Log($"  Phase C capture+encode:  {combinedFps:F1} fps sustained");
        Log($"  Q=75 encode ceiling:     {1000.0 / Math.Max(0.01, encodeResults[1].MsPerFrame):F1} fps");
        Log("");
        Log("  RECOMMENDED tile count (30 fps target, 16 ms keyframe budget):");
        Log(fits30.HasValue ? $"    → {fits30} tiles" : "    → none fit budget — drop quality OR reduce resolution OR enable parallel encoding");
        Log("  RECOMMENDED tile count (60 fps target, 8 ms keyframe budget):");
        Log(fits60.HasValue ? $"    → {fits60} tiles" : "    → not achievable on this single-threaded encode loop");
        Log("");
        if (combinedFps >= 50) {
            Log("  VERDICT: This machine is FAST. Consider 60 fps target, Q=85, 432 tiles.");
        } else if (combinedFps >= 25) {
            Log("  VERDICT: This machine is COMFORTABLE for 30 fps remote control at Q=75.");
        } else if (combinedFps >= 12) {
            Log("  VERDICT: This machine is BUDGET-LIMITED. Use Q=60, lower target fps,");
            Log("           with aggressive dirty-rect optimization is essential here.");
        } else {
            Log("  VERDICT: This machine STRUGGLES with full-frame encoding. Tile-mode");
            Log("           with aggressive dirty-rect optimization is essential here.");
        }
        Log("");
        Log("  NOTE: These are SINGLE-THREADED results. Parallel tile encoding");
        Log("        (see CLAUDE.md \"Polish #...\") would multiply throughput by");
        Log("        roughly 0.7 × ProcessorCount on encode-bound machines.");
    }

    // Returns the first installed encoder for "image/jpeg"; throws if
    // none is available.
    private static ImageCodecInfo GetJpegEncoder() {
        foreach (var c in ImageCodecInfo.GetImageEncoders()) {
            if (c.MimeType == "image/jpeg") return c;
        }
        throw new Exception("JPEG encoder not found on this system.");
    }

    // Shared log sink: Log(string) forwards to BOTH Console.WriteLine and
    // the StringBuilder so output streams to the user AND ends up in the
    // .log file.
    private sealed class BenchLog {
        public StringBuilder lines = null!;
        internal void Log(string s) {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {s}";
            Console.WriteLine(line);
            lines.AppendLine(line);
        }
    }
}
