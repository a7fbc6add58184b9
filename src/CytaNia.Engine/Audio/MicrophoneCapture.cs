/*
 * Records 16-bit mono audio at 16 kHz from a Windows capture device through NAudio and raises each
 * buffer as an array of floats between -1 and 1. The recorder sits behind an interface, and a
 * factory creates each instance. Start and Stop share one lock. Start first tears down any running
 * recorder, then configures a new one, subscribes handlers and starts it, storing it only once
 * starting succeeds. Teardown unsubscribes, stops and disposes, ignoring errors from each step. A
 * stop that reports an exception is forwarded to CaptureFailed.
 */
using NAudio.Wave;

namespace CytaNia.Engine.Audio;

/// <summary>
/// Exposes just the recorder members this class uses, so the internal constructor can accept any
/// implementation.
/// </summary>
internal interface IWaveInput : IDisposable
{
    int DeviceNumber { get; set; }

    WaveFormat WaveFormat { get; set; }

    int BufferMilliseconds { get; set; }

    int NumberOfBuffers { get; set; }

    event EventHandler<WaveInEventArgs>? DataAvailable;

    event EventHandler<StoppedEventArgs>? RecordingStopped;

    void StartRecording();

    void StopRecording();
}

internal sealed class NAudioWaveInput : IWaveInput
{
    private readonly WaveInEvent _inner = new();

    public int DeviceNumber
    {
        get => _inner.DeviceNumber;
        set => _inner.DeviceNumber = value;
    }

    public WaveFormat WaveFormat
    {
        get => _inner.WaveFormat;
        set => _inner.WaveFormat = value;
    }

    public int BufferMilliseconds
    {
        get => _inner.BufferMilliseconds;
        set => _inner.BufferMilliseconds = value;
    }

    public int NumberOfBuffers
    {
        get => _inner.NumberOfBuffers;
        set => _inner.NumberOfBuffers = value;
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable
    {
        add => _inner.DataAvailable += value;
        remove => _inner.DataAvailable -= value;
    }

    public event EventHandler<StoppedEventArgs>? RecordingStopped
    {
        add => _inner.RecordingStopped += value;
        remove => _inner.RecordingStopped -= value;
    }

    public void StartRecording() => _inner.StartRecording();

    public void StopRecording() => _inner.StopRecording();

    public void Dispose() => _inner.Dispose();
}

/// <summary>Captures mono 16 kHz PCM16 from the selected Windows capture device.</summary>
public sealed class MicrophoneCapture : IDisposable
{
    public const int SampleRate = 16000;

    private readonly object _gate = new();
    private readonly Func<IWaveInput> _createWaveInput;
    private IWaveInput? _waveIn;

    /// <summary>Raised with normalized mono samples (-1..1).</summary>
    public event Action<float[]>? SamplesAvailable;

    /// <summary>
    /// Raised only when the recorder stops with an exception; a normal stop raises nothing.
    /// </summary>
    public event Action<Exception>? CaptureFailed;

    public MicrophoneCapture() : this(static () => new NAudioWaveInput())
    {
    }

    internal MicrophoneCapture(Func<IWaveInput> createWaveInput)
    {
        _createWaveInput = createWaveInput ?? throw new ArgumentNullException(nameof(createWaveInput));
    }

    public static IReadOnlyList<MicDevice> ListDevices()
    {
        // The default entry uses -1, which Start passes straight through as DeviceNumber.
        var devices = new List<MicDevice>
        {
            new(-1, "System default microphone")
        };

        for (var device = 0; device < WaveInEvent.DeviceCount; device++)
        {
            var caps = WaveInEvent.GetCapabilities(device);
            devices.Add(new MicDevice(device, caps.ProductName));
        }

        return devices;
    }

    public void Start(int deviceNumber)
    {
        lock (_gate)
        {
            // Stopping first keeps at most one recorder live per instance.
            StopLocked();

            var waveIn = _createWaveInput();
            try
            {
                waveIn.DeviceNumber = deviceNumber;
                waveIn.WaveFormat = new WaveFormat(SampleRate, 16, 1);
                waveIn.BufferMilliseconds = 32;
                waveIn.NumberOfBuffers = 4;
                waveIn.DataAvailable += OnData;
                waveIn.RecordingStopped += OnStopped;
                waveIn.StartRecording();
            }
            catch
            {
                // On a failed setup the recorder was never stored, so _waveIn stays null; it is
                // detached and disposed without a stop call and the exception is rethrown.
                TryDetachAndDispose(waveIn, stopRecording: false);
                throw;
            }

            _waveIn = waveIn;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopLocked();
        }
    }

    private void StopLocked()
    {
        if (_waveIn is null) return;

        var waveIn = _waveIn;
        // The field is cleared before teardown so it never refers to a disposed recorder.
        _waveIn = null;
        TryDetachAndDispose(waveIn, stopRecording: true);
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Two bytes per sample; an odd trailing byte is dropped.
        var sampleCount = e.BytesRecorded / 2;
        if (sampleCount == 0) return;

        var samples = new float[sampleCount];
        for (var index = 0; index < sampleCount; index++)
        {
            // Little-endian bytes, with the short cast restoring the sign: bytes 0x00, 0x80 give
            // -32768, or -1.0, and 0xFF, 0x7F give 32767, about 0.99997.
            var pcm = (short)(e.Buffer[index * 2] | (e.Buffer[index * 2 + 1] << 8));
            samples[index] = pcm / 32768f;
        }

        // Handlers run on whichever thread the recorder raises data on, outside the lock.
        SamplesAvailable?.Invoke(samples);
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            CaptureFailed?.Invoke(e.Exception);
        }
    }

    private void TryDetachAndDispose(IWaveInput waveIn, bool stopRecording)
    {
        // Each step has its own try so one failure cannot skip the later ones.
        try { waveIn.DataAvailable -= OnData; } catch (Exception) { }
        try { waveIn.RecordingStopped -= OnStopped; } catch (Exception) { }
        if (stopRecording)
        {
            try { waveIn.StopRecording(); } catch (Exception) { }
        }
        try { waveIn.Dispose(); } catch (Exception) { }
    }

    /// <summary>
    /// Only stops recording; the factory is kept, so Start can be called again afterwards.
    /// </summary>
    public void Dispose() => Stop();
}
