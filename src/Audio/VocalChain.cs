/*
 * Holds the vocal settings and turns them into per-sample processing of one mic signal into a
 * stereo pair. SetParams publishes a clamped clone of VocalParams through a volatile field.
 * ApplyBlock, called at the start of each block, turns the current copy into filter coefficients,
 * stage settings and smoother targets. Process then runs once per sample, reads only the smoothed
 * gains and stage objects, and updates peak meters and a clip flag. OutputKind limits bass boost,
 * raises the high-pass cut-off, lowers the limiter ceiling and can switch off feedback
 * suppression.
 */
using System;

namespace VietKaraokePro.Audio
{
    /// <summary>
    /// Bộ thông số vocal. Được đọc ở đầu mỗi block, sửa giá trị trên UI có hiệu lực từ block sau.
    /// Mọi đơn vị: dB cho âm độ, gain tuyến tính cho âm lượng 0..1, Hz/ms/s.
    /// </summary>
    public class VocalParams
    {
        // ── Mic / âm lượng ──
        public float MicGainDb { get; set; } = 6f;        // gain mic trước hiệu ứng, −12..30
        public float MicVolume { get; set; } = 0.9f;      // âm lượng mic sau hiệu ứng, 0..1.5
        public float MusicVolume { get; set; } = 70f;     // 0..100
        public float Master { get; set; } = 0.9f;         // tổng vocal, 0..1.2
        // ── Tone bass/mid/treble, −12..12 dB ──
        public float BassDb { get; set; }
        public float MidDb { get; set; }
        public float TrebleDb { get; set; }
        // ── Hiệu ứng ──
        public float EchoLevel { get; set; } = 0.25f;     // trộn wet, 0..1
        public float EchoDelayMs { get; set; } = 230f;    // 40..600
        public float EchoFeedback { get; set; } = 0.32f;  // 0..0.85
        public float ReverbLevel { get; set; } = 0.3f;
        public float ReverbTimeS { get; set; } = 1.8f;    // 0.3..6 s
        public float ReverbPreDelayMs { get; set; } = 25f;
        public float ReverbDamping { get; set; } = 0.45f; // 0..0.95
        // ── Gate/Compressor/Limiter/DeEss ──
        public float GateDb { get; set; } = -55f;         // −80..−25; > −79 mới bật
        public float Compressor { get; set; } = 0.4f;     // 0..1
        public bool LimiterOn { get; set; } = true;
        public float LimiterDb { get; set; } = -1f;       // −12..0
        public float DeEsser { get; set; } = 0.35f;       // 0..1
        public float HighPassHz { get; set; } = 90f;      // 20..300
        public bool AntiFeedback { get; set; } = true;
        // ── Công tắc ──
        public bool EchoOn { get; set; } = true;
        public bool ReverbOn { get; set; } = true;
        public bool MuteMic { get; set; }
        public bool MuteMusic { get; set; }
        public bool MuteAll { get; set; }
        // ── EQ 10 dải + cân bằng L/R ──
        public bool EqAdvanced { get; set; }
        public float[] Eq10 { get; set; } = new float[10];   // −12..12 dB, 31..16k
        public float Balance { get; set; }                    // −1..1
        // ── Loại thiết bị đầu ra: 0 Tai nghe, 1 Loa nhỏ, 2 Loa USB ──
        public int OutputKind { get; set; } = 1;
        // ── Màu giọng ──
        public bool EnhancerOn { get; set; }
        public float EnhancerAmt { get; set; } = 0.4f;
        public bool WarmOn { get; set; }
        public float WarmAmt { get; set; } = 0.4f;
        public bool SoftOn { get; set; }
        public float SoftAmt { get; set; } = 0.4f;
        public bool AvoidDoubleVoice { get; set; } = true;
        public bool DeEsserOn { get; set; } = true;
        public float ReverbWidth { get; set; } = 0.85f;
        // ── Pitch ──
        public bool PitchOn { get; set; }
        public float PitchAmt { get; set; } = 0.6f;
        public float PitchSpeed { get; set; } = 0.5f;
        // ── Mic 2 ──
        public bool Mic2On { get; set; }
        public float Mic2GainDb { get; set; } = 6f;
        public float Mic2Volume { get; set; } = 0.9f;

        public VocalParams Clone()
        {
            // MemberwiseClone would share the Eq10 array, so it is copied separately; otherwise
            // later edits to the band array would reach the copy the audio thread uses. A null
            // Eq10 becomes ten flat bands.
            var c = (VocalParams)MemberwiseClone();
            c.Eq10 = (float[])(Eq10 ?? new float[10]).Clone();
            return c;
        }

        public void Clamp()
        {
            MicGainDb = C(MicGainDb, -12, 30);
            MicVolume = C(MicVolume, 0, 1.5f);
            MusicVolume = C(MusicVolume, 0, 100);
            Master = C(Master, 0, 1.2f);
            BassDb = C(BassDb, -12, 12);
            MidDb = C(MidDb, -12, 12);
            TrebleDb = C(TrebleDb, -12, 12);
            EchoLevel = C(EchoLevel, 0, 1);
            EchoDelayMs = C(EchoDelayMs, 40, 600);
            EchoFeedback = C(EchoFeedback, 0, 0.85f);
            ReverbLevel = C(ReverbLevel, 0, 1);
            ReverbTimeS = C(ReverbTimeS, 0.3f, 6);
            ReverbPreDelayMs = C(ReverbPreDelayMs, 0, 150);
            ReverbDamping = C(ReverbDamping, 0, 0.95f);
            GateDb = C(GateDb, -80, -25);
            Compressor = C(Compressor, 0, 1);
            LimiterDb = C(LimiterDb, -12, 0);
            DeEsser = C(DeEsser, 0, 1);
            HighPassHz = C(HighPassHz, 20, 300);
            Balance = C(Balance, -1, 1);
            // Any array other than exactly ten bands is replaced by flat bands, so ApplyBlock can
            // always index 0..9.
            if (Eq10 == null || Eq10.Length != 10) Eq10 = new float[10];
            for (int i = 0; i < 10; i++) Eq10[i] = C(Eq10[i], -12, 12);
            // Values 0..4 pass; ApplyBlock treats 3 and 4 like 0 for tranTram and the cut-off,
            // applies no extra limiter cap to them and leaves anti-feedback allowed.
            if (OutputKind < 0 || OutputKind > 4) OutputKind = 1;
            EnhancerAmt = C(EnhancerAmt, 0, 1);
            WarmAmt = C(WarmAmt, 0, 1);
            SoftAmt = C(SoftAmt, 0, 1);
            ReverbWidth = C(ReverbWidth, 0, 1);
            PitchAmt = C(PitchAmt, 0, 1);
            PitchSpeed = C(PitchSpeed, 0, 1);
            Mic2GainDb = C(Mic2GainDb, -12, 30);
            Mic2Volume = C(Mic2Volume, 0, 1.5f);
        }

        /// <summary>
        /// NaN maps to the lower bound, e.g. a NaN MicGainDb becomes −12 and a NaN MicVolume
        /// becomes 0.
        /// </summary>
        private static float C(float v, float a, float b) =>
            float.IsNaN(v) ? a : Math.Max(a, Math.Min(b, v));
    }

    /// <summary>
    /// Chuỗi hiệu ứng vocal. Trật tự:
    ///   HPF24 + notch 50/100 → [Gate] → [Pitch] → shelf 120 + peak 1.2k + shelf 7k → EQ 10 dải → [Màu giọng]
    ///   → [Compressor] → DeEsser → [AntiFeedback] → ×mic volume → [Echo] → [Reverb]
    ///   → ×(Master × ramp × mute × balance) → soft limit.
    ///
    /// Ramp khởi động: tăng tuyến tính 0→1 trong 3 s.
    /// </summary>
    public sealed class VocalChain
    {
        public readonly NoiseGate Gate;
        public readonly Compressor Comp;
        public readonly DeEsser DeEss;
        public readonly Echo Echo;
        public readonly Reverb Rev;
        public readonly Limiter Lim;
        public readonly AntiFeedback Afb;
        public readonly VoiceColor Color;
        public readonly PitchCorrector Pitch;
        // bản thu có envelope giới hạn riêng, cùng trần với Lim
        private readonly Limiter limRec;

        // preFilter (cứng)
        private readonly Biquad hpf1, hpf2, bass, mid, treble, hum50, hum100;
        private readonly Biquad[] eq = new Biquad[10];
        public static readonly float[] EqHz = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

        // smoothers
        private Smooth sIn, sVol, sEcho, sRev, sMaster, sBalL, sBalR, sMute, sDry;

        /// <summary>
        /// Replaced whole by SetParams, possibly from another thread, and read once per block; this
        /// class does not modify the object after publishing it.
        /// </summary>
        private volatile VocalParams p;
        private readonly float fs;
        private float startRamp;
        private readonly float rampStep;

        // metering
        public float PeakIn, PeakOut, PeakVocal;
        public bool Clipped;

        public VocalChain(float fs, VocalParams prm)
        {
            this.fs = fs;
            hpf1 = new Biquad(Biquad.Kieu.ThongCao, 90, 0.54);
            hpf2 = new Biquad(Biquad.Kieu.ThongCao, 90, 1.31);
            hum50 = new Biquad(Biquad.Kieu.Notch, 50, 8);
            hum100 = new Biquad(Biquad.Kieu.Notch, 100, 8);
            bass = new Biquad(Biquad.Kieu.LowShelf, 120, 0.7);
            mid = new Biquad(Biquad.Kieu.Peak, 1200, 0.8);
            treble = new Biquad(Biquad.Kieu.HighShelf, 7000, 0.7);
            for (int i = 0; i < 10; i++)
                eq[i] = new Biquad(i == 0 ? Biquad.Kieu.LowShelf : i == 9 ? Biquad.Kieu.HighShelf : Biquad.Kieu.Peak,
                                   EqHz[i], i == 0 || i == 9 ? 0.7 : 1.1);
            Gate = new NoiseGate(fs);
            Comp = new Compressor(fs);
            DeEss = new DeEsser(fs);
            Echo = new Echo(fs);
            Rev = new Reverb(fs);
            Lim = new Limiter(fs);
            limRec = new Limiter(fs);
            Afb = new AntiFeedback(fs);
            Color = new VoiceColor(fs);
            Pitch = new PitchCorrector(fs);

            p = prm.Clone();
            p.Clamp();
            sIn.Init(0, 20, fs);
            sVol.Init(0, 20, fs);
            sEcho.Init(0, 30, fs);
            sRev.Init(0, 30, fs);
            sMaster.Init(0, 30, fs);
            sBalL.Init(1, 30, fs);
            sBalR.Init(1, 30, fs);
            sMute.Init(1, 8, fs);
            sDry.Init(1, 30, fs);
            // At 48 kHz the step is 1/144000 per sample, so startRamp reaches 1 after 3 s.
            rampStep = 1f / (fs * 3f);
            // Run once here so that every filter and stage is configured before the first Process
            // call.
            ApplyBlock();
        }

        public void SetParams(VocalParams prm)
        {
            var c = prm.Clone();
            c.Clamp();
            // Clamping happens on the private clone before publishing, so the audio thread never
            // sees unclamped values or later changes made by the caller.
            p = c; // hiệu lực tại đầu block sau
        }

        /// <summary>
        /// Returns the clamped copy in use, not the object that was passed to SetParams.
        /// </summary>
        public VocalParams Params => p;

        public void RestartRamp() => startRamp = 0f;

        public void ClearTails()
        {
            Echo.Clear();
            Rev.Clear();
        }

        // ───────── cập nhật block (ở đầu buffer) ─────────
        public void ApplyBlock()
        {
            // A single read of the volatile field, so a SetParams arriving during this update
            // cannot mix two parameter sets within one block.
            var pr = p;
            // trần tăng trầm và tần số cắt thấp theo loại thiết bị đầu ra
            float tranTram = pr.OutputKind == 2 ? 6f : pr.OutputKind == 1 ? 3f : 12f;
            float cut = pr.OutputKind == 2 ? 100f : pr.OutputKind == 1 ? 130f : 20f;
            // The user high-pass can only be raised: HighPassHz 90 on kind 1 becomes 130 Hz. Q
            // 0.54 and 1.31 are the two sections of a fourth-order Butterworth response.
            float hp = Math.Max(pr.HighPassHz, cut);
            hpf1.Set(hp, 0.54, 0, fs);
            hpf2.Set(hp, 1.31, 0, fs);
            hum50.Set(50, 8, 0, fs);
            hum100.Set(100, 8, 0, fs);
            bass.Set(120, 0.7, Math.Min(pr.BassDb, tranTram), fs);
            mid.Set(1200, 0.8, pr.MidDb, fs);
            treble.Set(7000, 0.7, pr.TrebleDb, fs);
            for (int i = 0; i < 10; i++)
            {
                float g = pr.EqAdvanced ? pr.Eq10[i] : 0f;
                // Bands 0..2 (31, 62 and 125 Hz) share the same boost cap as the bass shelf.
                if (i <= 2) g = Math.Min(g, tranTram);
                eq[i].Set(EqHz[i], i == 0 || i == 9 ? 0.7 : 1.1, g, fs);
            }
            // GateDb from −80 up to −79 switches the gate off.
            Gate.Bat = pr.GateDb > -79;
            Gate.NguongDb = pr.GateDb;
            // Compressor 0..1 -> ngưỡng, tỉ lệ và bù gain
            float c = pr.Compressor;
            if (pr.OutputKind == 1) c = Math.Max(c, 0.35f); // loa nhỏ: nén tối thiểu 0.35
            // Example c = 0.4: NguongDb −16.8, TiLe 3, BuDb 16.8·(1−1/3)·0.45 ≈ 5.04. At c ≤ 0.01,
            // BuDb is 0 and TiLe is forced to 1. On kind 1 the 0.35 floor gives −15.7 and 2.75.
            Comp.NguongDb = -8f - 22f * c;
            Comp.TiLe = 1f + 5f * c;
            Comp.BuDb = -Comp.NguongDb * (1f - 1f / Comp.TiLe) * 0.45f * (c > 0.01f ? 1 : 0);
            if (c <= 0.01f) Comp.TiLe = 1f;
            DeEss.MucDo = pr.DeEsserOn ? pr.DeEsser : 0f;
            Color.Set(pr.EnhancerOn ? pr.EnhancerAmt : 0f, pr.WarmOn ? pr.WarmAmt : 0f, pr.SoftOn ? pr.SoftAmt : 0f);
            Pitch.On = pr.PitchOn;
            Pitch.Amount = pr.PitchAmt;
            Pitch.Speed = pr.PitchSpeed;
            Rev.DoRong = pr.ReverbWidth;
            Echo.DelayMs = pr.EchoDelayMs;
            Echo.Feedback = pr.EchoFeedback;
            Rev.ThoiGianS = pr.ReverbTimeS;
            Rev.PreDelayMs = pr.ReverbPreDelayMs;
            Rev.GiamChan = pr.ReverbDamping;
            // limiter tai nghe/loa nhỏ: ≤ −3 dB; loa USB: ≤ −2 dB
            float tran = pr.LimiterOn ? pr.LimiterDb : -0.1f;
            // The default LimiterDb of −1 becomes −3 on kinds 0 and 1 and −2 on kind 2; with
            // LimiterOn false the ceiling starts from −0.1 and is then capped the same way.
            if (pr.OutputKind == 0 || pr.OutputKind == 1) tran = Math.Min(tran, -3f);
            else if (pr.OutputKind == 2) tran = Math.Min(tran, -2f);
            Lim.TranDb = limRec.TranDb = tran;
            // anti-feedback: không áp trên Tai nghe (OutputKind 0)
            Afb.Bat = pr.AntiFeedback && pr.OutputKind != 0;
            // A target of 0 removes the dry path, leaving only the echo and reverb returns in the
            // output.
            sDry.T = pr.AvoidDoubleVoice ? 0f : 1f; // tránh trùng giọng: bỏ nhánh khô
            sIn.T = Db.ToGain(pr.MicGainDb);
            sVol.T = pr.MuteMic ? 0f : pr.MicVolume;
            sEcho.T = pr.EchoOn ? pr.EchoLevel * 0.8f : 0f;
            sRev.T = pr.ReverbOn ? pr.ReverbLevel * 1.2f : 0f;
            sMaster.T = pr.Master;
            // Balance attenuates one side only: +0.5 keeps R at 1 and sets L to 0.5.
            sBalL.T = pr.Balance > 0 ? 1f - pr.Balance : 1f;
            sBalR.T = pr.Balance < 0 ? 1f + pr.Balance : 1f;
            sMute.T = pr.MuteAll ? 0f : 1f;
        }

        // ───────── xử lý một mẫu mono → stereo (l, r ra loa; recL, recR cho bản thu) ─────────
        public void Process(float x, out float l, out float r, out float recL, out float recR)
        {
            float gIn = sIn.Next();
            float v = x * gIn;
            // PeakIn is measured after input gain and before any filter; PeakIn, PeakVocal,
            // PeakOut and Clipped are only ever raised in this method, never lowered.
            float a = Math.Abs(v); if (a > PeakIn) PeakIn = a;

            // preFilter
            v = hpf2.Process(hpf1.Process(v));
            v = hum100.Process(hum50.Process(v));
            v = Gate.Process(v);
            // Pitch correction sits after the gate and before tone shaping, so its detector sees
            // the high-passed, hum-notched signal.
            v = Pitch.Process(v);
            v = treble.Process(mid.Process(bass.Process(v)));
            for (int i = 0; i < 10; i++) v = eq[i].Process(v);
            v = Color.Process(v);

            v = Comp.Process(v);
            v = DeEss.Process(v);
            v = Afb.Process(v);

            float vol = sVol.Next();
            // Applied before the echo and reverb sends, so the effect levels follow mic volume and
            // MuteMic.
            v *= vol; // ×mic volume trước echo/reverb

            // wet
            float wet = Echo.Process(v);
            // The echo output also feeds the reverb at 0.35, so repeats get reverberated; only the
            // reverb returns differ between the left and right channels.
            Rev.Process(v + wet * 0.35f, out float rL, out float rR);

            float ge = sEcho.Next(), gr = sRev.Next();
            float dry = v * sDry.Next();
            float fxL = wet * ge + rL * gr, fxR = wet * ge + rR * gr;
            float outL = dry + fxL;
            float outR = dry + fxR;
            // bản thu luôn giữ nhánh khô đủ mức, kể cả khi tránh trùng giọng
            recL = v + fxL;
            recR = v + fxR;

            // PeakVocal is taken after mic volume and before the effects are added.
            float a2 = Math.Abs(v); if (a2 > PeakVocal) PeakVocal = a2;

            // ramp khởi động ~3 s
            if (startRamp < 1f) startRamp = Math.Min(1f, startRamp + rampStep);
            // Master, the startup ramp and MuteAll multiply into one gain; RestartRamp sets
            // startRamp to 0, which repeats the 3 s fade-in.
            float gm = sMaster.Next() * startRamp * sMute.Next();
            float bL = gm * sBalL.Next(), bR = gm * sBalR.Next();
            outL *= bL; outR *= bR;
            recL *= bL; recR *= bR;

            // soft limiter (gain đơn cho cả hai kênh để giữ ảnh giữa-trái-phải)
            float peak = Math.Max(Math.Abs(outL), Math.Abs(outR));
            float gLim = Lim.Gain(peak);
            outL *= gLim;
            outR *= gLim;

            // phát hiện clip
            float tran = Db.ToGain(Lim.TranDb);
            // The flag is set when a channel is still above the ceiling after the limiter gain,
            // before the final Limiter.Clip at that same ceiling.
            if (Math.Abs(outL) > tran || Math.Abs(outR) > tran) Clipped = true;

            l = Limiter.Clip(outL, tran);
            r = Limiter.Clip(outR, tran);
            float gRec = limRec.Gain(Math.Max(Math.Abs(recL), Math.Abs(recR)));
            recL = Limiter.Clip(recL * gRec, tran);
            recR = Limiter.Clip(recR * gRec, tran);

            float mx = Math.Max(Math.Abs(l), Math.Abs(r));
            if (mx > PeakOut) PeakOut = mx;
        }
    }
}
