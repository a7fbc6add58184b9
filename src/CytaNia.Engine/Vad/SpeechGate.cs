/*
 * Wraps a CPU-only Whisper voice-activity detector behind one lock. Callers can ask whether a
 * sample window ends in speech, or how much of a clip is voiced. Each detection call resets the
 * detector state first. If detection fails, it falls back to an energy check or treats the whole
 * clip as voiced.
 */
using Whisper.net;
using Whisper.net.Wave;

namespace CytaNia.Engine.Vad;

public sealed class SpeechGate : IDisposable
{
    private readonly WhisperVadProcessor _processor;
    private readonly object _gate = new();
    public SpeechGate(string vadModelPath)
    {
        var factory = WhisperVadFactory.FromPath(vadModelPath);
        _processor = factory.CreateBuilder()
            .WithThreads(1).WithUseGpu(false).WithThreshold(.5f)
            .WithMinSpeechDuration(TimeSpan.FromMilliseconds(90))
            .WithMinSilenceDuration(TimeSpan.FromMilliseconds(120))
            .WithSpeechPadding(TimeSpan.FromMilliseconds(30)).Build();
    }

    public TailAnalysis AnalyzeWindow(float[] window, int sampleRate)
    {
        lock(_gate)
        {
            IReadOnlyList<VadSegmentData> segments;
            try { _processor.ResetState(); segments = _processor.DetectSpeech(window); }
            catch (Exception) {
                // The fallback takes the RMS of the last fifth of a second (sampleRate/5 samples).
                // Above 0.015 counts as speech with no trailing silence; otherwise it reports 1000
                // ms of silence.
                var rms = Rms(window.AsSpan(Math.Max(0, window.Length-sampleRate/5)));
                return new(rms>.015, rms>.015?0:1000, 0);
            }
            var totalMs=window.Length*1000d/sampleRate; double voiced=0,last=-1;
            foreach(var s in segments){voiced+=(s.End-s.Start).TotalMilliseconds; last=Math.Max(last,s.End.TotalMilliseconds);}
            // A 2000 ms window whose last segment ends at 1900 ms has 100 ms trailing, which is
            // under 200, so it still counts as speaking. With no segments, the whole window is
            // trailing silence.
            var trailing=last<0?totalMs:Math.Max(0,totalMs-last);
            return new(last>=0 && trailing<200,trailing,voiced);
        }
    }
    public double MeasureVoicedMs(float[] samples,int sampleRate)
    {
        lock(_gate)
        {
            try { _processor.ResetState(); return _processor.DetectSpeech(samples).Sum(s=>(s.End-s.Start).TotalMilliseconds); }
            catch (Exception) { return samples.Length*1000d/sampleRate; }
        }
    }
    public static float Rms(ReadOnlySpan<float> samples)
    {
        if(samples.Length==0) return 0; double sum=0; foreach(var s in samples) sum+=s*s; return (float)Math.Sqrt(sum/samples.Length);
    }
    public void Dispose() { lock(_gate) _processor.Dispose(); }
}
