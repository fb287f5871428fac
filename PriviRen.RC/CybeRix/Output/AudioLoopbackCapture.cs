using NAudio.Dmo;
using NAudio.Wave;

namespace CybeRix.Output;

/// <summary>
/// What this computer's speakers play, captured by WASAPI loopback on the default output
/// device and handed out as interleaved 16-bit PCM at the device's own rate and channel count
/// (the form DorriDor's audio player reads from the DDUserAudio pipe).
/// </summary>
internal sealed class AudioLoopbackCapture : IDisposable
{
    // Audio nobody drained for this long is dropped rather than kept growing.
    private const int MaxBufferedSeconds = 2;

    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly MemoryStream _pending = new();
    private WasapiLoopbackCapture? _capture;
    private bool _float;
    private int _maxPending;

    /// <summary>A capture that logs through <paramref name="log"/>; nothing runs until <see cref="Start"/>.</summary>
    public AudioLoopbackCapture(Action<string> log) => _log = log;

    /// <summary>Samples per second of the PCM handed out.</summary>
    public int SampleRate { get; private set; }

    /// <summary>Interleaved channels of the PCM handed out.</summary>
    public int Channels { get; private set; }

    /// <summary>Start capturing. False (and logged) when there is no loopback device or its format
    /// is neither 32-bit float nor 16-bit PCM.</summary>
    public bool Start()
    {
        WasapiLoopbackCapture? capture = null;
        try
        {
            capture = new WasapiLoopbackCapture();
            WaveFormat format = capture.WaveFormat;
            Guid sub = format is WaveFormatExtensible ext ? ext.SubFormat : Guid.Empty;
            bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat || sub == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
            bool isPcm = format.Encoding == WaveFormatEncoding.Pcm || sub == AudioMediaSubtypes.MEDIASUBTYPE_PCM;
            if (!(isFloat && format.BitsPerSample == 32) && !(isPcm && format.BitsPerSample == 16))
            {
                _log($"[AUDIO] Loopback format {format} is not supported.");
                capture.Dispose();
                return false;
            }
            _float = isFloat;
            SampleRate = format.SampleRate;
            Channels = format.Channels;
            _maxPending = SampleRate * Channels * 2 * MaxBufferedSeconds;
            capture.DataAvailable += OnData;
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) _log("[AUDIO] Loopback capture stopped: " + e.Exception.Message);
            };
            capture.StartRecording();
            _capture = capture;
            _log($"[AUDIO] Loopback capture started ({SampleRate}Hz {Channels}ch {(isFloat ? "float32" : "PCM16")}).");
            return true;
        }
        catch (Exception ex)
        {
            _log($"[AUDIO] Loopback capture unavailable ({ex.GetType().Name}: {ex.Message}).");
            try { capture?.Dispose(); } catch { }
            return false;
        }
    }

    /// <summary>The PCM16 captured since the last call; null when there is none yet.</summary>
    public byte[]? Drain()
    {
        lock (_gate)
        {
            if (_pending.Length == 0) return null;
            byte[] bytes = _pending.ToArray();
            _pending.SetLength(0);
            return bytes;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        lock (_gate)
        {
            if (_pending.Length + e.BytesRecorded > _maxPending) _pending.SetLength(0);
            if (!_float)
            {
                _pending.Write(e.Buffer, 0, e.BytesRecorded);
                return;
            }
            var pcm = new byte[e.BytesRecorded / 2];
            for (int i = 0, o = 0; i + 4 <= e.BytesRecorded; i += 4, o += 2)
            {
                float f = Math.Clamp(BitConverter.ToSingle(e.Buffer, i), -1f, 1f);
                short s = (short)(f * short.MaxValue);
                pcm[o] = (byte)s;
                pcm[o + 1] = (byte)(s >> 8);
            }
            _pending.Write(pcm, 0, pcm.Length);
        }
    }

    /// <summary>Stop capturing and release the device.</summary>
    public void Dispose()
    {
        WasapiLoopbackCapture? capture = _capture;
        _capture = null;
        if (capture == null) return;
        try { capture.StopRecording(); } catch { }
        capture.Dispose();
    }
}
