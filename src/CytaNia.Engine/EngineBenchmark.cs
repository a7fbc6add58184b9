/*
 * Times one decode of a speech clip on a warmed-up Whisper decoder and reports real-time speed
 * along with the backend and device. Any exception becomes a failed result that carries its
 * message.
 */
using CytaNia.Engine.Stt;

namespace CytaNia.Engine;
public static class EngineBenchmark
{
    public static BenchmarkResult MeasureLoadedRuntime(string modelPath, float[] speechSamples, int sampleRate)
    {
        try {
            WhisperRuntime.Initialize();
            using var factory = WhisperRuntime.CreateFactory(modelPath, true);
            using var decoder = new UtteranceDecoder(factory, "en", null, Math.Clamp(Environment.ProcessorCount-2, 2, 8));
            // Decodes half a second of silence first, so that one-time startup cost stays out of
            // the timed run.
            decoder.Decode(new float[sampleRate/2]);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var result = decoder.Decode(speechSamples);
            stopwatch.Stop();
            // This gives audio seconds per wall-clock second: 10 s of audio decoded in 2 s gives
            // 5.0. The .001 floor avoids division by zero.
            var speed = speechSamples.Length/(double)sampleRate/Math.Max(.001, stopwatch.Elapsed.TotalSeconds);
            var report = WhisperRuntime.DescribeRuntime();
            var ok = result.Text.Length>0;
            return new(report.Backend, report.DeviceName, speed, stopwatch.Elapsed, ok, ok?null:"no text decoded");
        } catch (Exception ex) { return new(WhisperRuntime.LoadedBackend, null, 0, TimeSpan.Zero, false, ex.Message); }
    }
    public static float[] LoadWavMono16k(string path) { using var stream = File.OpenRead(path); var parser = new Whisper.net.Wave.WaveParser(stream); parser.Initialize(); return parser.GetAvgSamples(); }
}
