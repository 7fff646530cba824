/*
 * Starts the program either as a headless self-test, when any argument equals --tu-kiem-tra in any
 * case, or as the normal window after claiming a named mutex so that only one copy runs. The
 * self-test runs on its own MTA thread, which the startup thread joins. It opens the audio engine
 * with saved settings and a stock preset, polls peaks and counters every 100 ms, and rewrites its
 * whole report after every line. The UI path stores test switches in static fields of MainWindow
 * before creating it. TestMode derives from one of those fields, so it reads false until --chup
 * has been parsed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace VietKaraokePro
{
    public partial class App : Application
    {
        /// <summary>
        /// Appends one time-stamped line to a log beside the executable; any I/O failure is
        /// swallowed, so logging never throws into a caller, including the unhandled-exception
        /// handler.
        /// </summary>
        public static void Log(string s)
        {
            // luôn ghi – phục vụ gỡ lỗi khi nghe thấy trục trặc
            try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "nhat-ky-ung-dung.txt"),
                      DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            } catch { }
        }
        /// <summary>
        /// Kept in a static field for the whole run so the named mutex stays owned and later
        /// launches see first as false.
        /// </summary>
        static Mutex one;

        /// <summary>
        /// True only after --chup supplied a capture path; the exception handler uses it to skip
        /// message boxes during unattended runs.
        /// </summary>
        public static bool TestMode { get => VietKaraokePro.MainWindow.ShotPath != null; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Sustained low-latency GC mode is set before either path branches, so both the
            // self-test and the window run with it.
            System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
            if (e.Args.Select(a => a.ToLowerInvariant()).Contains("--tu-kiem-tra"))
            {
                var th = new Thread(() => SelfTest(e.Args));
                // Join holds the startup thread until the test returns, then Shutdown ends the
                // process; the self-test never creates a window or takes the single-instance
                // mutex.
                th.SetApartmentState(ApartmentState.MTA); th.Start(); th.Join();
                Shutdown(); return;
            }
            // With initiallyOwned true, first comes back false when another process already holds
            // the name, and this instance shows a notice and exits.
            one = new Mutex(true, "VietKaraokePro_1", out bool first);
            if (!first) { MessageBox.Show("VIET KARAOKE PRO đang mở rồi.", "VIET KARAOKE PRO"); Shutdown(); return; }
            // Every exception reaching the dispatcher is logged and marked handled so the UI keeps
            // running; only outside test mode is a dialog shown.
            DispatcherUnhandledException += (s, x) =>
            {
                Log("LOI: " + x.Exception);
                x.Handled = true;
                if (!TestMode) MessageBox.Show("Có lỗi: " + x.Exception.Message + "\nPhần mềm vẫn tiếp tục chạy.", "VIET KARAOKE PRO");
            };
            base.OnStartup(e);
            // chế độ kiểm tra:
            // --chup <đường-dẫn> <giây> --phat <đường-dẫn-nhạc> --pro
            for (int i = 0; i < e.Args.Length; i++)
            {
                // --chup consumes two following values, a path and a delay in seconds; if the
                // delay doesn't parse, TryParse leaves ShotDelay at 0.
                if (e.Args[i] == "--chup" && i + 2 < e.Args.Length) { VietKaraokePro.MainWindow.ShotPath = e.Args[i + 1]; int.TryParse(e.Args[i + 2], out VietKaraokePro.MainWindow.ShotDelay); }
                if (e.Args[i] == "--phat" && i + 1 < e.Args.Length) VietKaraokePro.MainWindow.TestUrl = e.Args[i + 1];
                if (e.Args[i] == "--pro") VietKaraokePro.MainWindow.TestPro = true;
            }
            Log("Khoi dong giao dien, tham so: " + string.Join(" ", e.Args));
            // A failure while building the main window is logged; in test mode the app shuts down
            // instead of rethrowing, so a scripted run still ends.
            try { new MainWindow().Show(); }
            catch (Exception ex) { Log("LOI KHOI TAO: " + ex); if (TestMode) Shutdown(); else throw; }
        }

        /// <summary>Chạy thật trên thiết bị đang dùng rồi ghi kết quả ra tệp (không cần giao diện).</summary>
        static void SelfTest(string[] a)
        {
            // Any numeric argument sets the duration, clamped to 3–7200 s, so 1 becomes 3 and 9000
            // becomes 7200; a later number overrides an earlier one.
            int seconds = 10;
            // mặc định ghi ra thư mục phần mềm
            string outFile = Path.Combine(AppContext.BaseDirectory, "ket-qua-tu-kiem-tra.txt");
            bool doTre = false;
            for (int i = 0; i < a.Length; i++)
            {
                if (int.TryParse(a[i], out int s)) seconds = Math.Max(3, Math.Min(s, 7200));
                if (a[i].Equals("--do-tre", StringComparison.OrdinalIgnoreCase)) doTre = true;
                // --out: nơi ghi kết quả
                if (a[i].Equals("--out", StringComparison.OrdinalIgnoreCase) && i + 1 < a.Length) outFile = a[i + 1];
            }
            var sb = new System.Text.StringBuilder();
            // GHI ĐĨA NGAY theo nhịp – chạy đến 2 giờ là lâu, không thể chờ đến cuối
            void W(string s)
            {
                sb.AppendLine(s);
                try { File.WriteAllText(outFile, sb.ToString(), new System.Text.UTF8Encoding(true)); } catch { }
            }
            W("VIET KARAOKE PRO – tự kiểm tra " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            // The using declaration disposes the engine when the method returns, whether or not
            // Start succeeded.
            using var eng = new Audio.AudioEngine();
            W("--- Micro ---");
            foreach (var d in eng.Inputs()) W("  " + d.Name + (d.IsDefault ? " [mặc định]" : "") + " | " + d.Format);
            W("--- Loa / tai nghe ---");
            foreach (var d in eng.Outputs()) W("  " + d.Name + (d.IsDefault ? " [mặc định]" : "") + " | " + d.Format);
            var st = Models.Store.Load();
            var mic = eng.AutoPickMic(st.InputId);
            W("Micro tự chọn: " + (mic?.Name ?? "KHÔNG CÓ") + (mic != null && Audio.AudioEngine.IsMaono(mic.Name) ? "  → NHẬN DIỆN MAONO: ĐẠT" : "  → chưa thấy micro Maono"));
            // Master is lowered to 0.50 on the cloned preset before it is handed to the engine.
            var p = Models.Presets.Get("Karaoke gia đình").Clone();
            p.Master = 0.50f;
            eng.SetParams(p);
            if (!eng.Start(mic?.Id, null, st.BufferSamples))
                W("MỞ ÂM THANH: LỖI – " + eng.LastError);
            else
            {
                W($"Mở âm thanh: ĐẠT | {eng.CaptureName} ({eng.CaptureRate} Hz, {eng.CaptureChannels} kênh) → {eng.RenderName} ({eng.RenderRate} Hz, {eng.RenderChannels} kênh)");
                W($"Chu kỳ thiết bị: thu {eng.CapturePeriodMs:0.00} ms, phát {eng.OutputPeriodMs:0.00} ms, độ trễ luồng phát Windows báo {eng.OutputStreamLatencyMs:0.0} ms, buffer {eng.BufferSamples} mẫu");
                float inPeak = 0f, outPeak = 0f;
                double hot = 0;
                int clips = 0;
                var t0 = DateTime.Now;
                int lastMin = -1;
                // Each 100 ms poll keeps the running maximum of the input and output peaks, then
                // zeroes the chain's peak holders so the next poll sees only new peaks. A set
                // Clipped flag is counted and cleared, so clips counts polls in which clipping
                // occurred, not individual samples.
                while ((DateTime.Now - t0).TotalSeconds < seconds)
                {
                    Thread.Sleep(100);
                    var ch = eng.Chain;
                    // The loop ends early if the engine no longer exposes a chain.
                    if (ch == null) break;
                    inPeak = Math.Max(inPeak, ch.PeakIn);
                    outPeak = Math.Max(outPeak, ch.PeakOut);
                    ch.PeakIn = ch.PeakVocal = ch.PeakOut = 0;
                    if (ch.Clipped) { clips++; ch.Clipped = false; }
                    hot = Math.Max(hot, eng.CpuLoad);
                    // KẾT QUẢ THEO PHÚT (khi chạy lâu) để biết ĐÚNG PHÚT NÀO trục trặc
                    if ((int)(DateTime.Now - t0).TotalMinutes != lastMin && seconds >= 120)
                    {
                        // Only for runs of 120 s or more: whenever the whole-minute count changes,
                        // a line of cumulative counters is written. The first poll writes minute
                        // 0, and at 60.05 s lastMin becomes 1.
                        lastMin = (int)(DateTime.Now - t0).TotalMinutes;
                        W($"  phút {lastMin}: callback thu {eng.CaptureCallbacks}, phát {eng.RenderCallbacks}, hụt đệm {eng.Underruns}, đệm {eng.FillMs:0.0} ms");
                    }
                }
                W($"Chạy {seconds} s: callback thu {eng.CaptureCallbacks}, phát {eng.RenderCallbacks}, hụt đệm (rè/mất tiếng) {eng.Underruns}, mức đệm {eng.FillMs:0.0} ms");
                // The linear peak 0.003 is the threshold for calling the input real signal;
                // 20·log10(0.003) is about −50 dB.
                W($"Tín hiệu micro lớn nhất: {Audio.Db.FromGain(inPeak):0.0} dBFS " + (inPeak > 0.003f ? "→ THU ĐƯỢC TÍN HIỆU THẬT" : "→ gần như im lặng (micro chưa cắm, bị tắt tiếng hoặc chưa ai nói)"));
                // CpuLoad is a fraction of block time, so 0.42 prints as 42.0%.
                W($"Đầu ra lớn nhất: {Audio.Db.FromGain(outPeak):0.0} dBFS, số lần chạm trần {clips}, tải xử lý lớn nhất {(hot * 100):0.0}% thời gian khối");
                // ĐO ĐỘ TRỄ THẬT (chỉ khi có --do-tre)
                if (doTre)
                {
                    // Seven round trips are attempted; a summary is written when at least one
                    // succeeded (n > 0), otherwise the notes give the reason.
                    var lat = eng.MeasureLatency(7);
                    W(lat.n > 0
                        ? $"ĐỘ TRỄ THỰC TẾ micro→loa (đo vòng loa→micro): trung vị {lat.medianMs:0.0} ms, thấp nhất {lat.minMs:0.0}, cao nhất {lat.maxMs:0.0} ({lat.n}/7 lần)"
                        : "ĐỘ TRỄ: chưa đo được – " + lat.notes);
                }
                // Stop runs before the final XONG line, so a report ending in XONG got past
                // stopping the engine.
                eng.Stop();
                W("XONG");
            }
        }
    }
}
