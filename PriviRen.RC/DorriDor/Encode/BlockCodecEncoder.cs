using PriviRen.RC;
using PriviRen.RC.Codec;

namespace DorriDor.Encode;

/// <summary>
/// The PRB-1 block codec in the encoder slot "block": <see cref="BlockFrameEncoder"/> output sent as
/// packet type 13. It decides turbo (5-bit colour) from <see cref="ScreenSettings.Turbo"/>, in Auto by
/// how much of the screen keeps changing, and keeps the viewer's rings in step: a frame that was not
/// committed as sent starts a fresh stream, whose first frame carries RESET and every block.
/// </summary>
internal sealed class BlockCodecEncoder : IFrameEncoder
{
    private readonly Action<string> _log;
    private readonly int _keyFrameSeconds;
    private BlockFrameEncoder? _enc;
    private bool _uncommitted;
    private bool _keyPending = true;
    private string _keyReason = "session start";
    private bool _turbo;
    private long _busySince;
    private long _calmSince;
    private (int w, int h) _refusedSize;

    public BlockCodecEncoder(Action<string> log, ScreenSettings settings)
    {
        _log = log;
        _keyFrameSeconds = settings.KeyFrameSeconds;
        _enc = new BlockFrameEncoder(_keyFrameSeconds);
    }

    public string Name => "PRB-BLOCK";

    public string Slot => EncoderSlots.Block;

    public string Codec => "PRB-1";

    public string SubMode => _turbo ? "TURBO" : "HIGH";

    /// <summary>PRB-1 carries sizes up to 65535 a side and 65535 blocks of 16×16.</summary>
    public bool CanEncode(int width, int height) =>
        width is > 0 and <= 65535 && height is > 0 and <= 65535 &&
        (long)((width + BlockCodec.BlockSize - 1) / BlockCodec.BlockSize) *
        ((height + BlockCodec.BlockSize - 1) / BlockCodec.BlockSize) <= BlockCodec.MaxBlocksPerFrame;

    public void OnActivated() => RequestKeyframe("took over from the tile codec");

    public void OnDeactivated()
    {
        _busySince = 0;
        _calmSince = 0;
    }

    public void RequestKeyframe(string why)
    {
        _keyPending = true;
        _keyReason = why;
    }

    public EncodedFrame Encode(in FrameToEncode frame, ScreenSettings settings)
    {
        var bmp = frame.Pixels;
        if (bmp is null || _enc is null)
            return EncodedFrame.Unavailable;

        if (_uncommitted)
        {
            _uncommitted = false;
            _enc = new BlockFrameEncoder(_keyFrameSeconds);
            _log("[BLOCK] The last frame was not sent — starting a fresh stream (RESET and every block).");
        }

        bool turbo = settings.Turbo switch
        {
            TurboMode.On => true,
            TurboMode.Off => false,
            _ => AutoTurbo(settings),
        };
        if (turbo != _turbo)
        {
            _turbo = turbo;
            _log($"[BLOCK] Turbo {(turbo ? "ON" : "OFF")} ({settings.Turbo}) — the next frame is a keyframe.");
        }

        bool forceKey = _keyPending;
        var wire = _enc.EncodeFrame(bmp, forceKey, turbo, out int blocks, out bool consumedKey, out bool unsupported);
        if (unsupported)
        {
            if (_refusedSize != (bmp.Width, bmp.Height))
            {
                _refusedSize = (bmp.Width, bmp.Height);
                _log($"[BLOCK] {bmp.Width}x{bmp.Height} is past what PRB-1 carries — nothing encoded.");
            }
            return EncodedFrame.Unavailable;
        }
        if (consumedKey)
        {
            _keyPending = false;
            _log($"[BLOCK-KEY] blocks={blocks} why={_keyReason}");
        }

        var st = _enc.LastStats;
        if (!st.KeyFrame)
        {
            int cols = (bmp.Width + BlockCodec.BlockSize - 1) / BlockCodec.BlockSize;
            int rows = (bmp.Height + BlockCodec.BlockSize - 1) / BlockCodec.BlockSize;
            NoteDirty((double)blocks / (cols * rows), settings);
        }

        if (wire is null)
            return EncodedFrame.Nothing;
        _uncommitted = true;
        return EncodedFrame.Send(13, wire, blocks);
    }

    public void Commit() => _uncommitted = false;

    /// <summary>Drops the encoder's frame and ring buffers; the encoder gives no frames after this.</summary>
    public void Dispose() => _enc = null;

    /// <summary>Tracks how long the screen has been busy (changed fraction at or above the enter fraction) or calm.</summary>
    private void NoteDirty(double fraction, ScreenSettings st)
    {
        long now = MonoClock.Ticks;
        if (fraction >= st.TurboAutoEnterFraction)
        {
            _calmSince = 0;
            if (_busySince == 0) _busySince = now;
        }
        else
        {
            _busySince = 0;
            if (_calmSince == 0) _calmSince = now;
        }
    }

    /// <summary>Auto: turbo goes on once the screen has stayed busy for the enter time, and off once it has stayed calm as long.</summary>
    private bool AutoTurbo(ScreenSettings st)
    {
        long hold = (long)(st.TurboAutoEnterSeconds * TimeSpan.TicksPerSecond);
        long now = MonoClock.Ticks;
        if (!_turbo && _busySince != 0 && now - _busySince >= hold) return true;
        if (_turbo && _calmSince != 0 && now - _calmSince >= hold) return false;
        return _turbo;
    }
}
