/*
 * Applies three optional colourings in series, each scaled by an amount from 0 to 1. Set
 * recomputes the filter gains at once, while the exciter and saturation mix amounts move through
 * smoothers. With all amounts at zero, every filter has 0 dB gain and both nonlinear branches are
 * skipped.
 */
using System;

namespace VietKaraokePro.Audio
{
    /// <summary>
    /// Màu giọng: Enhancer = thêm hiện diện 3.5 kHz + hài ở dải cao; Warm = ấm hơn (nâng 220 Hz, giảm dải rất cao,
    /// bão hòa nhẹ); Soft = mềm, dịu giọng (giảm 2.8 kHz và dải cao).
    /// </summary>
    public sealed class VoiceColor
    {
        private readonly float fs;
        private readonly Biquad presence, exHp;        // Enhancer
        private readonly Biquad warmLow, warmHi;       // Warm
        private readonly Biquad softHi, softMid;       // Soft
        private float enh, warm, soft;
        private Smooth sEnh, sWarm;

        public VoiceColor(float fs)
        {
            this.fs = fs;
            presence = new Biquad(Biquad.Kieu.Peak, 3500, 0.9);
            exHp = new Biquad(Biquad.Kieu.ThongCao, 2800, 0.7);
            exHp.Set(2800, 0.7, 0, fs);
            warmLow = new Biquad(Biquad.Kieu.Peak, 220, 0.8);
            warmHi = new Biquad(Biquad.Kieu.HighShelf, 9000, 0.7);
            softHi = new Biquad(Biquad.Kieu.HighShelf, 4500, 0.7);
            softMid = new Biquad(Biquad.Kieu.Peak, 2800, 1.0);
            sEnh.Init(0, 40, fs);
            sWarm.Init(0, 40, fs);
            Set(0, 0, 0);
        }

        public void Set(float enhancer, float warmV, float softV)
        {
            enh = enhancer; warm = warmV; soft = softV;
            // Gains scale linearly with the amount; at 0.4 this gives presence +1.6 dB, 220 Hz
            // +1.6 dB, the 9 kHz shelf −1.2 dB, the 4.5 kHz shelf −2.4 dB and 2.8 kHz −1.2 dB.
            presence.Set(3500, 0.9, 4.0 * enh, fs);
            warmLow.Set(220, 0.8, 4.0 * warm, fs);
            warmHi.Set(9000, 0.7, -3.0 * warm, fs);
            softHi.Set(4500, 0.7, -6.0 * soft, fs);
            softMid.Set(2800, 1.0, -3.0 * soft, fs);
            sEnh.T = enh;
            sWarm.T = warm;
        }

        public float Process(float x)
        {
            float e = sEnh.Next(), w = sWarm.Next();
            float v = presence.Process(x);
            if (e > 0.001f)
            {
                // The exciter high-passes the unprocessed input x, not the presence-boosted
                // signal.
                float hp = exHp.Process(x);
                v += e * 0.35f * (float)Math.Tanh(4.0 * hp); // hài ở dải cao
            }
            v = warmHi.Process(warmLow.Process(v));
            if (w > 0.001f)
            {
                float dr = 1f + 1.5f * w;
                // For small v, tanh(dr·v)/dr ≈ v, so quiet passages keep unity gain and only peaks
                // are rounded; at w = 0.4 the blend is 0.8 dry and 0.2 saturated, with a drive of
                // 1.6.
                v = (1f - 0.5f * w) * v + 0.5f * w * (float)Math.Tanh(dr * v) / dr;
            }
            v = softMid.Process(softHi.Process(v));
            return v;
        }
    }
}
