using VietKaraokePro.Audio;
using Xunit;

namespace VietKaraokePro.Tests;

/// <summary>Chống hú: tìm đỉnh tần số kéo dài, đặt notch, báo người dùng.</summary>
public class AntiFeedbackTests
{
    static (List<(float hz, bool sev)> hits, float outRms, AntiFeedback af) Feed(Func<int, float> x, double seconds)
    {
        var af = new AntiFeedback(48000);
        var hits = new List<(float, bool)>();
        af.PhatHien += (hz, sev) => hits.Add((hz, sev));
        int n = (int)(seconds * 48000);
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            float y = af.Process(x(i));
            if (i >= n - 9600) sum += y * y;                 // 0.2 s cuối
        }
        return (hits, (float)Math.Sqrt(sum / 9600), af);
    }

    [Fact]
    public void SustainedToneIsFoundAndNotchedButNoiseIsLeftAlone()
    {
        // −20 dBFS: chưa nghiêm trọng, nên chỉ có notch cắt (không hãm gain)
        var (hits, rms, af) = Feed(i => 0.1f * (float)Math.Sin(2 * Math.PI * 1000 * i / 48000), 2);
        Assert.NotEmpty(hits);
        Assert.All(hits, h => { Assert.InRange(h.hz, 980, 1020); Assert.False(h.sev); });
        Assert.Equal(1, af.SoNotch);
        Assert.Equal(1f, af.DuckGain, 3);
        Assert.True(rms < 0.1f / Math.Sqrt(2) / 2, "notch phải cắt hơn 6 dB, còn " + rms);

        var rnd = new Random(3);
        (hits, _, af) = Feed(_ => (float)(rnd.NextDouble() * 0.6 - 0.3), 2);
        Assert.Empty(hits);
        Assert.Equal(0, af.SoNotch);
    }

    [Fact]
    public void SevereHowlDucksTheMic()
    {
        var (hits, _, af) = Feed(i => 0.7f * (float)Math.Sin(2 * Math.PI * 2500 * i / 48000), 1);
        Assert.Contains(hits, h => h.sev);
        Assert.True(af.DuckGain < 0.5f);
    }
}
