/*
 * Finds howling tones by taking a windowed FFT of the last 2048 samples every 1024 samples. Any
 * peak that stays loud, narrow and far above the spectrum mean for five analyses gets a deep
 * narrow peak filter. Process feeds the ring buffer, triggers Analyze on each hop, runs the active
 * notches in series and applies the duck gain. Analyze arms that duck gain after repeated severe
 * peaks. AddNotch either deepens a nearby notch or fills or recycles a slot by age.
 */
using System;

namespace VietKaraokePro.Audio
{
    /// <summary>
    /// Chống hú/rít tự động: phân tích phổ tín hiệu mic. Khi thấy một đỉnh tần số vượt
    /// trội (đủ lớn, vượt xa mức trung bình của phổ, hẹp, giữ ổn định nhiều khung đo),
    /// đặt notch hẹp (Q cao, sâu tới −24 dB) tại đó. Tối đa 6 notch; khi đầy thì thay notch cũ nhất.
    /// Khi nghi hú nghiêm trọng, hãm gain xuống thấp trong 1.5 s rồi phục hồi dần.
    /// </summary>
    public sealed class AntiFeedback
    {
        private const int N = 2048;
        private const int Hop = 1024;
        private const int MaxNotch = 6;

        private readonly float[] ring = new float[N];
        private int rw, cnt;
        private readonly float[] re = new float[N], im = new float[N], win = new float[N];
        private readonly float[] mag = new float[N / 2];
        private readonly float fs;

        public readonly Biquad[] Notch = new Biquad[MaxNotch];
        public readonly float[] NotchHz = new float[MaxNotch];
        public int SoNotch { get; private set; }
        private readonly int[] notchAge = new int[MaxNotch];

        // candidate persistence
        private readonly int[] candBin = new int[8];
        private readonly int[] candHits = new int[8];

        // hãm gain
        private int duckHold;
        public float DuckGain = 1f;
        private int severe;

        public event Action<float, bool> PhatHien; // freq, rít nghiêm trọng

        public bool Bat = true;

        public AntiFeedback(float fs)
        {
            this.fs = fs;
            for (int i = 0; i < N; i++) win[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1)));
        }

        public float Process(float x)
        {
            // After the write, rw points at the oldest sample, so Analyze can read the frame in
            // time order starting from rw.
            ring[rw] = x; rw = (rw + 1) % N;
            if (++cnt >= Hop)
            {
                cnt = 0;
                // Bat only stops new analysis; notches already placed and the duck gain keep
                // acting below.
                if (Bat) Analyze();
            }

            float v = x;
            for (int i = 0; i < SoNotch; i++) v = Notch[i].Process(v);

            // At 48 kHz the gain falls toward 0.2 with a time constant of about 500 samples (about
            // 10 ms) while the 1.5 s hold lasts, then climbs back to 1 ten times more slowly.
            if (duckHold > 0)
            {
                duckHold--;
                DuckGain += (0.2f - DuckGain) * 0.002f;   // xuống nhanh
            }
            else DuckGain += (1f - DuckGain) * 0.0002f;   // phục hồi chậm

            return v * DuckGain;
        }

        public void Reset()
        {
            SoNotch = 0;
            DuckGain = 1f;
            duckHold = 0;
            Array.Clear(candHits, 0, candHits.Length);
        }

        private void Analyze()
        {
            for (int i = 0; i < N; i++)
            {
                re[i] = ring[(rw + i) % N] * win[i];
                im[i] = 0f;
            }
            Fft.Run(re, im);
            // The search band is 120 Hz to 9 kHz, which at 48 kHz is bins 5..384 of about 23.4 Hz
            // each; only these mag bins are refreshed, and every read below stays inside b0..b1.
            int b0 = (int)(120f * N / fs), b1 = Math.Min(N / 2 - 2, (int)(9000f * N / fs));
            double sum = 0;
            for (int k = b0; k <= b1; k++)
            {
                mag[k] = (float)Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * 4f / N;
                sum += mag[k];
            }
            float mean = (float)(sum / (b1 - b0 + 1));

            // đỉnh cục bộ cực đại
            int bi = -1; float bm = 0;
            // Only interior bins are tested, so k−1 and k+1 always exist; bi stays −1 when no
            // local maximum rises above zero.
            for (int k = b0 + 1; k < b1; k++)
            {
                if (mag[k] > bm && mag[k] >= mag[k - 1] && mag[k] >= mag[k + 1])
                {
                    bm = mag[k]; bi = k;
                }
            }
            if (bi < 0) return;

            float peakDb = Db.FromGain(bm);
            float relDb = Db.FromGain(bm / Math.Max(mean, 1e-9f));
            // đỉnh hẹp: năng lượng ở ±3 bin quanh đỉnh rất nhỏ so với đỉnh
            float nb = (mag[Math.Max(b0, bi - 3)] + mag[Math.Min(b1, bi + 3)]) * 0.5f;
            bool narrow = bm > nb * 6f;

            if (peakDb > -34f && relDb > 22f && narrow)
            {
                // tách theo tần số: gắn với candidate gần, hoặc candidate mới
                int ci = -1;
                // A peak within one bin of a live candidate counts as the same tone, so slight
                // drift between frames still adds hits; with all eight slots busy, slot 0 is
                // overwritten.
                for (int i = 0; i < candBin.Length; i++)
                    if (candHits[i] > 0 && Math.Abs(candBin[i] - bi) <= 1) { ci = i; break; }
                if (ci < 0)
                {
                    for (int i = 0; i < candBin.Length; i++)
                        if (candHits[i] == 0) { ci = i; break; }
                    if (ci < 0) ci = 0;
                    candBin[ci] = bi; candHits[ci] = 0;
                }
                candHits[ci]++;
                // The counter restarts after five hits, so a tone that persists deepens its notch
                // again every further five hits.
                if (candHits[ci] >= 5)
                {
                    float f = bi * fs / N;
                    candHits[ci] = 0;
                    AddNotch(f);
                    bool severeNow = peakDb > -10f;
                    // Ducking needs two severe hits (peak above −10 dB) before frames without a
                    // qualifying peak decay the count back down.
                    if (severeNow && ++severe >= 2)
                    {
                        duckHold = (int)(fs * 1.5f);
                        severe = 0;
                    }
                    PhatHien?.Invoke(f, severeNow);
                }
            }
            else
            {
                // không có đỉnh: giảm dần
                for (int i = 0; i < candHits.Length; i++) if (candHits[i] > 0) candHits[i]--;
                if (severe > 0) severe--;
            }
        }

        private void AddNotch(float hz)
        {
            // đã có notch gần sẵn -> chỉ làm sâu thêm + giữ lại
            for (int i = 0; i < SoNotch; i++)
            {
                // Within 3 % counts as the same notch: a 1020 Hz hit joins a 1000 Hz notch because
                // 20 < 30.6, and that notch then drops by 3 dB, from −12 down to at most −24 dB.
                if (Math.Abs(NotchHz[i] - hz) < hz * 0.03f)
                {
                    Notch[i].Set(hz, 25.0, Math.Max(Notch[i].G - 3.0, -24.0), fs);
                    notchAge[i] = 0;
                    return;
                }
            }
            int slot;
            if (SoNotch < MaxNotch) slot = SoNotch++;
            else
            {
                // thay notch cũ nhất
                slot = 0;
                // The slot with the highest age is reused, with ties going to the lowest index;
                // ages rise each time a new notch is placed, while a deepened notch has its age
                // reset to 0.
                for (int i = 1; i < MaxNotch; i++) if (notchAge[i] > notchAge[slot]) slot = i;
            }
            for (int i = 0; i < SoNotch; i++) notchAge[i]++;
            Notch[slot] = new Biquad(Biquad.Kieu.Peak, hz, 25, -12);
            Notch[slot].Set(hz, 25, -12, fs); // tính hệ số theo fs
            NotchHz[slot] = hz;
            notchAge[slot] = 0;
        }
    }
}
