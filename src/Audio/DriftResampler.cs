/*
 * Bridges an input stream to an output clock running at a slightly different rate. Write appends
 * samples to a power-of-two ring buffer. Read interpolates a block out of it at a ratio that is
 * nudged so the unread amount stays near TargetFill. Only the write position is shared between the
 * two sides, and it is accessed through Interlocked.
 */
namespace VietKaraokePro.Audio;

/// <summary>Bộ đệm vòng + nội suy Hermite với tỉ lệ đọc điều chỉnh để giữ mức đệm ổn định (chống lệch nhịp xuyên phiên).</summary>
public sealed class DriftResampler
{
    /// <summary>
    /// The ring holds 131072 samples (about 2.7 s at 48 kHz); indices are masked, so the long
    /// positions never need wrapping.
    /// </summary>
    private const int Mask = (1 << 17) - 1;
    private readonly float[] buf = new float[1 << 17];
    private long wr;
    private long rdInt;
    private double frac;
    private readonly double baseRatio;
    private double corr;
    private readonly double fsIn;
    public double TargetFill;
    public double Ratio => baseRatio * (1 + corr);
    public double FillMs => Fill / fsIn * 1000.0;
    public double Fill => Interlocked.Read(ref wr) - rdInt - frac;
    public int Underruns, Overruns;
    private bool primed;

    public DriftResampler(double fsIn, double fsOut, double targetMs)
    {
        this.fsIn = fsIn;
        baseRatio = fsIn / fsOut;
        // The target is stored in input samples: 40 ms at 48 kHz is 1920.
        TargetFill = targetMs * fsIn / 1000.0;
    }

    public void Write(float[] src, int n)
    {
        long w0 = Interlocked.Read(ref wr);
        for (int i = 0; i < n; i++) buf[(w0 + i) & Mask] = src[i];
        // The new position is published only after the samples are stored.
        Interlocked.Exchange(ref wr, w0 + n);
    }

    public void Read(float[] dst, int n)
    {
        long w0 = Interlocked.Read(ref wr);
        double fill = w0 - rdInt - frac;

        // Outputs silence until the target amount has built up, at the start and again after every
        // underrun.
        if (!primed)
        {
            if (fill < TargetFill)
            {
                System.Array.Clear(dst, 0, n);
                return;
            }
            primed = true;
        }

        // quá lề: trả về gần mức đệm mục tiêu
        if (fill > TargetFill + fsIn * 0.08 + n * baseRatio)
        {
            long keep = (long)(w0 - TargetFill);
            rdInt = keep; frac = 0; Overruns++;
            corr = 0;
            fill = w0 - rdInt;
        }

        double err = (fill - TargetFill) / fsIn; // giây thừa (+) hoặc thiếu (−)
        // A slow integral term (limited to ±0.4%) tracks clock drift, while a clamped proportional
        // term (±1%) corrects quickly; for example, a 10 ms surplus reads 0.5% faster.
        corr += err * 0.00002;
        corr = Math.Max(-0.004, Math.Min(0.004, corr));
        double ratio = baseRatio * (1.0 + corr + Math.Max(-0.01, Math.Min(0.01, err * 0.5)));

        for (int i = 0; i < n; i++)
        {
            // Interpolation needs samples rdInt-1 through rdInt+2, so output stops while fewer
            // samples are available; running dry anywhere in the block counts once and re-primes.
            if (rdInt + 3 >= w0)
            {
                dst[i] = 0;
                if (primed) { Underruns++; primed = false; }
                continue;
            }
            float pm1 = buf[(rdInt - 1) & Mask], p0 = buf[rdInt & Mask], p1 = buf[(rdInt + 1) & Mask], p2 = buf[(rdInt + 2) & Mask];
            float t = (float)frac;
            // Cubic Hermite interpolation between p0 and p1 at fraction t.
            float c0 = 0.5f * (p1 - pm1), c1 = pm1 - 2.5f * p0 + 2 * p1 - 0.5f * p2, c2 = 0.5f * (p2 - pm1) + 1.5f * (p0 - p1);
            dst[i] = ((c2 * t + c1) * t + c0) * t + p0;
            frac += ratio;
            long adv = (long)frac;
            rdInt += adv;
            frac -= adv;
        }
    }

    public void Reset()
    {
        long w0 = Interlocked.Read(ref wr);
        // Discards everything unread and waits for the buffer to prime again.
        rdInt = w0; frac = 0; corr = 0; primed = false;
    }
}
