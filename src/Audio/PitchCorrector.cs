/*
 * Pulls the voice toward the nearest semitone using two loops. Process low-passes each input
 * sample and keeps every fourth one in a ring buffer. Every 128 kept samples, Detect runs YIN on
 * the latest 512 and sets the target shift ratio. Each sample, the current ratio moves toward that
 * target at a rate set by Speed, and two crossfaded moving taps on a delay line play the input
 * back at that ratio. With On false the input passes through unchanged, the delay line keeps
 * filling and DetectedHz is still updated.
 */
using System;

namespace VietKaraokePro.Audio
{
    /// <summary>
    /// Pitch = dịch cao độ giọng hát về nốt gần nhất (autotune).
    /// Dò f0 bằng YIN trên tín hiệu giảm mẫu ×4 (nhận 70–1000 Hz), tính tỉ số dịch theo Amount,
    /// làm mượt theo Speed, rồi dịch cao độ bằng hai tap trễ trượt lệch nửa chu kỳ, cửa sổ sin² bù nhau.
    /// DetectedHz: f0 ước lượng; TargetHz: tần số đích.
    /// </summary>
    public sealed class PitchCorrector
    {
        private readonly float fs;
        private const int Dec = 4;          // hệ số giảm mẫu kênh phát hiện
        private int dW;
        private readonly float[] dRing = new float[1024];     // mask 0x3FF
        private int decCnt;
        private int hopCnt;
        private readonly Biquad aa1, aa2;                      // lọc chống chồng phổ 0.1·fs, Q {0.54, 1.31} nối tầng
        // YIN
        private readonly float[] yinBuf = new float[220];
        private readonly float[] frame = new float[512];       // 512 mẫu giảm mẫu gần nhất
        public float DetectedHz { get; private set; }
        public float TargetHz { get; private set; }
        // dịch cao độ 2 tap
        private readonly float[] buf = new float[8192];
        private int w;
        private double ph;                                     // pha 0..1
        private readonly int win;                              // W=⌊0.03·fs⌋
        private float ratio = 1f, ratioT = 1f;                 // r, r_target

        public bool On;
        public float Amount = 1f;
        public float Speed = 0.6f;

        public PitchCorrector(float fs)
        {
            this.fs = fs;
            win = (int)(fs * 0.03f);
            // The cut-off is 0.1·fs, which is 4.8 kHz at 48 kHz, below the 6 kHz Nyquist of the
            // decimated signal.
            aa1 = new Biquad(Biquad.Kieu.ThongThap, fs / Dec * 0.4, 0.54);
            aa1.Set(fs / Dec * 0.4, 0.54, 0, fs);
            aa2 = new Biquad(Biquad.Kieu.ThongThap, fs / Dec * 0.4, 1.31);
            aa2.Set(fs / Dec * 0.4, 1.31, 0, fs);
        }

        public float Process(float x)
        {
            // AA tại fs rồi decimate ×4 lên buffer detect
            float f = aa2.Process(aa1.Process(x));
            if (++decCnt >= Dec)
            {
                decCnt = 0;
                dRing[dW] = f;
                dW = (dW + 1) & 1023;
                if (++hopCnt >= 128) // dò lại mỗi 128 mẫu giảm mẫu
                {
                    hopCnt = 0;
                    // At 48 kHz this runs every 512 input samples, about every 10.7 ms.
                    Detect();
                }
            }

            // làm mượt r về r_target (một cực, τ = 0.005 + 0.12·(1−Speed) s)
            buf[w] = x;
            // Example: Speed 0.5 gives τ = 0.065 s, so at 48 kHz alpha ≈ 1/3120 per sample; Speed
            // 1 gives τ = 5 ms.
            float alpha = 1f - (float)Math.Exp(-1.0 / (fs * (0.005 + (1.0 - Speed) * 0.12)));
            ratio += (ratioT - ratio) * alpha;

            if (!On)
            {
                w = (w + 1) & 8191;
                ratio = 1f;
                ratioT = 1f;
                return x;
            }

            // pha p[n]=p[n−1]+(1−r)/W ; hai tap lệch nửa chu kỳ; tổng cửa sổ sin² = 1 mỗi sample
            ph += (1.0 - ratio) / win;
            if (Math.Abs(ratioT - 1.0f) < 0.002f)
            {
                // không cần dịch: kéo dần pha về 0 (tối đa 2e-5 mỗi mẫu)
                double d = ph - Math.Round(ph);
                // Near ratio 1 the phase drifts back to a whole number at up to 2e-5 per sample,
                // e.g. from 0.5 it takes 25000 samples, about 0.5 s at 48 kHz.
                ph -= Math.Sign(d) * Math.Min(Math.Abs(d), 2e-5);
            }
            ph -= Math.Floor(ph); // wrap về 0..1
            float y = Tap(ph) * Wnd(ph) + Tap((ph + 0.5) % 1.0) * Wnd((ph + 0.5) % 1.0);
            w = (w + 1) & 8191;
            return y;
        }

        private float Tap(double p) // độ trễ 2+p·W, nội suy tuyến tính, mask 0x1FFF
        {
            // The smallest lag of 2 keeps both interpolation points, i and i+1, behind the sample
            // just written.
            double lag = 2.0 + p * win;
            double src = w - lag;
            while (src < 0) src += 8192;
            int i = (int)src;
            float fr = (float)(src - i);
            return buf[i & 8191] * (1 - fr) + buf[(i + 1) & 8191] * fr;
        }

        private static float Wnd(double p) => (float)Math.Sin(Math.PI * p) * (float)Math.Sin(Math.PI * p); // = (1−cos(2πp))/2

        // YIN trên 512 mẫu tại fs/4, ngưỡng 0.15, nhận 70–1000 Hz
        private void Detect()
        {
            float fn = fs / Dec;
            int N = frame.Length;
            double energy = 0;
            // dW is the next write slot, so the frame runs from 512 samples back up to the newest
            // sample.
            for (int i = 0; i < N; i++) { frame[i] = dRing[(dW - N + i) & 1023]; energy += frame[i] * frame[i]; }
            int lag = (int)(fn / 1000);       // τ nhỏ nhất ứng với 1000 Hz
            // At 48 kHz fn is 12000, lags run from 12 to 171 and 341 products are summed per lag;
            // at higher rates the 219 cap raises the lowest pitch detected, e.g. 24000/219 ≈ 110
            // Hz at 96 kHz.
            int tauMax = Math.Min(yinBuf.Length - 1, (int)(fn / 70));
            float hz = 0;
            if (energy / N > 1e-6)
            {
                // hàm hiệu d(τ) và CMND
                int lim = N - tauMax;
                yinBuf[0] = 1f;
                double run = 0;
                int tauHat = -1;
                for (int t = 1; t <= tauMax; t++)
                {
                    double s = 0;
                    for (int i = 0; i < lim; i++)
                    {
                        double dlt = frame[i] - frame[i + t];
                        s += dlt * dlt;
                    }
                    run += s;
                    // This is the cumulative mean normalised difference d(τ)·τ / Σd(1..τ), which
                    // stays near 1 and dips near the period.
                    yinBuf[t] = (float)(run > 0 ? s * t / run : 1.0);
                }
                for (int t = lag; t < tauMax; t++)
                {
                    // The first lag below 0.15 is taken, then followed downhill to its local
                    // minimum; because t stays below tauMax, tauHat + 1 is a valid index for the
                    // interpolation.
                    if (yinBuf[t] < 0.15f)
                    {
                        while (t + 1 < tauMax && yinBuf[t + 1] < yinBuf[t]) t++;
                        tauHat = t;
                        break;
                    }
                }
                if (tauHat > 0)
                {
                    // nội suy parabol
                    float a = yinBuf[tauHat - 1], b = yinBuf[tauHat], c = yinBuf[tauHat + 1];
                    float denom = a - 2 * b + c;
                    float adj = Math.Abs(denom) > 1e-9f ? 0.5f * (a - c) / denom : 0f;
                    hz = fn / (tauHat + adj);
                }
            }
            DetectedHz = hz;

            if (!On || hz < 70f || hz > 1000f)
            {
                ratioT = 1f;
                TargetHz = 0;
                return;
            }
            // số nốt n = 69 + 12·log2(hz/440), kéo về nốt gần nhất theo Amount
            double n = 69 + 12 * Math.Log(hz / 440.0, 2);
            double nSnap = Math.Round(n);
            double delta = (nSnap - n) * Math.Max(0f, Math.Min(1f, Amount));
            TargetHz = (float)(440.0 * Math.Pow(2, (n + delta - 69) / 12.0));
            ratioT = (float)Math.Pow(2, delta / 12.0); // r = hz1/hz0 = 2^(delta/12)
        }
    }
}
