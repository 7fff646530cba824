/*
 * Builds a fixed-size dialog entirely in code that records about twenty seconds of singing,
 * analyses it off the UI thread, and offers before/after auditioning of that same take. Recording
 * hands a VoiceAnalyzer to the engine's Analyzer property. A 50 ms timer drives the countdown, the
 * meter and the end of recording, and later watches previews for their natural end. Auditioning
 * temporarily swaps parameters on the main window through PreviewParams and returns to them
 * through RestoreParams, which also runs on close. Only Apply passes the suggested set to
 * ApplyAuto.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using VietKaraokePro.Audio;
using VietKaraokePro.Controls;
using VietKaraokePro.Models;

namespace VietKaraokePro
{
    /// <summary>
    /// AUTO SOUND – voice analysis in a separate window.
    /// Records live mic audio for 20 s, analyzes it and proposes settings.
    /// The operator can audition BEFORE/AFTER with his own voice, then apply or decline.
    /// </summary>
    public sealed class AutoSoundWindow : Window
    {
        readonly MainWindow main;
        readonly AudioEngine eng;
        readonly TextBlock title = new(), info = new(), result = new(), timeTxt = new();
        /// <summary>
        /// The maximum equals Secs, so bar.Value is fed elapsed seconds directly.
        /// </summary>
        readonly ProgressBar bar = new() { Height = 10, Maximum = Secs };
        readonly VuMeter vu = new() { Label = "MIC", Height = 120 };
        readonly Button bStart = new(), bBefore = new(), bAfter = new(), bStop = new(), bApply = new(), bCancel = new();
        readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// Tick compares an with eng.Analyzer to tell whether the current take is still being
        /// recorded.
        /// </summary>
        VoiceAnalyzer? an;
        /// <summary>
        /// before is a snapshot of the main window's parameters taken at analysis time, and after
        /// is the suggestion derived from it; both stay unset until an analysis succeeds.
        /// </summary>
        VocalParams before, after;
        float[]? sample;   // the recording (render rate) for auditioning
        DateTime t0;
        const int Secs = 20;

        public AutoSoundWindow(MainWindow m)
        {
            main = m; eng = m.Engine;
            Title = "AUTO SOUND – Tự động chỉnh âm hay";
            Width = 760; Height = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Brushes and button styles are looked up by key in application resources;
            // FindResource throws if a key is missing.
            Background = (Brush)FindResource("Panel"); Foreground = (Brush)FindResource("Chu");
            FontFamily = new FontFamily("Segoe UI"); ResizeMode = ResizeMode.NoResize;
            var root = new DockPanel { Margin = new Thickness(18) };
            // tiêu đề
            title.Text = "✨ AUTO SOUND"; title.FontSize = 24; title.FontWeight = FontWeights.Bold;
            title.Foreground = (Brush)FindResource("Vang"); DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
            info.TextWrapping = TextWrapping.Wrap; info.FontSize = 14.5; info.Margin = new Thickness(0, 6, 0, 10);
            info.Text = "Đeo tai nghe (hoặc để loa nhỏ), bấm BẮT ĐẦU rồi hát một đoạn bài quen thuộc khoảng 20 giây với giọng bình thường – cả câu to và câu nhỏ. Phần mềm sẽ phân tích độ lớn, dải tần, tiếng trầm/trung/cao, tạp âm nền, quá tải và đề xuất thông số hợp với giọng bạn.";
            DockPanel.SetDock(info, Dock.Top); root.Children.Add(info);
            // ghi âm
            var rec = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(rec, Dock.Top);
            DockPanel.SetDock(vu, Dock.Left);
            vu.Margin = new Thickness(0, 0, 14, 0);
            rec.Children.Add(vu);
            var recBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            timeTxt.FontSize = 20; timeTxt.FontWeight = FontWeights.SemiBold; timeTxt.Text = "Sẵn sàng";
            recBox.Children.Add(timeTxt);
            recBox.Children.Add(bar);
            Btn(bStart, "🎤 BẮT ĐẦU HÁT THỬ (20 giây)", "NutAuto");
            recBox.Children.Add(bStart);
            rec.Children.Add(recBox); root.Children.Add(rec);

            // nút dưới cùng
            var btns = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(btns, Dock.Bottom);
            Btn(bBefore, "▶ Nghe TRƯỚC khi chỉnh", null);
            Btn(bAfter, "▶ Nghe SAU khi chỉnh", null);
            Btn(bStop, "⏹ Dừng nghe", null);
            Btn(bApply, "✔ ÁP DỤNG", "NutVang");
            Btn(bCancel, "Đóng", null);
            foreach (var b in new[] { bBefore, bAfter, bStop, bApply, bCancel }) btns.Children.Add(b);
            root.Children.Add(btns);

            result.TextWrapping = TextWrapping.Wrap; result.FontSize = 13.5; result.LineHeight = 22;
            root.Children.Add(new ScrollViewer { Content = result, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                 Background = (Brush)FindResource("Than"), Padding = new Thickness(10) });
            Content = root;

            // Audition, stop and apply stay disabled until an analysis has produced a take and
            // both parameter sets.
            bBefore.IsEnabled = bAfter.IsEnabled = bStop.IsEnabled = bApply.IsEnabled = false;
            bStart.Click += (s, e) => StartRec();
            bBefore.Click += (s, e) => Preview(before, "Đang nghe giọng bạn với thông số CŨ…");
            bAfter.Click += (s, e) => Preview(after, "Đang nghe giọng bạn với thông số MỚI (AUTO SOUND)…");
            bStop.Click += (s, e) => StopPreview();
            // StopPreview restores the main window's parameters before ApplyAuto receives the new
            // set.
            bApply.Click += (s, e) => { StopPreview(); main.ApplyAuto(after); Close(); };
            bCancel.Click += (s, e) => Close();
            // Closing always detaches the analyzer, stops any preview and restores parameters, so
            // closing mid-recording or mid-preview leaves no analyzer attached and no preview
            // running.
            Closed += (s, e) => { timer.Stop(); eng.Analyzer = null; if (eng.PreviewPlaying) eng.StopPreview(); main.RestoreParams(); };
            timer.Tick += (s, e) => Tick();
        }

        void Btn(Button b, string text, string? style)
        {
            b.Content = text; if (style != null) b.Style = (Style)FindResource(style);
            b.FontSize = 14; b.Padding = new Thickness(14, 8, 14, 8);
        }

        void StartRec()
        {
            // Without a running engine nothing can be recorded, so only a message is shown.
            if (!eng.Running) { result.Text = "Chưa có âm thanh – hãy cắm micro."; return; }
            StopPreview();
            // MaxSeconds is one more than the 20 s countdown, because recording stops only on the
            // first tick at or past 20 s.
            an = new VoiceAnalyzer { Rate = eng.CaptureRate, MaxSeconds = Secs + 1 };
            eng.Analyzer = an;
            t0 = DateTime.Now;
            bStart.IsEnabled = false; result.Text = "Hãy hát… (phần mềm đang nghe)";
            timer.Start();
        }

        void Tick()
        {
            // Three states are checked in order: recording, preview playing, and a preview that
            // ended by itself while bStop was still enabled.
            if (an != null && eng.Analyzer == an)
            {
                // At 7.4 s elapsed, the bar shows 7.4 and the label shows 20 − 7 = 13 seconds.
                double el = (DateTime.Now - t0).TotalSeconds;
                bar.Value = Math.Min(Secs, el);
                timeTxt.Text = "Đang nghe giọng hát: " + Math.Max(0, Secs - (int)el) + " giây";
                vu.Set(an.LastPeak);
                // Detaching first keeps the take from growing. Because eng.Analyzer is now null,
                // later ticks fall through to the preview branches while Analyze continues
                // asynchronously.
                if (el >= Secs) { eng.Analyzer = null; Analyze(); }
            }
            else if (eng.PreviewPlaying)
            {
                var ch = eng.Chain;
                // Resetting PeakOut makes each 50 ms tick show only the peak since the previous
                // tick.
                if (ch != null) { vu.Set(ch.PeakOut); ch.PeakOut = 0; }
            }
            else if (bStop.IsEnabled && !eng.PreviewPlaying)
            {
                // preview ended on its own
                bStop.IsEnabled = false; main.RestoreParams();
                timeTxt.Text = "Đã nghe xong – chọn Nghe trước / Nghe sau hoặc Áp dụng.";
            }
        }

        async Task Analyze()
        {
            timeTxt.Text = "Đang phân tích…";
            // Analysis runs on a pool thread so the window stays responsive; the continuation
            // resumes on the UI thread to update the controls.
            var a = await Task.Run(() => an!.Analyze());
            bStart.IsEnabled = true; bStart.Content = "🎤 HÁT THỬ LẠI";
            // On failure the timer stops and any earlier suggestion stays; the start button is
            // re-enabled either way so another take can be tried.
            if (!a.Ok) { result.Text = "⚠ " + a.Error; timeTxt.Text = "Chưa phân tích được"; timer.Stop(); return; }
            var notes = new List<string>();
            before = main.CurrentParams.Clone();
            // Suggest works from the snapshot and fills notes with the explanation lines listed in
            // the result text.
            after = VoiceAnalyzer.Suggest(before, a, notes);
            sample = an.Samples();   // the take, mono at capture rate (resampled so the recording plays at RenderRate)
            // When device rates differ, a 20 s take at 48000 Hz (960000 samples) played at 44100
            // Hz becomes 882000 samples.
            if (eng.CaptureRate != eng.RenderRate && sample.Length > 0) sample = Resample(sample, eng.CaptureRate, eng.RenderRate);
            result.Text = "KẾT QUẢ PHÂN TÍCH (" + a.Seconds.ToString("0") + " giây, " + a.VoicedPct.ToString("0") + "% thời gian có giọng)\n"
                        + "• " + string.Join("\n• ", notes) + "\n\nBấm “Nghe TRƯỚC” và “Nghe SAU” để so sánh chính giọng bạn vừa hát, rồi bấm ÁP DỤNG.";
            timeTxt.Text = "Đã có đề xuất cho " + a.VoiceType;
            bBefore.IsEnabled = bAfter.IsEnabled = bApply.IsEnabled = true;
        }

        void Preview(VocalParams p, string msg)
        {
            // Nothing can be auditioned until an analysis has produced a take.
            if (sample == null) return;
            // Parameters are swapped in before playback starts, so the whole take is heard with p.
            main.PreviewParams(p);
            eng.StartPreview(sample);
            bStop.IsEnabled = true;
            timeTxt.Text = msg;
            timer.Start();  // watch for the preview to end
        }

        void StopPreview()
        {
            // RestoreParams runs even when no preview was playing, so this also serves before
            // recording and before applying.
            if (eng.PreviewPlaying) eng.StopPreview();
            main.RestoreParams();
            bStop.IsEnabled = false;
        }

        /// <summary>
        /// Linear interpolation: output sample i reads source position i·from/to and mixes its two
        /// neighbours by the fractional part. With 48000 to 44100, i = 10 maps to 10.884, giving
        /// 0.116·x[10] + 0.884·x[11]. The output length is the input length divided by the ratio,
        /// truncated. Positions whose upper neighbour lies past the end are written as 0.
        /// </summary>
        static float[] Resample(float[] x, int from, int to)
        {
            double ratio = (double)from / to;
            int n = (int)(x.Length / ratio);
            var y = new float[n];
            for (int i = 0; i < n; i++)
            {
                double p = i * ratio; int k = (int)p; float f = (float)(p - k);
                y[i] = k + 1 < x.Length ? x[k] * (1 - f) + x[k + 1] * f : 0f;
            }
            return y;
        }
    }
}
