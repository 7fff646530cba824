/*
 * Per-sample vocal processing blocks: biquad filters, a gate, compressor, de-esser, echo, stereo
 * reverb and a peak limiter, plus dB helpers and the in-place FFT used by the analyser. Most
 * blocks keep envelope and filter state between Process calls, so each instance must be fed one
 * continuous stream. Time constants go through Db.Coef, which turns milliseconds into a one-pole
 * factor. The recurring pattern a + (env - a) * coef moves env a fraction 1 - coef toward the
 * input on each sample.
 */
namespace VietKaraokePro.Audio;

public static class Db
{
    public static float ToGain(float db) => (float)Math.Pow(10, db / 20.0);
    /// <summary>
    /// Gains at or below 1e-9 return a fixed -180 dB instead of the logarithm of zero.
    /// </summary>
    public static float FromGain(float g) => g <= 1e-9f ? -180f : (float)(20 * Math.Log10(g));
    /// <summary>
    /// Gives a one-pole coefficient that covers about 63% of a step in ms milliseconds; for
    /// example, 1 ms at 48 kHz gives exp(-1/48) ≈ 0.979. Zero or negative ms gives 0, which is an
    /// instant jump.
    /// </summary>
    public static float Coef(float ms, float fs) => ms <= 0 ? 0f : (float)Math.Exp(-1.0 / (ms * 0.001 * fs));
}

public sealed class Biquad
{
    public enum Kieu { ThongThap, ThongCao, Peak, LowShelf, HighShelf, Notch, ThongDai }
    private double b0 = 1, b1, b2, a1, a2, x1, x2, y1, y2;
    public Kieu Loai;
    public double F, Q, G;
    private bool _init;
    private double _fs;

    /// <summary>
    /// The constructor designs the filter at 48 kHz; other sample rates need Set with the real fs.
    /// </summary>
    public Biquad(Kieu k, double f, double q, double gainDb = 0) { Loai = k; Set(f, q, gainDb, 48000); }

    public void Set(double f, double q, double gainDb, double fs)
    {
        // Coefficients are recomputed only when a parameter changes, so Set can be called on every
        // block.
        if (_init && f == F && q == Q && gainDb == G && fs == _fs) return;
        _init = true; F = f; Q = q; G = gainDb; _fs = fs;
        // Frequency is kept in [10 Hz, 0.45 fs] and Q at no less than 0.05 so the formulas stay
        // finite. gainDb only affects Peak and the two shelves.
        f = Math.Max(10, Math.Min(f, fs * 0.45));
        double A = Math.Pow(10, gainDb / 40.0);
        double w = 2 * Math.PI * f / fs, cw = Math.Cos(w), al = Math.Sin(w) / (2 * Math.Max(q, 0.05));
        double n0, n1, n2, d0, d1, d2;
        switch (Loai)
        {
            case Kieu.ThongThap: n0 = (1 - cw) / 2; n1 = 1 - cw; n2 = (1 - cw) / 2; d0 = 1 + al; d1 = -2 * cw; d2 = 1 - al; break;
            case Kieu.ThongCao: n0 = (1 + cw) / 2; n1 = -(1 + cw); n2 = (1 + cw) / 2; d0 = 1 + al; d1 = -2 * cw; d2 = 1 - al; break;
            case Kieu.ThongDai: n0 = al; n1 = 0; n2 = -al; d0 = 1 + al; d1 = -2 * cw; d2 = 1 - al; break;
            case Kieu.Notch: n0 = 1; n1 = -2 * cw; n2 = 1; d0 = 1 + al; d1 = -2 * cw; d2 = 1 - al; break;
            case Kieu.Peak: n0 = 1 + al * A; n1 = -2 * cw; n2 = 1 - al * A; d0 = 1 + al / A; d1 = -2 * cw; d2 = 1 - al / A; break;
            case Kieu.LowShelf:
            {
                double s2 = 2 * Math.Sqrt(A) * al;
                n0 = A * ((A + 1) - (A - 1) * cw + s2); n1 = 2 * A * ((A - 1) - (A + 1) * cw); n2 = A * ((A + 1) - (A - 1) * cw - s2);
                d0 = (A + 1) + (A - 1) * cw + s2; d1 = -2 * ((A - 1) + (A + 1) * cw); d2 = (A + 1) + (A - 1) * cw - s2;
                break;
            }
            // The default branch covers HighShelf.
            default:
            {
                double s2 = 2 * Math.Sqrt(A) * al;
                n0 = A * ((A + 1) + (A - 1) * cw + s2); n1 = -2 * A * ((A - 1) + (A + 1) * cw); n2 = A * ((A + 1) + (A - 1) * cw - s2);
                d0 = (A + 1) - (A - 1) * cw + s2; d1 = 2 * ((A - 1) - (A + 1) * cw); d2 = (A + 1) - (A - 1) * cw - s2;
                break;
            }
        }
        // Coefficients are normalised by d0, so Process needs no division.
        b0 = n0 / d0; b1 = n1 / d0; b2 = n2 / d0; a1 = d1 / d0; a2 = d2 / d0;
    }

    public float Process(float x)
    {
        double y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
        // Tiny values are flushed to zero so the feedback path does not slow down on denormal
        // numbers.
        if (y > -1e-20 && y < 1e-20) y = 0;
        x2 = x1; x1 = x; y2 = y1; y1 = y;
        return (float)y;
    }

    public void Reset() { x1 = x2 = y1 = y2 = 0; }
}

public struct Smooth                      // trơn tham số theo mũ, chống zip-noise
{
    public float V, T;
    private float k;
    /// <summary>
    /// k = 1 - Coef, the fraction of the remaining distance to T covered on each Next call. Init
    /// sets V and T to the same value, so the value starts settled.
    /// </summary>
    public void Init(float v, float ms, float fs) { V = T = v; k = 1f - Db.Coef(ms, fs); }
    public float Next() { V += (T - V) * k; return V; }
}

public sealed class NoiseGate
{
    private float env, fs;
    private int hold;
    private bool open;
    private float gain = 1f;
    public float NguongDb = -55, SauDb = -40;
    public bool Bat = true;
    public NoiseGate(float fs) { this.fs = fs; }

    public float Process(float x)
    {
        if (!Bat) return x;
        float a = Math.Abs(x);
        // The envelope rises in about 1 ms and falls over 80 ms.
        env = a > env ? a + (env - a) * Db.Coef(1, fs) : a + (env - a) * Db.Coef(80, fs);
        float thr = Db.ToGain(NguongDb);
        // Hysteresis: the gate opens when the envelope is above the threshold. It closes only
        // after the envelope drops below half the threshold (-6 dB) and the 80 ms hold count runs
        // out. Between those two levels, the state is unchanged.
        if (env > thr) { open = true; hold = (int)(0.08f * fs); }
        else if (env < thr * 0.5f) { if (hold > 0) hold--; else open = false; }
        float target = open ? 1f : Db.ToGain(SauDb);
        // The gate opens in about 2 ms and closes over 150 ms, down to SauDb (default -40 dB, a
        // gain of 0.01).
        gain = target + (gain - target) * (target > gain ? Db.Coef(2, fs) : Db.Coef(150, fs));
        return x * gain;
    }
    public bool DangMo => open;
}

public sealed class Compressor
{
    private float env, fs, gr;
    public float BuDb;
    public float NguongDb = -18, TiLe = 3.0f, AttackMs = 5, ReleaseMs = 120, KneeDb = 6;
    public Compressor(float fs) { this.fs = fs; }
    public float GiamDb => gr;

    public float Process(float x)
    {
        float a = Math.Abs(x);
        env = a > env ? a + (env - a) * Db.Coef(AttackMs, fs) : a + (env - a) * Db.Coef(ReleaseMs, fs);
        float ed = Db.FromGain(env) - NguongDb;
        float desiredGr;
        // Soft knee of KneeDb width centred on the threshold. With -18 dB, ratio 3 and a 6 dB
        // knee, an envelope at -10 dBFS gives ed 8 and 8 * 2/3 ≈ 5.3 dB of reduction, while ed 0
        // gives 0.5 dB inside the knee.
        if (ed <= -KneeDb / 2) desiredGr = 0;
        else if (ed >= KneeDb / 2) desiredGr = ed * (1 - 1f / TiLe);
        else { float t = ed + KneeDb / 2; desiredGr = (1 - 1f / TiLe) * t * t / (2 * KneeDb); }

        // Gain reduction follows the envelope directly; attack and release act only through env.
        gr = desiredGr;

        // BuDb is make-up gain, applied together with the reduction.
        return x * Db.ToGain(BuDb - desiredGr);
    }
}

public sealed class DeEsser
{
    private readonly Biquad det, lo;
    private float envS, envB, fs, gain = 1;
    public float MucDo = 0.4f;
    public DeEsser(float fs) { this.fs = fs; det = new Biquad(Biquad.Kieu.ThongDai, 6500, 1.2, 0); det.Set(6500, 1.2, 0, fs); lo = new Biquad(Biquad.Kieu.ThongThap, 4500, 0.5, 0); lo.Set(4500, 0.5, 0, fs); }

    public float Process(float x)
    {
        // Sibilance is measured with a 6.5 kHz band-pass envelope and compared with the broadband
        // envelope.
        float s = Math.Abs(det.Process(x));
        float b = Math.Abs(x);
        envS = s > envS ? s + (envS - s) * Db.Coef(0.5f, fs) : s + (envS - s) * Db.Coef(60, fs);
        envB = b > envB ? b + (envB - b) * Db.Coef(2, fs) : b + (envB - b) * Db.Coef(100, fs);
        // This is the part of the signal above the 4.5 kHz low-pass. Only this part is reduced,
        // because the output equals the low-pass part plus hp * gain.
        float hp = x - lo.Process(x);
        float target = 1f;
        if (MucDo > 0.001f && envB > 1e-4f)
        {
            float r = envS / envB;
            // A higher MucDo lowers the ratio threshold: 0.4 gives 0.41, and a ratio r of 0.82
            // then gives target 0.5. The target never goes below 0.15.
            float th = 0.55f - 0.35f * MucDo;
            if (r > th) target = Math.Max(0.15f, th / r);
        }
        // Gain drops in about 0.5 ms and recovers over 40 ms.
        gain = target + (gain - target) * (target < gain ? Db.Coef(0.5f, fs) : Db.Coef(40, fs));
        return x - hp * (1 - gain);
    }
}

public sealed class Echo
{
    private readonly float[] buf;
    private int w;
    private float fs;
    private readonly Biquad lp, hp;
    public float DelayMs = 240, Feedback = 0.35f;
    private float delayS, delayT;

    public Echo(float fs)
    {
        this.fs = fs;
        // The 1.6 s buffer holds the maximum 1500 ms delay with room to spare for interpolation.
        buf = new float[(int)(fs * 1.6f)];
        lp = new Biquad(Biquad.Kieu.ThongThap, 4200, 0.7, 0); lp.Set(4200, 0.7, 0, fs);
        hp = new Biquad(Biquad.Kieu.ThongCao, 180, 0.7, 0); hp.Set(180, 0.7, 0, fs);
        delayS = DelayMs * fs / 1000f;
    }

    public float Process(float x)
    {
        delayT = Math.Max(10, Math.Min(DelayMs, 1500)) * fs / 1000f;
        // The delay glides 0.05% per sample toward the target, so changing DelayMs does not click.
        delayS += (delayT - delayS) * 0.0005f;
        float p = w - delayS;
        while (p < 0) p += buf.Length;
        int i0 = (int)p; float f = p - i0;
        int i1 = (i0 + 1) % buf.Length;
        // Reads at a fractional delay with linear interpolation; Process returns only this delayed
        // signal.
        float outv = buf[i0] * (1 - f) + buf[i1] * f;
        float fb = Math.Min(Math.Max(Feedback, 0f), 0.85f);
        // The feedback path is band-limited to 180 Hz–4.2 kHz and its gain is capped at 0.85, so
        // each repeat is thinner and quieter than the last.
        buf[w] = x + hp.Process(lp.Process(outv)) * fb;
        w = (w + 1) % buf.Length;
        return outv;
    }

    public void Clear() => Array.Clear(buf, 0, buf.Length);
}

/// <summary>Reverb Schroeder nhẹ: 8 comb song song + 4 all-pass, có trễ trước, giảm chèn.</summary>
public sealed class Reverb
{
    private static readonly int[] CombT = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
    private static readonly int[] ApT = { 556, 441, 341, 225 };
    private const int Spread = 23;
    private readonly float[][] cL = new float[8][], cR = new float[8][];
    private readonly float[][] aL = new float[4][], aR = new float[4][];
    private readonly int[] ciL = new int[8], ciR = new int[8], aiL = new int[4], aiR = new int[4];
    private readonly float[] fsL = new float[8], fsR = new float[8], gL = new float[8], gR = new float[8];
    private readonly float[] pre;
    private int pw;
    private float fs, damp = 0.4f;
    public float ThoiGianS = 1.8f, PreDelayMs = 25, GiamChan = 0.4f;
    public float DoRong = 1f;
    private float lastT = -1, lastD = -1;

    public Reverb(float fs)
    {
        this.fs = fs;
        // Table lengths are in samples at 44.1 kHz and are scaled to fs. Right-channel lines are
        // Spread samples longer, so the two channels differ.
        float s = fs / 44100f;
        for (int i = 0; i < 8; i++) { cL[i] = new float[(int)(CombT[i] * s)]; cR[i] = new float[(int)((CombT[i] + Spread) * s)]; }
        for (int i = 0; i < 4; i++) { aL[i] = new float[(int)(ApT[i] * s)]; aR[i] = new float[(int)((ApT[i] + Spread) * s)]; }
        pre = new float[(int)(fs * 0.2f)];
        Update();
    }

    private void Update()
    {
        // Gains are recomputed only when the time or damping changes.
        if (ThoiGianS == lastT && GiamChan == lastD) return;
        lastT = ThoiGianS; lastD = GiamChan;
        float t = Math.Max(0.2f, Math.Min(ThoiGianS, 8f));
        for (int i = 0; i < 8; i++)
        {
            // Feedback gain for a 60 dB decay in t seconds: each trip through a line of len
            // samples scales by g, and t * fs / len trips give 10^-3. For example, 1200 samples at
            // 48 kHz with t = 2 s gives g ≈ 0.917.
            gL[i] = (float)Math.Pow(10, -3.0 * cL[i].Length / (t * fs));
            gR[i] = (float)Math.Pow(10, -3.0 * cR[i].Length / (t * fs));
        }
        damp = Math.Max(0f, Math.Min(GiamChan, 0.95f));
    }

    public void Process(float x, out float l, out float r)
    {
        Update();
        int pd = (int)(Math.Max(0f, Math.Min(PreDelayMs, 190f)) * fs / 1000f);
        pre[pw] = x;
        int pr = pw - pd; if (pr < 0) pr += pre.Length;
        // The input is scaled down heavily because the outputs of eight combs are summed.
        float inp = pre[pr] * 0.015f;
        pw = (pw + 1) % pre.Length;
        float cl = 0, cr = 0;
        for (int i = 0; i < 8; i++)
        {
            float o = cL[i][ciL[i]];
            // A one-pole low-pass inside each comb loop; higher damping makes the tail lose its
            // highs sooner.
            fsL[i] = o * (1 - damp) + fsL[i] * damp;
            cL[i][ciL[i]] = inp + fsL[i] * gL[i];
            if (++ciL[i] >= cL[i].Length) ciL[i] = 0;
            cl += o;
            o = cR[i][ciR[i]];
            fsR[i] = o * (1 - damp) + fsR[i] * damp;
            cR[i][ciR[i]] = inp + fsR[i] * gR[i];
            if (++ciR[i] >= cR[i].Length) ciR[i] = 0;
            cr += o;
        }
        for (int i = 0; i < 4; i++)
        {
            float o = aL[i][aiL[i]];
            // Four all-pass stages in series, each with coefficient 0.5, diffuse the summed comb
            // output.
            float v = -cl + o;
            aL[i][aiL[i]] = cl + o * 0.5f;
            if (++aiL[i] >= aL[i].Length) aiL[i] = 0;
            cl = v;
            o = aR[i][aiR[i]];
            float u = -cr + o;
            aR[i][aiR[i]] = cr + o * 0.5f;
            if (++aiR[i] >= aR[i].Length) aiR[i] = 0;
            cr = u;
        }
        // DoRong 1 keeps the channels separate (a = 1, b = 0); 0 mixes both equally (0.5 each),
        // which gives mono.
        float a = 0.5f + DoRong * 0.5f, b = (1 - DoRong) * 0.5f;
        l = cl * a + cr * b;
        r = cr * a + cl * b;
    }

    public void Clear()
    {
        foreach (var a in cL) Array.Clear(a, 0, a.Length);
        foreach (var a in cR) Array.Clear(a, 0, a.Length);
        foreach (var a in aL) Array.Clear(a, 0, a.Length);
        foreach (var a in aR) Array.Clear(a, 0, a.Length);
        Array.Clear(pre, 0, pre.Length);
        // The damping filter states are cleared as well, so no tail remains.
        Array.Clear(fsL, 0, 8); Array.Clear(fsR, 0, 8);
    }
}

public sealed class Limiter
{
    private float env, fs;
    public float GiamDb { get; private set; }
    public float TranDb = -1;
    public Limiter(float fs) { this.fs = fs; }

    public float Gain(float peak)
    {
        float ceil = Db.ToGain(TranDb);
        // Peak envelope with instant attack and 60 ms release. The method returns a gain for the
        // caller to apply; for example, TranDb -1 gives a ceiling of 0.891, so an envelope of 1.0
        // gives g ≈ 0.891.
        env = peak > env ? peak : peak + (env - peak) * Db.Coef(60, fs);
        float g = env > ceil ? ceil / env : 1f;
        GiamDb = -Db.FromGain(g);
        return g;
    }

    /// <summary>
    /// Hard clip to ±ceil.
    /// </summary>
    public static float Clip(float x, float ceil) => x > ceil ? ceil : x < -ceil ? -ceil : x;
}

public static class Fft
{
    /// <summary>
    /// In-place radix-2 forward transform with no scaling; re and im must have the same length, and
    /// that length must be a power of two.
    /// </summary>
    public static void Run(float[] re, float[] im)
    {
        int n = re.Length;
        // Bit-reversal reordering lets the butterfly passes below work in place.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            // The twiddle factor is advanced by complex multiplication in float instead of being
            // looked up in a table.
            float wr = (float)Math.Cos(ang), wi = (float)Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                float cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    float tr = re[b] * cr - im[b] * ci, ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti; re[a] += tr; im[a] += ti;
                    float nr = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = nr;
                }
            }
        }
    }
}
