/*
 * A vertical 24-segment microphone level meter drawn directly in OnRender. Set turns a linear peak
 * into a 0..1 position over −60..0 dBFS, rises at once, falls slowly, keeps a peak-hold marker and
 * requests a redraw. Segments above −12 dB are yellow and above −3 dB red, with Label drawn under
 * the bar.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace VietKaraokePro.Controls;

public sealed class VuMeter : FrameworkElement
{
    // Các Brush tĩnh đã đóng băng, dùng chung, tránh tạo mới mỗi lần vẽ.
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static readonly Brush Xanh = Frozen(Color.FromRgb(61, 220, 132));
    private static readonly Brush Vang = Frozen(Color.FromRgb(242, 193, 78));
    private static readonly Brush Do = Frozen(Color.FromRgb(255, 77, 77));
    private static readonly Brush Tat = Frozen(Color.FromRgb(26, 34, 54));
    private static readonly Brush Nen = Frozen(Color.FromRgb(10, 14, 24));
    private static readonly Typeface Tf = new("Segoe UI");

    /// <summary>
    /// level is the bar height and hold the peak marker, both in 0..1.
    /// </summary>
    private double level, hold;
    private int holdTicks;
    public string Label = "";

    public VuMeter() { Width = 26; Height = 150; }

    // peak: 0..1, quy đổi sang dBFS để hiển thị
    public void Set(double peak)
    {
        // Example: a peak of 0.5 gives −6.02 dB and a target of 53.98/60 ≈ 0.90. Zero or negative
        // gives 0, and peaks above 1 are capped at 1.
        double db = peak <= 1e-6 ? -60 : 20 * Math.Log10(peak);
        double target = Math.Max(0, Math.Min(1, (db + 60) / 60.0));
        // Tăng nhanh, giảm chậm
        level = Math.Max(target, level - 0.035);
        // The marker holds for about 30 calls after its last peak, then falls 0.02 per call.
        if (target >= hold) { hold = target; holdTicks = 30; }
        else if (--holdTicks < 0) hold = Math.Max(0, hold - 0.02);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight - 16;  // chừa nhãn dưới
        int n = 24;
        double seg = h / n;
        dc.DrawRoundedRectangle(Nen, null, new Rect(0, 0, w, h), 3, 3);
        for (int i = 0; i < n; i++)
        {
            double t = (i + 1.0) / n;
            double db = t * 60 - 60;
            // Segment i is at t=(i+1)/24. For i=22, dB ≈ −2.5, so red; for i=19, dB = −10, so
            // yellow.
            Brush b = db > -3 ? Do : db > -12 ? Vang : Xanh;
            bool on = t <= level + 1e-9;
            // Lights any segment within one segment-height of the hold position, even above the
            // bar.
            bool hot = Math.Abs(t - hold) < (1.0 / n);
            dc.DrawRectangle((on || hot) ? b : Tat, null,
                new Rect(3, h - (i + 1) * seg + 1, w - 6, seg - 2));
        }
        var ft = new FormattedText(Label, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, Tf, 10.5, Brushes.LightGray, 1.0);
        dc.DrawText(ft, new Point((w - ft.Width) / 2, h + 2));
    }
}
