using System.Runtime.InteropServices;
using NAudio.Wave;
using VietKaraokePro.Audio;
using VietKaraokePro.Models;
using Xunit;

namespace VietKaraokePro.Tests;

/// <summary>Bài kiểm tra đóng vai thiết bị: đưa khối micro vào, lấy khối đầu ra.</summary>
public class AudioEngineTests
{
    const int Rate = 48000, N = 480;

    static VocalParams Params()
    {
        var p = Presets.Get("Karaoke gia đình").Clone();
        // tai nghe: không chống hú (tiếng thử là sóng sin đều); nghe cả giọng khô
        p.OutputKind = 0; p.AvoidDoubleVoice = false;
        return p;
    }

    static AudioEngine Engine(VocalParams p, WaveFormat? mic2 = null, WaveFormat? mic = null)
    {
        var e = new AudioEngine();
        e.SetParams(p);
        e.Prepare(mic ?? WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1), Rate, 2, 128, 10, mic2);
        return e;
    }

    static float[] Tone(int n, double hz, float amp, ref long t, int rate = Rate)
    {
        var x = new float[n];
        for (int i = 0; i < n; i++, t++) x[i] = amp * (float)Math.Sin(2 * Math.PI * hz * t / rate);
        return x;
    }

    /// <summary>Một chu kỳ thiết bị: khối stereo ra, rồi khối micro (và micro 2) vào.</summary>
    static float[] Step(AudioEngine e, float[] mic, float[]? mic2 = null)
    {
        var o = new float[N * 2];
        e.OnRender(MemoryMarshal.AsBytes(o.AsSpan()));
        e.OnCapture(MemoryMarshal.AsBytes(mic.AsSpan()));
        if (mic2 != null) e.OnCapture2(MemoryMarshal.AsBytes(mic2.AsSpan()));
        return o;
    }

    /// <summary>Chạy từng khối 10 ms trong số giây đã cho (micro ở tốc độ micRate); trả khối ra cuối.</summary>
    static float[] Run(AudioEngine e, double seconds, double hz, float amp, ref long t, int micRate = Rate)
    {
        var o = Array.Empty<float>();
        for (int b = 0; b < seconds * 100; b++) o = Step(e, Tone(micRate / 100, hz, amp, ref t, micRate));
        return o;
    }

    static float Peak(float[] x) => x.Max(Math.Abs);

    [Fact]
    public void SungToneComesOutProcessedInStereoAndMutesSilenceIt()
    {
        // micro 44.1 kHz, đầu ra 48 kHz: bộ đệm bù lệch nhịp đổi tốc độ
        const int Mic = 44100;
        var p = Params();
        using var e = Engine(p, mic: WaveFormat.CreateIeeeFloatWaveFormat(Mic, 1));
        long t = 0;
        Assert.Equal(0f, Peak(Step(e, Tone(441, 220, 0.2f, ref t, Mic))));   // bộ đệm chưa đầy
        var o = Run(e, 3.5, 220, 0.2f, ref t, Mic);
        var l = o.Where((_, i) => i % 2 == 0).ToArray();
        var r = o.Where((_, i) => i % 2 == 1).ToArray();
        Assert.True(Peak(l) > 0.05f && Peak(r) > 0.05f);
        Assert.NotEqual(l, r);                                         // vang stereo
        Assert.True(e.Chain!.PeakIn > 0.2f);                           // gain micro đã áp
        Assert.True(e.CaptureCallbacks > 0 && e.RenderCallbacks > 0);

        Assert.Equal(0, e.Underruns);
        Assert.InRange(e.FillMs, 1, 30);
        // micro chậm một nửa: bộ đệm cạn giữa khối, mỗi lần cạn được đếm và chờ đầy lại
        for (int b = 0; b < 30; b++) Step(e, Tone(220, 220, 0.2f, ref t, Mic));
        Assert.True(e.Underruns > 0);

        p.MuteMic = true; e.SetParams(p);
        Assert.True(Peak(Run(e, 4, 220, 0.2f, ref t, Mic)) < 1e-3f);   // hết cả đuôi vang

        p.MuteMic = false; e.SetParams(p);
        Assert.True(Peak(Run(e, 1, 220, 0.2f, ref t, Mic)) > 0.05f);
        e.EmergencyMute();
        Assert.Equal(0f, Peak(Step(e, Tone(441, 220, 0.2f, ref t, Mic))));   // ngay khối sau
        e.SetParams(p);                                                // MuteAll vẫn false: mở lại
        Assert.True(Peak(Run(e, 0.5, 220, 0.2f, ref t, Mic)) > 0.05f);
    }

    [Fact]
    public void SecondMicAddsItsVoice()
    {
        var p = Params();
        p.Mic2On = true;
        using var e = Engine(p, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2));
        Assert.NotNull(e.Chain2);
        long t = 0;
        float[] o = [];
        for (int b = 0; b < 3.5 * Rate / N; b++)
        {
            var v = Tone(N, 330, 0.2f, ref t);
            var stereo = new float[2 * N];
            for (int i = 0; i < N; i++) stereo[2 * i] = stereo[2 * i + 1] = v[i];
            o = Step(e, new float[N], stereo);                        // micro chính im lặng
        }
        Assert.True(Peak(o) > 0.05f);
        Assert.Equal(0f, e.Chain!.PeakIn);
    }

    [Fact]
    public void AnalyzerReceivesTheMicAsMono()
    {
        // micro 16 bit stereo: mono = trung bình hai kênh
        using var e = Engine(Params(), mic: new WaveFormat(Rate, 16, 2));
        var an = new VoiceAnalyzer { Rate = Rate };
        e.Analyzer = an;
        var pcm = new short[2 * N];
        for (int i = 0; i < N; i++) { pcm[2 * i] = 16384; pcm[2 * i + 1] = 8192; }
        for (int b = 0; b < 100; b++) e.OnCapture(MemoryMarshal.AsBytes(pcm.AsSpan()));
        e.Analyzer = null;
        e.OnCapture(MemoryMarshal.AsBytes(pcm.AsSpan()));
        Assert.Equal(1.0, an.Seconds, 3);
        Assert.All(an.Samples(), s => Assert.Equal(0.375f, s, 4));
    }

    [Fact]
    public void PreviewPlaysThroughTheChainAndEndsByItself()
    {
        using var e = Engine(Params());
        long t = 0;
        Run(e, 3.5, 0, 0, ref t);                                      // micro im lặng, ramp lên hết
        e.StartPreview(VoiceAnalyzerTests.Sung(0.5, 200));
        Assert.True(e.PreviewPlaying);
        float pk = 0;
        int blocks = 0;
        while (e.PreviewPlaying && blocks < 100) { pk = Math.Max(pk, Peak(Step(e, new float[N]))); blocks++; }
        Assert.Equal(50, blocks);                                      // 24000 mẫu / 480
        Assert.True(pk > 0.05f);
    }

    /// <summary>Thu 1 s giọng hát sau khi ramp lên hết; trả mẫu WAV và các khối ra trong lúc thu.</summary>
    static (float[] wav, float[] output) Record(VocalParams p)
    {
        using var e = Engine(p);
        long t = 0;
        Run(e, 3.5, 220, 0.2f, ref t);
        var dir = Path.Combine(Path.GetTempPath(), "vkp-thu-" + Guid.NewGuid().ToString("N"));
        var path = e.StartRecording(dir);
        Assert.True(e.IsRecording);
        var output = new List<float>();
        for (int b = 0; b < 100; b++) output.AddRange(Step(e, Tone(N, 220, 0.2f, ref t)));
        Assert.Equal(path, e.StopRecording());
        Assert.False(e.IsRecording);
        Assert.EndsWith(".wav", path);
        Assert.Equal(dir, Path.GetDirectoryName(path));
        using var rd = new WaveFileReader(path);
        Assert.Equal(Rate, rd.WaveFormat.SampleRate);
        Assert.Equal(2, rd.WaveFormat.Channels);
        var s = new float[2 * Rate];
        Assert.Equal(s.Length, rd.ToSampleProvider().Read(s.AsSpan()));
        Directory.Delete(dir, true);
        return (s, output.ToArray());
    }

    [Fact]
    public void RecordingKeepsTheDirectVoiceEvenWhenTheOutputAvoidsIt()
    {
        var p = Params();                                              // tránh trùng giọng tắt
        var (wavOff, outOff) = Record(p);
        Assert.True(Peak(wavOff) > 0.05f);
        Assert.Equal(Peak(outOff), Peak(wavOff), 3);                   // bản thu = đầu ra

        p.AvoidDoubleVoice = true;                                     // mặc định
        var (wav, output) = Record(p);
        Assert.Equal(Peak(outOff), Peak(wav), 2);
        Assert.True(Peak(output) < 0.5f * Peak(wav));                  // loa chỉ còn echo/reverb

        // "Thu âm" như MainWindow.ApplyPreset: không echo/reverb, giữ tránh trùng giọng
        var q = Presets.Get("Thu âm").Clone();
        q.MicGainDb = p.MicGainDb; q.Master = p.Master; q.OutputKind = p.OutputKind;
        q.AvoidDoubleVoice = p.AvoidDoubleVoice;
        (wav, output) = Record(q);
        Assert.True(Peak(wav) > 0.05f);
        Assert.True(Peak(output) < 1e-3f);                             // loa không phát giọng khô
    }

    /// <summary>Đo độ trễ trong khi bài kiểm tra đưa đầu ra trở lại micro sau delayMs (âm: không đưa lại).</summary>
    static (int n, double medianMs, double minMs, double maxMs, string notes) Measure(double delayMs)
    {
        using var e = Engine(Params());
        var line = new Queue<float>(new float[Math.Max(0, (int)(delayMs * Rate / 1000))]);
        var job = Task.Run(() => e.MeasureLatency(3));
        while (!job.IsCompleted)
        {
            var mic = new float[N];
            if (delayMs >= 0) for (int i = 0; i < N; i++) mic[i] = line.Dequeue();
            var o = Step(e, mic);
            for (int i = 0; i < N; i++) line.Enqueue(o[2 * i]);
        }
        return job.Result;
    }

    [Fact]
    public void LatencyIsTimedOnTheCaptureClock()
    {
        var r = Measure(30);
        Assert.Equal(3, r.n);
        Assert.InRange(r.medianMs, 29.5, 31);
        Assert.InRange(r.minMs, 29.5, r.medianMs);

        r = Measure(-1);
        Assert.Equal(0, r.n);
        Assert.NotEmpty(r.notes);
    }

    [Fact]
    public void WithoutRunningAudioRecordingAndLatencyRefuse()
    {
        using var e = new AudioEngine();
        Assert.False(e.Running);
        Assert.Throws<InvalidOperationException>(() => e.StartRecording(Path.GetTempPath()));
        var r = e.MeasureLatency(7);
        Assert.Equal(0, r.n);
        Assert.NotEmpty(r.notes);
    }

    [Fact]
    public void HowlingToneIsReportedThroughTheEngine()
    {
        var p = Params();
        p.OutputKind = 2;                                              // loa USB: chống hú bật
        using var e = Engine(p);
        var heard = new List<float>();
        e.Howl += (hz, _) => heard.Add(hz);
        long t = 0;
        Run(e, 2, 1000, 0.3f, ref t);
        Assert.NotEmpty(heard);
        Assert.InRange(heard[0], 980, 1020);
    }
}
