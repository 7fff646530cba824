using VietKaraokePro.Audio;
using Xunit;

namespace VietKaraokePro.Tests;

/// <summary>AUTO SOUND: phân tích bản hát thử và đề xuất thông số.</summary>
public class VoiceAnalyzerTests
{
    /// <summary>Giọng hát giả: hài âm f0, câu hát 3 s nghỉ 1 s, to nhỏ lên xuống, trên nền ồn nhỏ.</summary>
    internal static float[] Sung(double seconds, double f0, int rate = 48000)
    {
        var rnd = new Random(7);
        var x = new float[(int)(seconds * rate)];
        double ph = 0;
        for (int i = 0; i < x.Length; i++)
        {
            double t = (double)i / rate;
            ph += 2 * Math.PI * f0 / rate;
            double env = t % 4 < 3 ? 0.05 + 0.2 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * t / 3)) : 0;
            double v = Math.Sin(ph) + 0.5 * Math.Sin(2 * ph) + 0.3 * Math.Sin(3 * ph) + 0.15 * Math.Sin(4 * ph);
            x[i] = (float)(env * v + 0.001 * (rnd.NextDouble() * 2 - 1));
        }
        return x;
    }

    [Fact]
    public void TwentySecondsOfSingingIsAnalysedAsAFemaleVoice()
    {
        var an = new VoiceAnalyzer();
        var x = Sung(20, 200);
        for (int i = 0; i < x.Length; i += 480) an.Add(x[i..Math.Min(x.Length, i + 480)], Math.Min(480, x.Length - i));
        var a = an.Analyze();
        Assert.True(a.Ok, a.Error);
        Assert.InRange(a.F0, 190, 210);
        Assert.Equal("giọng nữ", a.VoiceType);
        Assert.InRange(a.NoiseDb, -75, -55);
        Assert.InRange(a.VoicedPct, 50, 80);
    }

    [Fact]
    public void ATakeUnderFiveSecondsIsRefused()
    {
        var an = new VoiceAnalyzer();
        var x = Sung(3, 200);
        an.Add(x, x.Length);
        var a = an.Analyze();
        Assert.False(a.Ok);
        Assert.Contains("quá ngắn", a.Error);
    }

    [Fact]
    public void SuggestionStaysInRangeWithANoteForEachDecision()
    {
        var an = new VoiceAnalyzer();
        var x = Sung(20, 200);
        an.Add(x, x.Length);
        var notes = new List<string>();
        var cur = new VocalParams { EchoLevel = 0.9f, EchoFeedback = 0.8f };
        var v = VoiceAnalyzer.Suggest(cur, an.Analyze(), notes);
        Assert.InRange(v.MicGainDb, -12, 30);
        Assert.InRange(v.GateDb, -80, -30);
        Assert.Equal(125f, v.HighPassHz);                   // 62% của 200 Hz, làm tròn 5 Hz
        Assert.True(v.EchoLevel <= 0.4f && v.EchoFeedback <= 0.45f);
        Assert.Equal(0.9f, cur.EchoLevel);                  // không sửa thông số đang dùng
        foreach (var k in new[] { "Mic Gain", "Noise Gate", "lọc trầm", "Bass", "De-esser", "Compressor", "Reverb" })
            Assert.Contains(notes, n => n.Contains(k));

        // giọng nhỏ nhưng đỉnh đã cao: gain chỉ tăng tới khi đỉnh chạm −3 dBFS; quá tải thì nhắc
        notes.Clear();
        v = VoiceAnalyzer.Suggest(cur, new VoiceAnalysis { VoiceDb = -30, PeakDb = -10, QuietVoiceDb = -40, NoiseDb = -60, ClipCount = 3,
                                                           LowMidRel = 5, PresRel = -7 }, notes);
        Assert.Equal(7f, v.MicGainDb);
        Assert.Equal(-2f, v.MidDb);                         // trung trầm dư 5 dB: cắt Mid
        Assert.Equal(-44f, v.GateDb);
        Assert.Contains(notes, n => n.Contains("quá tải"));
        Assert.DoesNotContain(notes, n => n.Contains("lọc trầm"));  // chưa rõ cao độ
    }
}
