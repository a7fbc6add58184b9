/*
 * Loads three WAV cues from application pack resources into memory at construction and plays them
 * through NAudio on thread-pool work items. Play checks Enabled and Volume before queueing. The
 * worker reads Volume again, so a change made before it runs still takes effect. Playback is
 * serialized by one lock, so overlapping requests play one after another rather than mixing.
 */
using System.IO;
using System.Windows;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CytaNia.App.Services;

/// <summary>
/// Plays the app's short sound cues from embedded WAV assets on a background thread;
/// enable + volume are applied at play time.
/// </summary>
public sealed class SoundService : IDisposable
{
    private readonly Dictionary<AppSound, byte[]> _wavs = new();
    private readonly object _gate = new();

    /// <summary>
    /// Length of each cue: 170ms (start-listening), 130ms (stop-done), 160ms (any other).
    /// </summary>
    public TimeSpan DurationOf(AppSound sound) => sound switch
    {
        AppSound.StartListening => TimeSpan.FromMilliseconds(170),
        AppSound.StopDone => TimeSpan.FromMilliseconds(130),
        _ => TimeSpan.FromMilliseconds(160),
    };

    public bool Enabled { get; set; } = true;
    /// <summary>Master volume 0-1, applied immediately in the player (no re-render).</summary>
    public double Volume { get; set; } = 0.5;

    public SoundService()
    {
        Load(AppSound.StartListening, "start-listening.wav");
        Load(AppSound.StopDone, "stop-done.wav");
        Load(AppSound.GentleError, "gentle-error.wav");
    }

    private void Load(AppSound sound, string fileName)
    {
        try
        {
            var info = Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/Sounds/{fileName}"));
            // A missing resource leaves the cue out of _wavs, so Play for that cue silently does
            // nothing.
            if (info is null) return;
            using var stream = info.Stream;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The bytes are copied into memory once, so each playback can wrap a fresh
            // MemoryStream without reopening the resource.
            _wavs[sound] = ms.ToArray();
        }
        catch (Exception exception)
        {
            FileLog.Warn($"sound load failed {fileName}: {exception.Message}");
        }
    }

    public void Play(AppSound sound)
    {
        // Volumes at or below 0.001 count as muted and skip the thread-pool hop entirely.
        if (!Enabled || Volume <= 0.001) return;
        if (!_wavs.TryGetValue(sound, out var bytes)) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                lock (_gate) // serialize over one shared device
                {
                    using var stream = new MemoryStream(bytes);
                    using var reader = new WaveFileReader(stream);
                    var volume = new VolumeSampleProvider(reader.ToSampleProvider())
                    {
                        Volume = (float)Math.Clamp(Volume, 0, 1),
                    };
                    using var device = new WaveOutEvent { DesiredLatency = 80 };
                    device.Init(volume);
                    // The polling loop below keeps the lock and the device alive until playback
                    // ends, checking every 15ms, so the device is disposed only after the cue has
                    // finished.
                    device.Play();
                    while (device.PlaybackState == PlaybackState.Playing) Thread.Sleep(15);
                }
            }
            catch (Exception exception) { FileLog.Warn($"sound play failed: {exception.Message}"); }
        });
    }

    public void Dispose()
    {
    }
}
