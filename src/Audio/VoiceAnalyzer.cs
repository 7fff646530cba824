/*
 * Collects microphone samples from a recording, then turns them into a VoiceAnalysis and a set of
 * suggested VocalParams. Add is called with blocks while the user sings. It holds a lock so that
 * another thread can read Seconds or take a snapshot at the same time, and Analyze works only on
 * that snapshot copy. Analyze splits the take into overlapping frames and separates room noise
 * from voiced frames by loudness. It then averages a spectrum over the voiced frames to get tone
 * bands and estimates pitch by autocorrelation. Suggest maps those measurements to clamped effect
 * settings and adds one readable note per decision.
 */
namespace VietKaraokePro.Audio;

/// <summary>Phân tích giọng 10–30 giây: mức, ồn, cao độ, âm sắc + đề xuất tham số.</summary>
public sealed class VoiceAnalyzer
{
    /// <summary>
    /// Capacity is reserved for 35 s at 48 kHz, so Add rarely reallocates while recording; the list
    /// is shared only under lk.
    /// </summary>
    private readonly List<float> s = new(48000 * 35);
    private readonly object lk = new();
    public int MaxSeconds = 35;
    public int Rate = 48000;

    public double Seconds
    {
        get { lock (lk) return s.Count / (double)Rate; }
    }
    public float LastPeak;

    public void Add(float[] b, int n)
    {
        lock (lk)
        {
            // The limit is checked before a block is added, so the stored length can exceed
            // MaxSeconds * Rate by up to n - 1 samples. Once the limit is reached, whole blocks
            // are dropped and LastPeak stops updating.
            if (s.Count >= MaxSeconds * Rate) return;
            float pk = 0;
            for (int i = 0; i < n; i++) { s.Add(b[i]); var a = Math.Abs(b[i]); if (a > pk) pk = a; }
            // Peak hold with decay: the result is this block's peak or 80% of the previous value,
            // whichever is larger, so a meter falls smoothly between loud blocks.
            LastPeak = Math.Max(pk, LastPeak * 0.8f);
        }
    }

    public float[] Samples() { lock (lk) return s.ToArray(); }

    public VoiceAnalysis Analyze()
    {
        var x = Samples();
        var r = new VoiceAnalysis { Seconds = x.Length / (double)Rate };
        // At least five seconds guarantees far more than 2048 samples, so nFrames below is
        // positive.
        if (r.Seconds < 5) { r.Error = "Bản hát thử quá ngắn (cần ít nhất 5 giây, nên 15–30 giây)."; return r; }
        // Frames are 2048 samples long with a 1024-sample hop (50% overlap); for example, 10 s at
        // 48 kHz gives (480000 - 2048) / 1024 = 466 frames.
        int nFrames = (x.Length - 2048) / 1024;
        var rms = new double[nFrames];
        double peak = 0; int clip = 0;
        for (int i = 0; i < x.Length; i++) { var a = Math.Abs(x[i]); if (a > peak) peak = a; if (a >= 0.98f) clip++; }
        for (int f = 0; f < nFrames; f++)
        {
            double sum = 0;
            for (int i = 0; i < 2048; i++) { var v = x[f * 1024 + i]; sum += v * v; }
            rms[f] = 10 * Math.Log10(sum / 2048.0 + 1e-12);
        }
        var sorted = rms.OrderBy(v => v).ToArray();
        // The quietest 10% of frame levels is taken as room noise; a frame counts as voiced only
        // if it is 12 dB above that and above -70 dBFS.
        r.NoiseDb = sorted[(int)(sorted.Length * 0.10)];
        double thr = r.NoiseDb + 12;
        var voiced = Enumerable.Range(0, nFrames).Where(f => rms[f] > thr && rms[f] > -70).ToArray();
        r.VoicedPct = voiced.Length * 100.0 / nFrames;
        r.PeakDb = 20 * Math.Log10(peak + 1e-12);
        r.ClipCount = clip;
        // At least Rate * 3 / 1024 voiced frames are required, which is about 3 s of singing at
        // the 1024-sample hop (140 frames at 48 kHz).
        if (voiced.Length < Rate * 3 / 1024) { r.Error = "Chưa nghe rõ giọng hát (giọng quá nhỏ hoặc micro chưa bật). Hãy hát gần micro hơn rồi thử lại."; return r; }

        var voicedDb = voiced.Select(f => rms[f]).OrderBy(v => v).ToArray();
        // The loud and quiet voice levels are the 90th and 30th percentiles of voiced frame
        // levels; Suggest uses their difference as the singing dynamic range.
        r.VoiceDb = voicedDb[(int)(voicedDb.Length * 0.9)];
        r.QuietVoiceDb = voicedDb[(int)(voicedDb.Length * 0.3)];

        float[] win = new float[2048];
        // A Hann window applied to each frame before the FFT reduces leakage between bins.
        for (int i = 0; i < 2048; i++) win[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / 2047));
        var acc = new double[1024];
        var re = new float[2048];
        var im = new float[2048];
        // Only about 400 voiced frames, evenly spaced, are transformed, and their power spectra
        // are summed into acc.
        int step = Math.Max(1, voiced.Length / 400);
        for (int vi = 0; vi < voiced.Length; vi += step)
        {
            int o = voiced[vi] * 1024;
            for (int i = 0; i < 2048; i++) { re[i] = x[o + i] * win[i]; im[i] = 0; }
            Fft.Run(re, im);
            for (int k = 1; k < 1024; k++) acc[k] += re[k] * re[k] + im[k] * im[k];
        }
        Func<double, double, double> bandDb = (lo, hi) =>
        {
            // Converts frequency to a bin index for a 2048-point FFT: at 48 kHz each bin is about
            // 23.4 Hz, so 500 Hz maps to bin 21 and 2000 Hz to bin 85. The band value is the mean
            // bin power in dB.
            int a = (int)(lo * 2048 / Rate), b = (int)(hi * 2048 / Rate);
            double s2 = 0;
            for (int k = a; k <= b; k++) s2 += acc[k];
            return 10 * Math.Log10(s2 / (b - a + 1) + 1e-20);
        };
        // Each band is stored relative to 500–2000 Hz, so the overall loudness of the take cancels
        // out.
        double mid = bandDb(500, 2000);
        r.LowRel = bandDb(90, 250) - mid;
        r.LowMidRel = bandDb(250, 500) - mid;
        r.PresRel = bandDb(2000, 5000) - mid;
        r.AirRel = bandDb(5000, 10000) - mid;
        r.SibRel = bandDb(5500, 9000) - mid;

        var f0s = new List<double>();
        for (int i = 0; i < voiced.Length; i += Math.Max(1, voiced.Length / 300))
        {
            int o = voiced[i] * 1024;
            int m = 512; var y = new float[m];
            // Averaging each group of four samples decimates the signal to Rate/4 (12 kHz at 48
            // kHz), so 512 samples still cover the whole 2048-sample frame.
            for (int k = 0; k < m; k++) y[k] = (x[o + 4 * k] + x[o + 4 * k + 1] + x[o + 4 * k + 2] + x[o + 4 * k + 3]) * 0.25f;
            double fsr = Rate / 4.0;
            // The lag search covers 600 Hz down to 70 Hz, which at 12 kHz is lag 20 to 171 (capped
            // at m/2 = 256).
            int lag0 = (int)(fsr / 600), lag1 = Math.Min(m / 2, (int)(fsr / 70));
            double e0 = 0;
            for (int k = 0; k < m - lag1; k++) e0 += y[k] * y[k];
            double best = 0; int bl = -1;
            for (int lag = lag0; lag <= lag1; lag++)
            {
                double c = 0, e1 = 0;
                for (int k = 0; k < m - lag1; k++) { c += y[k] * y[k + lag]; e1 += y[k + lag] * y[k + lag]; }
                // This is the normalised correlation between the segment and its lagged copy. The
                // best lag is kept only if its correlation is above 0.6, and it gives f0 = fsr /
                // lag; for example, lag 60 gives 200 Hz.
                double rr = c / Math.Sqrt(e0 * e1 + 1e-20);
                if (rr > best) { best = rr; bl = lag; }
            }
            if (bl > 0 && best > 0.6) f0s.Add(fsr / bl);
        }
        // F0 is the median of the pitch estimates when there are more than five; otherwise it is
        // 0, meaning unknown, which gives the undetermined voice type and makes Suggest skip the
        // high-pass setting.
        r.F0 = f0s.Count > 5 ? f0s.OrderBy(v => v).ElementAt(f0s.Count / 2) : 0;
        r.VoiceType = r.F0 <= 0 ? "chưa xác định" : r.F0 < 120 ? "giọng nam trầm" : r.F0 < 175 ? "giọng nam" : r.F0 < 260 ? "giọng nữ" : "giọng nữ cao";
        // Only this path sets Ok; the early returns set Error instead.
        r.Ok = true;
        return r;
    }

    /// <summary>Đề xuất tham số an toàn cho giọng + phòng. Giữ lại tùy chọn hay tắt ở trạng thái hiện tại.</summary>
    public static VocalParams Suggest(VocalParams cur, VoiceAnalysis a, List<string> notes)
    {
        // Starts from cur.Clone(); any value not reassigned below keeps its current setting.
        var v = cur.Clone();
        double micNeed = -18 - a.VoiceDb;
        double headroom = -3 - a.PeakDb;
        // The gain aims to bring the voice to -18 dBFS but never pushes the measured peak above -3
        // dBFS. For example, voice -30 and peak -10 give min(12, 7) = 7 dB, which is then clamped
        // to [-12, 30] and rounded.
        micNeed = Math.Min(micNeed, headroom);
        v.MicGainDb = (float)Math.Round(Math.Max(-12, Math.Min(30, micNeed)));
        notes.Add($"Độ lớn giọng: {a.VoiceDb:0} dBFS → Mic Gain {v.MicGainDb:+0;-0;0} dB.");
        if (a.ClipCount > 0) notes.Add($"⚠ Micro bị quá tải {a.ClipCount:0} mẫu – hãy vặn nhỏ núm GAIN trên micro Maono hoặc hát xa micro hơn một chút.");

        // Room noise as it will be after the new mic gain is applied.
        double roomDbfs = a.NoiseDb + v.MicGainDb;
        // The gate threshold is 9 dB above the boosted noise but at least 8 dB below the boosted
        // quiet voice, limited to [-80, -30]. For example, noise -60, quiet voice -40 and gain 7
        // give min(-44, -41) = -44 dB.
        v.GateDb = (float)Math.Max(-80, Math.Min(-30, Math.Min(roomDbfs + 9, a.QuietVoiceDb + v.MicGainDb - 8)));
        notes.Add($"Tạp âm nền: {a.NoiseDb:0} dBFS{(roomDbfs > -48 ? " (phòng khá ồn)" : " (yên tĩnh)")} → Noise Gate {v.GateDb:0} dB.");

        if (a.F0 > 0)
        {
            // The high-pass frequency is 62% of the median pitch, clamped to 70–160 Hz and rounded
            // to 5 Hz; a 200 Hz voice gives 124, which rounds to 125 Hz.
            v.HighPassHz = (float)Math.Round(Math.Max(70, Math.Min(160, a.F0 * 0.62)) / 5) * 5;
            notes.Add($"Cao độ trung bình {a.F0:0} Hz – {a.VoiceType} → lọc trầm {v.HighPassHz:0} Hz.");
        }
        // Voices with a known pitch under 175 Hz are allowed more low end relative to the mids
        // (target -1 instead of -4).
        double lowTarget = a.F0 > 0 && a.F0 < 175 ? -1 : -4;
        double lowMidTarget = 0.0;
        double presTarget = -7.0;
        double airTarget = -17.0;
        // Each EQ band corrects part of the gap to its target. For example, LowRel +2 with target
        // -4 gives -(6) * 0.5 = -3 dB of bass. Math.Round rounds halves to the even number.
        v.BassDb = (float)Math.Round(Math.Max(-6, Math.Min(4, -(a.LowRel - lowTarget) * 0.5)));
        v.MidDb = (float)Math.Round(Math.Max(-3, Math.Min(4, -(a.LowMidRel - lowMidTarget) * 0.4 + (presTarget - a.PresRel) * 0.2)));
        v.TrebleDb = (float)Math.Round(Math.Max(-4, Math.Min(5, -(a.AirRel - airTarget) * 0.45)));
        notes.Add($"Cân bằng: trầm {a.LowRel:+0;-0} dB, cao {a.AirRel:+0;-0} dB so với dải trung → Bass {v.BassDb:+0;-0;0}, Mid {v.MidDb:+0;-0;0}, Treble {v.TrebleDb:+0;-0;0} dB.");

        // On is recalculated on every call: the enhancer turns on only when presence is more than
        // 4 dB under its target, i.e. below -11. Amounts are overwritten only when the effect is
        // on.
        v.EnhancerOn = a.PresRel < presTarget - 4;
        v.EnhancerAmt = v.EnhancerOn ? 0.4f : v.EnhancerAmt;
        v.WarmOn = a.LowRel < lowTarget - 5;
        v.WarmAmt = v.WarmOn ? 0.35f : v.WarmAmt;
        if (v.EnhancerOn) notes.Add("Giọng hơi tối → bật Vocal Enhancer để rõ lời.");
        if (v.WarmOn) notes.Add("Giọng hơi mỏng → bật Warm Voice cho ấm hơn.");

        v.DeEsserOn = true;
        // The de-esser is always enabled; its strength steps up when SibRel is above -15 dB and
        // again above -11 dB relative to the mids.
        v.DeEsser = a.SibRel > airTarget + 6 ? 0.65f : a.SibRel > airTarget + 2 ? 0.45f : 0.3f;
        notes.Add($"Âm gió: {(v.DeEsser >= 0.6f ? "nhiều" : v.DeEsser >= 0.45f ? "vừa" : "ít")} → De-esser {v.DeEsser * 100:0}%.");
        double dyn = a.VoiceDb - a.QuietVoiceDb;
        // A wider gap between the 90th and 30th percentile levels gets more compression: over 18
        // dB gives 0.6, over 12 dB gives 0.45.
        v.Compressor = dyn > 18 ? 0.6f : dyn > 12 ? 0.45f : 0.3f;
        notes.Add($"Độ chênh to/nhỏ khi hát: {dyn:0} dB → Compressor {v.Compressor * 100:0}%.");

        // phòng ồn thì giảm vang; giọng cao (≥ 175 Hz) thêm chút thời gian Reverb
        float room = roomDbfs > -48 ? 0.8f : 1.0f;
        // In a noisy room (boosted noise above -48 dBFS), echo and reverb levels are cut by 20%.
        // The level and feedback caps apply either way.
        v.EchoLevel = Math.Min(0.4f, v.EchoLevel * room);
        v.EchoFeedback = Math.Min(0.45f, v.EchoFeedback);
        v.ReverbLevel = Math.Min(0.45f, v.ReverbLevel * room);
        if (a.F0 >= 175) v.ReverbTimeS = Math.Min(v.ReverbTimeS + 0.2f, 3.2f);
        notes.Add($"Vang: Echo {v.EchoLevel * 100:0}%, Reverb {v.ReverbLevel * 100:0}% ({v.ReverbTimeS:0.0} s) – vừa đủ chiều sâu, không lấn lời.");
        // Clamp runs after all assignments, so it sees the final values.
        v.Clamp();
        return v;
    }
}

/// <summary>Kết quả Analyze: mức (dBFS), dải tần so với dải trung (dB), cao độ (Hz). Ok = false thì Error nói lý do.</summary>
public sealed class VoiceAnalysis
{
    public double Seconds, NoiseDb, VoicedPct, PeakDb, VoiceDb, QuietVoiceDb;
    public double LowRel, LowMidRel, PresRel, AirRel, SibRel, F0;
    public int ClipCount;
    public bool Ok;
    public string Error = "", VoiceType = "";
}
