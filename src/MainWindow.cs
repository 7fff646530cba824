/*
 * Runs the main karaoke window: it loads saved settings, builds the mixer, device, preset and
 * recording controls from static tables, and keeps them bound to one live VocalParams object, P.
 * Every control edit changes P and then calls PushParams, which sends P to AudioEngine and the
 * music volume and mute state to the web player. Songs move from the queue into `current` and are
 * played through a WebView2 page served from a virtual host; the page reports back through
 * OnPlayerMessage, which advances the queue and records history. The `loading` flag must be set
 * while code fills controls, so that their handlers do not write back. SaveAll persists P, the
 * queue, favourites and history into `st`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using VietKaraokePro.Audio;
using VietKaraokePro.Controls;
using VietKaraokePro.Models;
using Forms = System.Windows.Forms;

namespace VietKaraokePro;

public partial class MainWindow : Window
{
    /// <summary>
    /// One client shared by every FetchTitle call. The 8-second timeout limits how long a title
    /// lookup can hang, and FetchTitle swallows a timeout, so the song keeps its placeholder title.
    /// </summary>
    private static readonly System.Net.Http.HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public const string Host = "vietkaraokepro.example";
    /// <summary>
    /// PlayFile remaps this second virtual host to the folder of whichever local file is being
    /// played, so the HTML5 player can fetch that file by URL.
    /// </summary>
    public const string MediaHost = "media.vietkaraokepro.example";
    /// <summary>
    /// Recordings go to a subfolder of the user's Music folder. RefreshRecs lists bare file names,
    /// and PlayRec and ExportMp3 resolve them against this path.
    /// </summary>
    private static readonly string RecDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "VietKaraokePro");

    private static readonly System.Text.RegularExpressions.Regex RxV =
        new(@"(?:[?&]v=|youtu\.be/|/shorts/|/embed/|/live/)([A-Za-z0-9_-]{11})");
    /// <summary>
    /// Captures a playlist id of 10 to 64 characters after "?list=" or "&amp;list="; ParseUrl uses
    /// it to choose between playing one video and playing the whole list.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxL =
        new(@"[?&]list=([A-Za-z0-9_-]{10,64})");
    /// <summary>
    /// Anchored at both ends, so it accepts only a bare 11-character id. Resume also uses it to
    /// check an id before loading it into a player.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxId =
        new(@"^[A-Za-z0-9_-]{11}$");

    /// <summary>
    /// One engine lives for the whole window lifetime. Closed stops the meter timer before
    /// disposing it, so no meter tick reads the engine after disposal.
    /// </summary>
    private readonly AudioEngine eng = new();
    /// <summary>
    /// Ticks about 30 times a second (1000 / 33 ≈ 30) to drive UpdateMeters. The clip-warning hold
    /// and the tooltip throttle are both counted in these ticks.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer meter = new()
    { Interval = TimeSpan.FromMilliseconds(33) };

    /// <summary>
    /// Settings loaded in the constructor. SaveAll copies the live parameters, queue, favourites
    /// and history back into it before writing it out.
    /// </summary>
    private AppSettings st = null!;
    /// <summary>
    /// Live vocal parameters edited by every control. It starts as a clone of st.Current,
    /// ApplyPreset and ApplyAuto replace it wholesale, and it reaches the engine only through
    /// PushParams, StartAudio or RestoreParams.
    /// </summary>
    private VocalParams P = null!;
    /// <summary>
    /// True while code fills controls, so ValueChanged, Checked and SelectionChanged handlers skip
    /// writing into P or restarting audio. RefreshUi, FillDeviceLists and MarkPreset set it back to
    /// false unconditionally at their end.
    /// </summary>
    private bool loading;

    // slider groups: prop name -> list of (slider, valueLabel)
    private readonly Dictionary<string, List<(Slider s, TextBlock lbl)>> sliders = new();
    /// <summary>
    /// These three collections are the ItemsSource of LstQueue, LstFav and LstHist, so adding,
    /// removing or moving items updates the lists directly; only in-place title changes need
    /// Items.Refresh.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<Song> queue = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<Song> favs = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<Song> hist = new();
    /// <summary>
    /// BuildMixer fills this in the order MIC, MIC 2, output, and UpdateMeters indexes it by those
    /// positions.
    /// </summary>
    private readonly List<VuMeter> vus = new();
    /// <summary>
    /// Keyed by the bool property that a toggle switches. Several toggles can share a key
    /// ("PitchOn" has two), and RefreshUi sets every toggle in a list to the same state.
    /// </summary>
    private readonly Dictionary<string, List<ToggleButton>> fxToggles = new();
    /// <summary>
    /// Quick-preset radio buttons whose Tag holds a preset name; MarkPreset checks the one whose
    /// Tag equals the current preset.
    /// </summary>
    private readonly List<RadioButton> chips = new();
    /// <summary>
    /// Display format for each fader key, used by RefreshUi to redraw value labels. If a key is
    /// registered twice, the last format wins.
    /// </summary>
    private readonly Dictionary<string, string> faderFmt = new();
    /// <summary>
    /// Checkboxes grouped by the bool VocalParams property they set; RefreshUi keeps every box in a
    /// group in step.
    /// </summary>
    private readonly Dictionary<string, List<CheckBox>> checks = new();

    /// <summary>
    /// Shared WebView2 environment created in InitWeb, which the main player, the TV player and the
    /// search view all use. It stays null if InitWeb fails, and EnsureSearchWeb then returns early.
    /// </summary>
    private CoreWebView2Environment env = null!;
    /// <summary>
    /// Non-null exactly while the TV window is open. ActiveWeb, ToggleFullscreen and PlayFile
    /// branch on it.
    /// </summary>
    private TvWindow? tv;
    /// <summary>
    /// Copy of the song now loaded, or null when idle. Enqueue and OpenFile start playback at once
    /// only when it is null.
    /// </summary>
    private Song? current;
    private bool fullscreen, searchInit;
    private WindowState prevState;
    private WindowStyle prevStyle;
    /// <summary>
    /// Heights of rows R0 to R4, captured on entering fullscreen and put back on leaving it.
    /// </summary>
    private GridLength[] saved = new GridLength[5];
    private NAudio.Wave.WaveOutEvent? recPlayer;
    private NAudio.Wave.AudioFileReader? recReader;
    /// <summary>
    /// Restarted on every DevicesChanged event, so a burst of device notifications leads to one
    /// OnDevicesChanged call 900 ms after the last notification.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer devDebounce = new()
    { Interval = TimeSpan.FromMilliseconds(900) };
    /// <summary>
    /// Static switches read by the Loaded handler. ShotPath triggers TestShot after ShotDelay
    /// seconds (never fewer than 3), TestUrl plays a link after 1.5 s, and TestPro opens the
    /// extended panel.
    /// </summary>
    public static string? ShotPath, TestUrl;
    public static int ShotDelay = 12;
    public static bool TestPro;
    /// <summary>
    /// Number of meter ticks for which the clip warning stays on screen. 45 ticks at 33 ms keep it
    /// visible for about 1.5 s after the last overload.
    /// </summary>
    private int clipHold;
    private AutoSoundWindow? autoWin;
    /// <summary>
    /// Id of the video last queued from the search view. OnSearchNav ignores repeated source
    /// changes with the same id, so one click queues a song only once.
    /// </summary>
    private string lastSearchAdd = "";

    /// <summary>
    /// Indexed by VocalParams.OutputKind in this order: wired headphones, small computer speakers,
    /// USB speakers, amplified external speakers, TV over HDMI. KindHint uses the same indices.
    /// </summary>
    private static readonly string[] KindNames =
        ["Tai nghe có dây", "Loa máy tính nhỏ", "Loa USB", "Loa ngoài có khuếch đại", "TV qua HDMI"];

    // Định nghĩa fader: tên thuộc tính, mã, nhãn tiếng Việt, min, max, fmt
    private record FSpec(string Prop, string Code, string Viet, double Min, double Max, string Fmt);
    /// <summary>
    /// Fmt is a composite format applied to the slider value. "{0:P0}" turns 0.85 into "85%", and
    /// "{0:+0;-0;0} dB" uses its positive, negative and zero sections to print 3 as "+3 dB", -3 as
    /// "-3 dB" and 0 as "0 dB".
    /// </summary>
    private static readonly FSpec[] Main10 =
    [
        new("MicVolume", "MIC", "Micro", 0, 1.5, "{0:P0}"),
        new("MusicVolume", "MUSIC", "Nhạc", 0, 100, "{0:0}"),
        new("BassDb", "BASS", "Trầm", -12, 12, "{0:+0;-0;0} dB"),
        new("MidDb", "MID", "Trung", -12, 12, "{0:+0;-0;0} dB"),
        new("TrebleDb", "TREBLE", "Cao", -12, 12, "{0:+0;-0;0} dB"),
        new("EchoLevel", "ECHO", "Tiếng vọng", 0, 1, "{0:P0}"),
        new("EchoDelayMs", "DELAY", "Độ trễ vọng", 40, 600, "{0:0} ms"),
        new("EchoFeedback", "REPEAT", "Lặp lại", 0, 0.85, "{0:P0}"),
        new("ReverbLevel", "REVERB", "Tiếng vang", 0, 1, "{0:P0}"),
        new("Master", "MASTER", "Tổng", 0, 1.2, "{0:P0}"),
    ];
    /// <summary>
    /// Each Prop must name a float property of VocalParams, because PropSetter casts the slider
    /// value to float. A misspelt name makes the first RefreshUi call throw inside BuildMixer.
    /// </summary>
    private static readonly FSpec[] Dyn =
    [
        new("MicGainDb", "GAIN", "Độ nhạy mic", -12, 30, "{0:0} dB"),
        new("GateDb", "GATE", "Chống ồn", -80, -25, "{0:0} dB"),
        new("Compressor", "COMP", "Nén", 0, 1, "{0:P0}"),
        new("LimiterDb", "LIMIT", "Trần", -12, 0, "{0:0.0} dB"),
        new("HighPassHz", "HPF", "Lọc trầm", 20, 300, "{0:0} Hz"),
        new("Balance", "BAL", "Trái/Phải", -1, 1, "{0:+0.00;-0.00;0}"),
        new("Mic2GainDb", "GAIN 2", "Mic 2 nhạy", -12, 30, "{0:0} dB"),
        new("Mic2Volume", "MIC 2", "Mic 2", 0, 1.5, "{0:P0}"),
    ];
    /// <summary>
    /// ReverbWidth is also listed in Fx, so two sliders register under that key and RefreshUi keeps
    /// both at the same position.
    /// </summary>
    private static readonly FSpec[] Rev =
    [
        new("ReverbTimeS", "TIME", "Thời gian vang", 0.3, 6, "{0:0.0} s"),
        new("ReverbPreDelayMs", "PRE", "Pre-delay", 0, 150, "{0:0} ms"),
        new("ReverbDamping", "DAMP", "Giảm chấn", 0, 0.95, "{0:P0}"),
        new("ReverbWidth", "WIDTH", "Độ rộng stereo", 0, 1, "{0:P0}"),
    ];
    /// <summary>
    /// Each tuple is (bool property the column toggles, float amount property, header code,
    /// caption). "PitchOn" appears twice, so the pitch amount and pitch speed columns each get a
    /// toggle bound to the same flag.
    /// </summary>
    private static readonly (string on, string amt, string code, string viet)[] Fx =
    [
        ("EnhancerOn", "EnhancerAmt", "ENHANCER", "Rõ & sáng"),
        ("WarmOn", "WarmAmt", "WARM", "Giọng ấm"),
        ("SoftOn", "SoftAmt", "SOFT", "Giọng mềm"),
        ("DeEsserOn", "DeEsser", "DE-ESSER", "Giảm chói, xì"),
        ("PitchOn", "PitchAmt", "PITCH", "Chỉnh cao độ"),
        ("PitchOn", "PitchSpeed", "PITCH SPD", "Tốc độ chỉnh"),
        ("ReverbOn", "ReverbWidth", "STEREO", "Vang stereo"),
    ];
    /// <summary>
    /// Pairs a short chip label with a preset name. The click handler looks the name up in
    /// AllPresets when clicked, so a name with no matching preset makes the chip do nothing.
    /// </summary>
    private static readonly (string lbl, string name)[] Quick =
    [
        ("Gia đình", "Karaoke gia đình"), ("Tai nghe", "Hát bằng tai nghe"),
        ("Loa nhỏ", "Hát bằng loa vi tính nhỏ"), ("Bolero", "Bolero và nhạc trữ tình"),
        ("Trữ tình", "Giọng hát ngọt ngào"), ("Nhạc trẻ", "Nhạc trẻ"),
        ("Giọng nam", "Giọng nam"), ("Giọng nữ", "Giọng nữ"),
        ("Tự nhiên", "Giọng hát tự nhiên"),
    ];

    public MainWindow()
    {
        // Must run first, because every named control used below is created here.
        InitializeComponent();
        st = Store.Load();
        // A working copy, so edits do not change st.Current until PushParams or SaveAll copies P
        // back.
        P = st.Current.Clone();
        // A saved Master above 0.85 is lowered to 0.85 at startup, so a loud setting never comes
        // back at full level; the fader can raise it again afterwards.
        if (P.Master > 0.85f) P.Master = 0.85f; // chống vọt
        LstQueue.ItemsSource = queue; LstFav.ItemsSource = favs; LstHist.ItemsSource = hist;
        foreach (var s in st.Queue) queue.Add(s);
        foreach (var s in st.Favorites) favs.Add(s);
        foreach (var s in st.History) hist.Add(s);
        // BuildMixer reads st.BufferSamples and st.CurrentPreset, so it must follow Store.Load; it
        // also ends with RefreshUi, which sets the XAML toggles from P before Wire attaches their
        // handlers.
        BuildMixer();
        Wire();
        // The player is initialised first. Audio then starts with auto set, so a failure is
        // reported in the status bar. The test hooks run last, after their delays.
        Loaded += async (_, _) =>
        {
            App.Log("Loaded");
            await InitWeb();
            App.Log("WebView2 xong");
            StartAudio(auto: true);
            App.Log("Am thanh: " + (eng.Running ? "chay" : eng.LastError));
            if (TestPro) ShowPro(true);
            if (TestUrl != null) { await Task.Delay(1500); PlayUrl(TestUrl, false); }
            if (ShotPath != null) { await Task.Delay(Math.Max(3, ShotDelay) * 1000); await TestShot(); }
        };
        // Settings are written while the window is closing, before Closed disposes the engine and
        // child windows.
        Closing += (_, _) => SaveAll();
        Closed += (_, _) =>
        {
            // The meter stops before eng.Dispose. Closing the TV and AUTO SOUND windows can throw
            // during shutdown, so those errors are ignored.
            meter.Stop();
            try { tv?.Close(); } catch { /* ignore */ }
            try { autoWin?.Close(); } catch { /* ignore */ }
            StopRecPlay();
            eng.Dispose();
        };
        // BeginInvoke posts each engine event onto the UI thread, so the handlers work whichever
        // thread raises them. For Howl, `sev` chooses between the severe text, which says the mic
        // was turned down, and the plain "howl blocked at N Hz" text.
        eng.Status += m => Dispatcher.BeginInvoke(() => Status(m));
        eng.Howl += (hz, sev) => Dispatcher.BeginInvoke(() =>
            Status((sev ? "⚠ Hú rít mạnh tại " : "Đã chặn tiếng hú tại ") + hz.ToString("0") + " Hz" +
                   (sev ? " – đã tự giảm micro. Hãy giảm âm lượng loa hoặc quay micro tránh loa." : "")));
        eng.DevicesChanged += () => Dispatcher.BeginInvoke(() => { devDebounce.Stop(); devDebounce.Start(); });
        // The tick stops the timer, so each burst of device changes produces only one
        // OnDevicesChanged call.
        devDebounce.Tick += (_, _) => { devDebounce.Stop(); OnDevicesChanged(); };
        meter.Tick += (_, _) => UpdateMeters();
        meter.Start();
    }

    public AudioEngine Engine => eng;
    public VocalParams CurrentParams => P;

    // ===================== AUDIO =====================
    private void StartAudio(bool auto)
    {
        // Opens the audio path. AutoPickMic is given the saved InputId as its preference. A saved
        // output that is no longer alive is dropped to null, so the default output's info is used
        // for the kind suggestion, matching the meaning CbOut gives a null OutputId.
        var mic = eng.AutoPickMic(st.InputId);
        string? outId = st.OutputId;
        if (outId != null && !eng.IsDeviceAlive(outId, false)) outId = null;
        var outInfo = outId == null
            ? eng.Outputs().FirstOrDefault(x => x.IsDefault)
            : eng.Outputs().FirstOrDefault(x => x.Id == outId);
        // The suggested kind replaces P.OutputKind only while the user has not picked a kind by
        // hand. CbKind and output-setting presets set KindManual; choosing a new output in CbOut
        // clears it.
        if (outInfo != null && !st.KindManual) P.OutputKind = outInfo.SuggestKind;
        // This hint appears only when the output name matches IsMaono and AvoidDoubleVoice is off.
        // It is advice only, and Start still runs.
        if (outInfo != null && AudioEngine.IsMaono(outInfo.Name) && !P.AvoidDoubleVoice)
            Status("Tai nghe đang cắm vào micro Maono: nếu nghe giọng bị đôi (trùng), hãy vặn núm MONITOR/MIX trên micro về nhạc, hoặc tick “tránh nghe trùng giọng”.");
        // Parameters go to the engine before Start, so the chain begins with the current settings
        // rather than defaults.
        eng.SetParams(P);
        bool ok = eng.Start(mic?.Id, outId, st.BufferSamples, st.Mic2Id);
        // Lists are refilled after Start, so CbIn shows the capture device that was actually
        // opened.
        FillDeviceLists();
        // On success, the status names the mic, the output and the kind. For an IsMaono mic, the
        // text also says whether its name contains " AI ".
        if (ok && mic != null)
        {
            var kind = KindNames[P.OutputKind];
            if (AudioEngine.IsMaono(mic.Name))
                Status("Đã nhận diện micro Maono" +
                       (mic.Name.IndexOf(" AI ", StringComparison.OrdinalIgnoreCase) >= 0 ? " (micro ảo Maono AI)" : " (micro USB thật)") +
                       " → " + eng.RenderName + " · chế độ " + kind);
            else Status("Micro: " + mic.Name + " → " + eng.RenderName + " · chế độ " + kind);
        }
        else if (!ok && auto)
            Status("Chưa bật được âm thanh: " + eng.LastError + "  – cắm micro/loa rồi bấm Quét lại thiết bị.");
        // On failure with auto false, no status is written here, but UpdateDevInfo still puts
        // LastError into the device panel.
        UpdateDevInfo();
        RefreshUi();
    }

    private void OnDevicesChanged()
    {
        // Reconnects only when the running path has lost a device or a preferred mic has just
        // appeared; otherwise it just refreshes the lists and info.
        FillDeviceLists();
        // Nếu thiết bị đang dùng vẫn còn – chỉ refresh danh sách, không động vào đường nối
        bool capAlive = eng.Running && eng.IsDeviceAlive(eng.CaptureId, true);
        string defOut = eng.Outputs().FirstOrDefault(x => x.IsDefault)?.Id ?? "";
        // With no saved output, "alive" means the Windows default output still has the id being
        // rendered. If the user switches the Windows default from speakers to headphones, defOut
        // changes, outAlive becomes false and audio restarts on the new default.
        bool outAlive = eng.Running && (st.OutputId == null ? defOut == eng.RenderId : eng.IsDeviceAlive(st.OutputId, false));
        var best = eng.AutoPickMic(st.InputId);
        // True when the best pick differs from the current capture, matches IsMaono and has no "
        // AI " in its name, while the current capture either does not match IsMaono or does
        // contain " AI ".
        bool maonoAppeared = best != null && best.Id != eng.CaptureId && AudioEngine.IsMaono(best.Name)
                             && best.Name.IndexOf(" AI ", StringComparison.OrdinalIgnoreCase) < 0
                             && (!AudioEngine.IsMaono(eng.CaptureName)
                                 || eng.CaptureName.IndexOf(" AI ", StringComparison.OrdinalIgnoreCase) >= 0);
        // Every check passed, so the running streams are left untouched to avoid an audible gap.
        if (eng.Running && capAlive && outAlive && !maonoAppeared) { UpdateDevInfo(); return; }
        Status("Thiết bị âm thanh thay đổi – đang kết nối lại…");
        StartAudio(auto: false);
    }

    private void FillDeviceLists()
    {
        // Guarded so that assigning ItemsSource and SelectedItem does not fire the selection
        // handlers, which would save ids and restart audio.
        loading = true;
        var inputs = eng.Inputs();
        var outputs = eng.Outputs();
        CbIn.ItemsSource = inputs;
        CbIn2.ItemsSource = inputs;
        // The first entry, with an empty Id, stands for the Windows default output; the CbOut
        // handler turns "" back into a null OutputId.
        CbOut.ItemsSource = new[] { new DeviceInfo { Id = "", Name = "Theo loa mặc định của Windows (khuyên dùng)" } }
            .Concat(outputs).ToList();
        // Falls back to the auto-picked mic when the capture device is not in the list, for
        // example when audio is not running.
        CbIn.SelectedItem = inputs.FirstOrDefault(x => x.Id == eng.CaptureId)
                            ?? inputs.FirstOrDefault(x => x.Id == eng.AutoPickMic(st.InputId)?.Id);
        CbIn2.SelectedItem = inputs.FirstOrDefault(x => x.Id == st.Mic2Id);
        // A null OutputId selects the default entry at index 0. A saved id that is not in the list
        // gives FindIndex -1, and Math.Max turns that into 0.
        CbOut.SelectedIndex = st.OutputId == null ? 0
            : Math.Max(0, ((List<DeviceInfo>)CbOut.ItemsSource).FindIndex(x => x.Id == st.OutputId));
        CbKind.ItemsSource = KindNames;
        CbKind.SelectedIndex = P.OutputKind;
        ChkMic2.IsChecked = P.Mic2On;
        CbIn2.IsEnabled = P.Mic2On;
        ChkNoDouble.IsChecked = P.AvoidDoubleVoice;
        loading = false;
    }

    /// <summary>
    /// Status suffix for each output kind, using the same indices as KindNames. The default arm
    /// covers index 4 and any value beyond it.
    /// </summary>
    private static string KindHint(int k) => k switch
    {
        0 => " – không hú, trần âm lượng −3 dBFS bảo vệ tai.",
        1 => " – hạn chế bass, lọc trầm 130 Hz, nén nhẹ, chống méo và chống hú.",
        2 => " – hạn chế bass vừa phải, chống méo.",
        3 => " – đầy đủ dải trầm, chống hú bật.",
        _ => " – lưu ý TV thường có độ trễ hình/tiếng; chống hú bật.",
    };

    /// <summary>
    /// Builds the multi-line device summary. The second-mic line appears only when Mic2Name is
    /// non-empty, and the latency line only once a measurement above 0 ms has been stored.
    /// </summary>
    private void UpdateDevInfo()
    {
        if (!eng.Running)
        {
            TxtDevInfo.Text = "Âm thanh chưa chạy. " + eng.LastError;
            return;
        }
        TxtDevInfo.Text =
            "Micro : " + eng.CaptureName + " – " + eng.CaptureRate + " Hz, " + eng.CaptureChannels +
            " kênh, chu kỳ " + eng.CapturePeriodMs.ToString("0.0") + " ms\n" +
            (eng.Mic2Name != "" ? "Micro 2: " + eng.Mic2Name + "\n" : "") +
            "Đầu ra: " + eng.RenderName + " – " + eng.RenderRate + " Hz, chu kỳ " + eng.OutputPeriodMs.ToString("0.0") +
            " ms · chế độ " + KindNames[P.OutputKind] + "\n" +
            "WASAPI Shared (event), buffer " + eng.BufferSamples + " mẫu · tự bù lệch xung nhịp micro USB ↔ đầu ra\n" +
            (st.LastLatencyMs > 0 ? "Độ trễ đo gần nhất: " + st.LastLatencyMs.ToString("0.0") + " ms" : "Chưa đo độ trễ thực tế");
    }

    /// <summary>
    /// Reads and then zeroes the chain peaks on every tick, so each meter shows the peak since the
    /// previous tick, roughly 33 ms. With no chain, all meters drop to zero.
    /// </summary>
    private void UpdateMeters()
    {
        var c = eng.Chain;
        if (c == null) { foreach (var v in vus) v.Set(0); return; }
        float mIn = c.PeakIn, mOut = c.PeakOut;
        // PeakVocal is not shown but is cleared as well, so every peak in the chain is cleared on
        // the same tick.
        c.PeakIn = 0; c.PeakOut = 0; c.PeakVocal = 0;
        float m2 = 0;
        var c2 = eng.Chain2;
        // The second chain exists only when a second mic is running; when it is absent, m2 stays 0
        // and cannot trigger the clip warning.
        if (c2 != null) { m2 = c2.PeakIn; c2.PeakIn = 0; c2.PeakOut = 0; }
        vus[0].Set(mIn);
        vus[1].Set(c2 != null ? m2 : 0);
        vus[2].Set(mOut);
        // The MIC 2 meter is collapsed when there is no second chain, so only two meters take
        // space.
        vus[1].Visibility = c2 != null ? Visibility.Visible : Visibility.Collapsed;

        // A warning starts when either input peak passes 0.89 or the chain flags Clipped. The flag
        // is cleared at once, so each clip event is counted once.
        bool clip = mIn > 0.89f || m2 > 0.89f || c.Clipped;
        c.Clipped = false;
        // Each new clip resets the hold to 45 ticks; without clips the hold counts down, so the
        // warning lingers about 1.5 s.
        if (clip) clipHold = 45; else if (clipHold > 0) clipHold--;
        if (clipHold > 0)
        {
            // The mic-overload text is chosen only when the main mic input is over the threshold
            // on this tick. Second-mic peaks, engine clipping and the hold period all show the
            // "ceiling reached" text.
            TxtClip.Text = mIn > 0.89f ? "QUÁ TẢI MICRO!" : "CHẠM TRẦN";
            TxtClip.Foreground = System.Windows.Media.Brushes.OrangeRed;
        }
        else if (P.MuteAll)
        {
            TxtClip.Text = "ĐÃ TẮT ÂM";
            TxtClip.Foreground = System.Windows.Media.Brushes.OrangeRed;
        }
        else
        {
            TxtClip.Text = eng.Running ? "BÌNH THƯỜNG" : "CHƯA CÓ ÂM THANH";
            TxtClip.Foreground = eng.Running ?
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(61, 220, 132)) : System.Windows.Media.Brushes.Gray;
        }
        // A throttle: with ticks every 33 ms, only ticks landing in the first 40 ms of a
        // wall-clock second pass, so the tooltip refreshes about once a second while the panel is
        // visible.
        if (PanelPro.Visibility == Visibility.Visible && eng.Running && DateTime.Now.Millisecond < 40)
            TxtLatency.ToolTip = "Đệm " + eng.FillMs.ToString("0.0") + " ms · hụt đệm " + eng.Underruns +
                                 " · tải xử lý " + (eng.CpuLoad * 100).ToString("0") + "%";
    }

    private void PushParams()
    {
        // Does nothing while controls are being filled, so programmatic changes never reach the
        // engine twice.
        if (loading) return;
        eng.SetParams(P);
        // Updates the in-memory settings only; SaveAll writes them to disk.
        st.Current = P.Clone();
        // Volume goes to the player as an integer from 0 to 100, with 0 while music is muted. The
        // page is also muted when either MuteMusic or MuteAll is set.
        CallPlayer("vk.setVolume(" + (P.MuteMusic ? 0 : (int)P.MusicVolume) + ")");
        CallPlayer("vk.mute(" + ((P.MuteMusic || P.MuteAll) ? "true" : "false") + ")");
    }

    private static IEnumerable<FSpec> AllSpecs => Main10.Concat(Dyn).Concat(Rev);

    /// <summary>
    /// Creates every fader, checkbox, toggle, EQ band, VU meter and preset chip from the tables,
    /// registering each in the lookup dictionaries that RefreshUi walks. It ends by syncing the
    /// controls to P and marking the saved preset.
    /// </summary>
    private void BuildMixer()
    {
        foreach (var d in Main10) Faders.Children.Add(MakeFader(d.Code, d.Viet, d.Min, d.Max, d.Fmt, d.Prop, PropSetter(d.Prop)));
        foreach (var d in Dyn) DynHost.Children.Add(MakeFader(d.Code, d.Viet, d.Min, d.Max, d.Fmt, d.Prop, PropSetter(d.Prop)));
        foreach (var d in Rev) RevHost.Children.Add(MakeFader(d.Code, d.Viet, d.Min, d.Max, d.Fmt, d.Prop, PropSetter(d.Prop)));
        DynChecks.Children.Add(MakeCheck("Limiter bảo vệ loa", "LimiterOn"));
        DynChecks.Children.Add(MakeCheck("Chống hú (Anti-feedback)", "AntiFeedback"));
        DynChecks.Children.Add(MakeCheck("Tắt micro (Mute Mic)", "MuteMic"));
        DynChecks.Children.Add(MakeCheck("Tắt nhạc (Mute Music)", "MuteMusic"));
        DynChecks.Children.Add(MakeCheck("Tắt tất cả (Mute All)", "MuteAll"));

        // FX toggles + amounts
        foreach (var (on, amt, code, viet) in Fx)
        {
            // Each FX column stacks an on/off toggle above the fader for its amount.
            var g = new Grid { Margin = new Thickness(2, 0, 2, 0) };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition());
            // Resolved once per column; the toggle writes the bool through reflection, so `on`
            // must name a bool property.
            var pon = typeof(VocalParams).GetProperty(on)!;
            var tg = new ToggleButton { Content = "BẬT", FontSize = 11, Padding = new Thickness(6, 2, 6, 2) };
            // The toggle's own state becomes the flag value; RefreshUi then relabels every toggle
            // sharing that flag, along with the matching XAML toggles.
            tg.Click += (_, _) => { pon.SetValue(P, tg.IsChecked == true); PushParams(); RefreshUi(); };
            if (!fxToggles.TryGetValue(on, out var lst)) fxToggles[on] = lst = new List<ToggleButton>();
            lst.Add(tg);
            g.Children.Add(tg);
            // The amount fader always uses the 0 to 1 range with a percent format and registers
            // under the amount property name, so it shares its key with any other fader on that
            // property.
            var f = MakeFader(code, viet, 0, 1, "{0:P0}", amt, PropSetter(amt));
            Grid.SetRow(f, 1);
            g.Children.Add(f);
            FxHost.Children.Add(g);
        }

        // EQ 10 fader
        for (int i = 0; i < 10; i++)
        {
            // Copies the loop variable, because a `for` loop shares one `i` across iterations;
            // without the copy, every band's setter would capture the final value 10.
            int idx = i;
            float hz = VocalChain.EqHz[i];
            // Bands of 1000 Hz or more are labelled in kHz. A 2000 Hz band shows the code "2K" and
            // the caption "2 kHz", while a 125 Hz band shows "125" and "125 Hz".
            EqHost.Children.Add(MakeFader(
                hz >= 1000 ? (hz / 1000).ToString() + "K" : hz.ToString(),
                hz >= 1000 ? hz / 1000 + " kHz" : hz + " Hz",
                -12, 12, "{0:+0;-0;0} dB", "eq" + i, v => { P.Eq10[idx] = (float)v; PushParams(); }));
        }

        // VU
        foreach (var l in new[] { "MIC", "MIC 2", "RA" })
        {
            // NaN height together with Stretch lets each meter fill the host's height, with 90 as
            // its minimum.
            var vu = new VuMeter { Label = l, Margin = new Thickness(3, 2, 3, 0), Height = double.NaN, MinHeight = 90, VerticalAlignment = VerticalAlignment.Stretch };
            vus.Add(vu);
            VuHost.Children.Add(vu);
        }

        // The chips share one group name, so checking one clears the others.
        foreach (var (lbl, name) in Quick)
        {
            var rb = new RadioButton
            {
                Content = lbl, Style = (Style)FindResource("Chip"), GroupName = "che-do", Tag = name, ToolTip = name
            };
            rb.Click += (_, _) =>
            {
                var pr = AllPresets().FirstOrDefault(x => x.Name == (string)rb.Tag);
                if (pr != null) ApplyPreset(pr);
            };
            chips.Add(rb);
            Chips.Children.Add(rb);
        }
        // AllPresets returns a new list on each call, so the two combo boxes hold separate lists
        // containing the same Preset objects.
        CbMore.ItemsSource = AllPresets();
        CbPreset.ItemsSource = AllPresets();
        CbVang.ItemsSource = Presets.Vang.Select(v => v.Name).ToList();
        CbBuf.ItemsSource = new[] { 64, 128, 256, 512 }.Select(x => x + " mẫu").ToList();
        // Only 64, 128, 256 and 512 samples are offered. A saved size outside these selects index
        // 1, 128 samples, in the box only; st.BufferSamples itself is not changed.
        int bufIdx = Array.IndexOf(new[] { 64, 128, 256, 512 }, st.BufferSamples);
        CbBuf.SelectedIndex = bufIdx >= 0 ? bufIdx : 1;
        RefreshUi();
        MarkPreset(st.CurrentPreset);
    }

    /// <summary>
    /// Builds a setter that casts the slider value to float, writes it into whichever object P
    /// refers to at that moment, and pushes. Writing through P at call time keeps sliders working
    /// after presets replace P.
    /// </summary>
    private Action<double> PropSetter(string prop)
    {
        var pi = typeof(VocalParams).GetProperty(prop)!;
        return v => { pi.SetValue(P, (float)v); PushParams(); };
    }

    /// <summary>
    /// Built-in presets come first, then user presets, in a new list each time.
    /// </summary>
    private List<Preset> AllPresets() => [.. Presets.BuiltIn, .. st.UserPresets];

    // Fader dọc: code nhỏ màu vàng, slider xoay đứng, label, chú thích tiếng Việt
    private FrameworkElement MakeFader(string code, string viet, double min, double max, string fmt, string key, Action<double> set)
    {
        // Builds one vertical fader with four rows: the code, the slider, the value label and the
        // caption. The slider steps are 1% and 10% of its range, so a -12 to 12 dB fader moves
        // 0.24 dB per arrow key and 2.4 dB per page step.
        var g = new Grid { Margin = new Thickness(2, 0, 2, 0), MinWidth = 54 };
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 60 });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var lc = new TextBlock { Text = code, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("Vang") };
        var s = new Slider { Style = (Style)FindResource("Fader"), Minimum = min, Maximum = max, SmallChange = (max - min) / 100, LargeChange = (max - min) / 10, Margin = new Thickness(0, 2, 0, 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Width = 44 };
        var lv = new TextBlock { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontSize = 12.5, FontWeight = FontWeights.SemiBold };
        var lb = new TextBlock { Text = viet, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontSize = 11.5, Foreground = (Brush)FindResource("ChuMo"), TextTrimming = TextTrimming.CharacterEllipsis };
        s.ValueChanged += (_, _) =>
        {
            // The label always follows the slider, but the setter runs only for user moves, not
            // while RefreshUi is positioning the slider.
            lv.Text = string.Format(fmt, s.Value);
            if (!loading) set(s.Value);
        };
        Grid.SetRow(s, 1); Grid.SetRow(lv, 2); Grid.SetRow(lb, 3);
        g.Children.Add(lc); g.Children.Add(s); g.Children.Add(lv); g.Children.Add(lb);
        // Several faders may share a key, so each key holds a list and RefreshUi moves all of them
        // together.
        if (!sliders.TryGetValue(key, out var l)) sliders[key] = l = new List<(Slider, TextBlock)>();
        l.Add((s, lv));
        faderFmt[key] = fmt;
        return g;
    }

    /// <summary>
    /// Creates a checkbox for a bool VocalParams property; both its Checked and Unchecked events
    /// write through reflection, and both are ignored while loading.
    /// </summary>
    private CheckBox MakeCheck(string text, string prop)
    {
        var pi = typeof(VocalParams).GetProperty(prop)!;
        var cb = new CheckBox { Content = text };
        cb.Checked += (_, _) => { if (!loading) { pi.SetValue(P, true); PushParams(); RefreshUi(); } };
        cb.Unchecked += (_, _) => { if (!loading) { pi.SetValue(P, false); PushParams(); RefreshUi(); } };
        if (!checks.TryGetValue(prop, out var l)) checks[prop] = l = new List<CheckBox>();
        l.Add(cb);
        return cb;
    }

    /// <summary>
    /// Copies every value in P into the controls under the loading guard, so no handler writes
    /// back. Call it after any change to P made outside a control, such as presets, hotkeys or AUTO
    /// SOUND.
    /// </summary>
    private void RefreshUi()
    {
        loading = true;
        foreach (var (key, list) in sliders)
        {
            double v;
            // EQ keys read from the Eq10 array. Other keys read the property of the same name
            // through reflection and convert it to double.
            if (key.StartsWith("eq")) v = P.Eq10[int.Parse(key[2..])];
            else v = Convert.ToDouble(typeof(VocalParams).GetProperty(key)!.GetValue(P));
            foreach (var (s, lbl) in list) { s.Value = v; lbl.Text = string.Format(faderFmt[key], v); }
        }
        foreach (var (prop, list) in checks)
        {
            bool v = (bool)typeof(VocalParams).GetProperty(prop)!.GetValue(P)!;
            foreach (var c in list) c.IsChecked = v;
        }
        foreach (var (prop, list) in fxToggles)
        {
            bool v = (bool)typeof(VocalParams).GetProperty(prop)!.GetValue(P)!;
            // The toggle text switches between the on and off labels to mirror the flag.
            foreach (var t in list) { t.IsChecked = v; t.Content = v ? "BẬT" : "TẮT"; }
        }
        TgMic.IsChecked = !P.MuteMic;
        TgEcho.IsChecked = P.EchoOn;
        TgRev.IsChecked = P.ReverbOn;
        TgAfb.IsChecked = P.AntiFeedback;
        // Kind 0 (wired headphones) disables the anti-feedback toggle but leaves its stored value
        // as it was.
        TgAfb.IsEnabled = P.OutputKind != 0;
        TgAfb.ToolTip = P.OutputKind == 0 ? "Đang dùng tai nghe: không có hú, chống hú tự tắt" : "Chống hú rít";
        ChkEq.IsChecked = P.EqAdvanced;
        CbKind.SelectedIndex = P.OutputKind;
        ChkNoDouble.IsChecked = P.AvoidDoubleVoice;
        ChkMic2.IsChecked = P.Mic2On;
        CbIn2.IsEnabled = P.Mic2On;
        // The emergency button's caption tells the user which action F5 performs next.
        BtnEmergency.Content = P.MuteAll ? "🔈 BẬT LẠI ÂM THANH (F5)" : "⛔ TẮT ÂM KHẨN CẤP (F5)";
        loading = false;
    }

    private void MarkPreset(string? name)
    {
        // A null or empty name leaves every chip unchecked, because no Tag is null or empty.
        foreach (var rb in chips) rb.IsChecked = (string?)rb.Tag == name;
        // The guard stops these SelectedItem assignments from re-applying the preset through
        // SelectionChanged.
        loading = true;
        CbMore.SelectedItem = AllPresets().FirstOrDefault(x => x.Name == name);
        CbPreset.SelectedItem = CbMore.SelectedItem;
        loading = false;
    }

    /// <summary>
    /// Attaches every event handler once. TgMic is inverted: checked means the mic is live, so
    /// MuteMic is the opposite of IsChecked. Most handlers follow the pattern of changing P, then
    /// PushParams, then RefreshUi.
    /// </summary>
    private void Wire()
    {
        // Mini-bar top toggles
        TgMic.Click += (_, _) => { P.MuteMic = TgMic.IsChecked != true; PushParams(); RefreshUi(); };
        TgEcho.Click += (_, _) => { P.EchoOn = TgEcho.IsChecked == true; PushParams(); RefreshUi(); };
        TgRev.Click += (_, _) => { P.ReverbOn = TgRev.IsChecked == true; PushParams(); RefreshUi(); };
        // Turning anti-feedback off also calls Afb.Reset on the main chain, so no notch learned
        // earlier stays in effect.
        TgAfb.Click += (_, _) => { P.AntiFeedback = TgAfb.IsChecked == true; if (!P.AntiFeedback) eng.Chain?.Afb.Reset(); PushParams(); RefreshUi(); };
        TgRec.Click += (_, _) => ToggleRecord();
        TgPro.Click += (_, _) => ShowPro(TgPro.IsChecked == true);
        BtnEmergency.Click += (_, _) => Emergency();
        ChkEq.Click += (_, _) => { P.EqAdvanced = ChkEq.IsChecked == true; PushParams(); };
        // A fresh all-zero array sets all ten bands to 0 dB.
        BtnEqFlat.Click += (_, _) => { P.Eq10 = new float[10]; PushParams(); RefreshUi(); };

        // Presets
        CbMore.SelectionChanged += (_, _) => { if (!loading && CbMore.SelectedItem is Preset pr) ApplyPreset(pr); };
        // Both combo boxes apply the chosen preset; the loading check stops MarkPreset and list
        // rebuilds from re-applying it.
        CbPreset.SelectionChanged += (_, _) => { if (!loading && CbPreset.SelectedItem is Preset pr) ApplyPreset(pr); };
        CbVang.SelectionChanged += (_, _) =>
        {
            // CbVang's items were built from Presets.Vang in the same order, so the selected index
            // picks the matching entry.
            if (loading || CbVang.SelectedIndex < 0) return;
            var v = Presets.Vang[CbVang.SelectedIndex];
            P.EchoLevel = v.Echo; P.EchoDelayMs = v.EchoMs; P.EchoFeedback = v.EchoFb;
            P.ReverbLevel = v.Rev; P.ReverbTimeS = v.RevTime; P.ReverbPreDelayMs = v.RevPre; P.ReverbDamping = v.Damp;
            // A reverb style always switches both echo and reverb on, so the chosen values are
            // heard.
            P.EchoOn = P.ReverbOn = true; PushParams(); RefreshUi();
            Status("Đã chọn " + v.Name);
        };
        BtnSaveFav.Click += (_, _) =>
        {
            ShowPro(true);
            // Index 5 is the presets tab, which holds TxtPresetName.
            PanelPro.SelectedIndex = 5;
            TxtPresetName.Focus();
            Status("Đặt tên rồi bấm “Lưu bộ thông số yêu thích”.");
        };
        BtnAuto.Click += (_, _) => OpenAutoSound();

        // Devices
        CbIn.SelectionChanged += (_, _) =>
        {
            // The choice is saved, and audio restarts on the new mic at once.
            if (loading || CbIn.SelectedItem is not DeviceInfo d) return;
            st.InputId = d.Id;
            StartAudio(auto: false);
        };
        CbIn2.SelectionChanged += (_, _) =>
        {
            if (loading || CbIn2.SelectedItem is not DeviceInfo d) return;
            st.Mic2Id = d.Id;
            // While the second mic is off, a new choice is only stored; it takes effect the next
            // time the box is ticked.
            if (P.Mic2On) StartAudio(auto: false);
        };
        ChkMic2.Click += (_, _) =>
        {
            P.Mic2On = ChkMic2.IsChecked == true;
            CbIn2.IsEnabled = P.Mic2On;
            // If no second mic was chosen, the first input that is not the current capture and
            // whose name lacks " AI " and "Iriun" is picked. If there is none,
            // Mic2Id stays null.
            if (P.Mic2On && string.IsNullOrEmpty(st.Mic2Id))
                st.Mic2Id = eng.Inputs().FirstOrDefault(x => x.Id != eng.CaptureId
                    && x.Name.IndexOf(" AI ", StringComparison.OrdinalIgnoreCase) < 0
                    && x.Name.IndexOf("Iriun", StringComparison.OrdinalIgnoreCase) < 0)?.Id;
            PushParams();
            StartAudio(auto: false);
        };
        CbOut.SelectionChanged += (_, _) =>
        {
            if (loading || CbOut.SelectedItem is not DeviceInfo d) return;
            // The empty-Id entry means "follow the Windows default", stored as null. KindManual is
            // cleared so the next StartAudio suggests a kind from the new device.
            st.OutputId = d.Id == "" ? null : d.Id;
            st.KindManual = false; // đổi đầu ra → gợi ý chế độ lại
            if (st.OutputId != null)
                Status("Lưu ý: YouTube luôn phát ra loa mặc định của Windows. Nếu chọn đầu ra khác, nhạc và giọng sẽ ra hai nơi.");
            // Status replaces the previous text, so for a Bluetooth device only this warning stays
            // visible.
            if (AudioEngine.IsBluetooth(d.Name))
                Status("Cảnh báo: loa/tai nghe Bluetooth có độ trễ lớn, không phù hợp để nghe giọng hát trực tiếp.");
            StartAudio(auto: false);
        };
        CbKind.SelectionChanged += (_, _) =>
        {
            if (loading || CbKind.SelectedIndex < 0) return;
            // The list index is the kind value itself, and KindManual stops later restarts from
            // overriding the user's choice.
            P.OutputKind = CbKind.SelectedIndex;
            st.KindManual = true;
            PushParams();
            RefreshUi();
            UpdateDevInfo();
            Status("Chế độ đầu ra: " + KindNames[P.OutputKind] + KindHint(P.OutputKind));
        };
        ChkNoDouble.Click += (_, _) =>
        {
            P.AvoidDoubleVoice = ChkNoDouble.IsChecked == true;
            PushParams();
            Status(P.AvoidDoubleVoice
                ? "Đã tắt giọng gốc trong tai nghe (micro tự nghe trực tiếp) – chỉ thêm vang/echo."
                : "Phát cả giọng đã xử lý ra tai nghe/loa.");
        };
        CbBuf.SelectionChanged += (_, _) =>
        {
            if (loading || CbBuf.SelectedIndex < 0) return;
            // The size is only stored; it takes effect at the next StartAudio, for example through
            // the restart button.
            st.BufferSamples = new[] { 64, 128, 256, 512 }[CbBuf.SelectedIndex];
        };
        BtnRestart.Click += (_, _) => StartAudio(auto: false);
        BtnRefresh.Click += (_, _) =>
        {
            FillDeviceLists();
            // Starts audio only if it is stopped, so a rescan never interrupts a working path.
            if (!eng.Running) StartAudio(auto: false); else UpdateDevInfo();
            Status("Đã quét lại thiết bị âm thanh.");
        };
        BtnLatency.Click += async (_, _) => await MeasureLatency();

        // Presets lưu/xóa
        BtnPresetSave.Click += (_, _) =>
        {
            // Empty names and names that match a built-in preset ignoring case are rejected. A
            // user preset with exactly the same name is replaced; matching is case-sensitive, so
            // "Abc" and "abc" can both exist.
            var n = TxtPresetName.Text.Trim();
            if (n == "") { Status("Nhập tên chế độ trước khi lưu."); return; }
            if (Presets.BuiltIn.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
            { Status("Tên trùng chế độ cài sẵn, hãy đặt tên khác."); return; }
            st.UserPresets.RemoveAll(x => x.Name == n);
            st.UserPresets.Add(new Preset { Name = n, P = P.Clone() });
            st.CurrentPreset = n;
            CbMore.ItemsSource = AllPresets(); CbPreset.ItemsSource = AllPresets();
            MarkPreset(n);
            SaveAll();
            Status("Đã lưu chế độ “" + n + "”.");
        };
        BtnPresetDel.Click += (_, _) =>
        {
            // Only user presets can be deleted, and only after confirmation.
            if (CbPreset.SelectedItem is not Preset pr || pr.BuiltIn) { Status("Chỉ xóa được chế độ do anh/chị tự lưu."); return; }
            if (MessageBox.Show("Xóa chế độ “" + pr.Name + "”?", "Xác nhận", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            st.UserPresets.RemoveAll(x => x.Name == pr.Name);
            // The lists are rebuilt under the guard, because resetting ItemsSource changes the
            // selection and would otherwise apply whatever preset ends up selected.
            loading = true; CbMore.ItemsSource = AllPresets(); CbPreset.ItemsSource = AllPresets(); loading = false;
            SaveAll();
        };
        BtnPresetReset.Click += (_, _) =>
        {
            // This built-in preset must exist, because First throws when nothing matches.
            var pr = Presets.BuiltIn.First(x => x.Name == "Karaoke gia đình");
            ApplyPreset(pr);
            Status("Đã trở về cấu hình mặc định.");
        };
        BtnPresetExport.Click += (_, _) =>
        {
            // The default file name carries today's date in yyyyMMdd form.
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Tệp preset (*.json)|*.json", FileName = "VietKaraokePro-preset-" + DateTime.Now.ToString("yyyyMMdd") + ".json" };
            if (dlg.ShowDialog() != true) return;
            var list = st.UserPresets.ToList();
            // The export puts the live settings first under a timestamped name, followed by all
            // user presets; built-ins are never exported.
            list.Insert(0, new Preset { Name = "Cấu hình hiện tại " + DateTime.Now.ToString("dd-MM HH.mm"), P = P.Clone() });
            Store.ExportPresets(dlg.FileName, list);
            Status("Đã sao lưu " + list.Count + " chế độ.");
        };
        BtnPresetImport.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Tệp preset (*.json)|*.json" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Imported presets replace user presets with the same name and are added after the
                // existing ones; a read or parse failure is only reported in the status bar.
                var list = Store.ImportPresets(dlg.FileName);
                foreach (var pr in list)
                {
                    st.UserPresets.RemoveAll(x => x.Name == pr.Name);
                    st.UserPresets.Add(pr);
                }
                loading = true; CbMore.ItemsSource = AllPresets(); CbPreset.ItemsSource = AllPresets(); loading = false;
                SaveAll();
                Status("Đã khôi phục " + list.Count + " chế độ.");
            }
            catch (Exception ex) { Status("Tệp không hợp lệ: " + ex.Message); }
        };

        // Thu âm
        BtnRecFolder.Click += (_, _) => { Directory.CreateDirectory(RecDir); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", RecDir) { UseShellExecute = true }); };
        BtnRecPlay.Click += (_, _) => PlayRec();
        BtnRecStop.Click += (_, _) => StopRecPlay();
        BtnRecMp3.Click += async (_, _) => await ExportMp3();
        RefreshRecs();

        // URL
        TxtUrl.TextChanged += (_, _) => GoiYUrl.Visibility = TxtUrl.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // GoiYUrl and GoiYTim are placeholder texts, shown only while their boxes are empty.
        TxtSearch.TextChanged += (_, _) => GoiYTim.Visibility = TxtSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Enter plays the link immediately; the queue button passes true instead.
        TxtUrl.KeyDown += (_, e) => { if (e.Key == Key.Enter) PlayUrl(TxtUrl.Text, false); };
        BtnPlayUrl.Click += (_, _) => PlayUrl(TxtUrl.Text, false);
        BtnQueueUrl.Click += (_, _) => PlayUrl(TxtUrl.Text, true);
        BtnFile.Click += (_, _) => OpenFile();

        // Now bar
        BtnPlayPause.Click += (_, _) => CallPlayer("vk.toggle()");
        // Play, pause and stop are handled inside the page; only Next goes through the app queue.
        BtnStop.Click += (_, _) => CallPlayer("vk.stop()");
        BtnNext.Click += (_, _) => NextSong();
        BtnFav.Click += (_, _) =>
        {
            if (current == null) { Status("Chưa có bài đang phát."); return; }
            // Favourites are matched by Id, so a song is added once, as a copy, at the top of the
            // list.
            if (!favs.Any(x => x.Id == current.Id))
                favs.Insert(0, new Song { Id = current.Id, Title = current.Title, Kind = current.Kind });
            SaveAll();
            Status("Đã thêm vào Yêu thích: " + current.Title);
        };

        // Queue actions
        BtnQPlay.Click += (_, _) => { if (LstQueue.SelectedItem is Song s) { queue.Remove(s); Play(s); } };
        // Playing from the queue removes the song first, so it does not play again when the queue
        // advances.
        LstQueue.MouseDoubleClick += (_, _) => { if (LstQueue.SelectedItem is Song s) { queue.Remove(s); Play(s); } };
        BtnQUp.Click += (_, _) => MoveQ(-1);
        BtnQDown.Click += (_, _) => MoveQ(1);
        // Saves even when nothing is selected.
        BtnQDel.Click += (_, _) => { if (LstQueue.SelectedItem is Song s) queue.Remove(s); SaveAll(); };
        BtnQClear.Click += (_, _) => { if (queue.Count > 0 && MessageBox.Show("Xóa toàn bộ hàng chờ?", "Xác nhận", MessageBoxButton.YesNo) == MessageBoxResult.Yes) { queue.Clear(); SaveAll(); } };
        BtnFPlay.Click += (_, _) => { if (LstFav.SelectedItem is Song s) Play(s); };
        LstFav.MouseDoubleClick += (_, _) => { if (LstFav.SelectedItem is Song s) Play(s); };
        BtnFQueue.Click += (_, _) => { if (LstFav.SelectedItem is Song s) Enqueue(s); };
        BtnFDel.Click += (_, _) => { if (LstFav.SelectedItem is Song s) favs.Remove(s); SaveAll(); };
        BtnHPlay.Click += (_, _) => { if (LstHist.SelectedItem is Song s) Play(s); };
        LstHist.MouseDoubleClick += (_, _) => { if (LstHist.SelectedItem is Song s) Play(s); };
        BtnHQueue.Click += (_, _) => { if (LstHist.SelectedItem is Song s) Enqueue(s); };
        BtnHClear.Click += (_, _) => { if (hist.Count > 0 && MessageBox.Show("Xóa lịch sử bài hát?", "Xác nhận", MessageBoxButton.YesNo) == MessageBoxResult.Yes) { hist.Clear(); SaveAll(); } };

        // Tìm bài
        BtnSearch.Click += (_, _) => Search();
        TxtSearch.KeyDown += (_, e) => { if (e.Key == Key.Enter) Search(); };

        // Toàn màn hình
        BtnFull.Click += (_, _) => ToggleFullscreen();
        BtnTv.Click += (_, _) => ToggleTv();

        // Phím tắt toàn cục
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels from the window down, so hotkeys are seen before the focused
            // control can consume them.
            if (HandleKey(e.Key, Keyboard.Modifiers)) e.Handled = true;
        };
    }

    /// <summary>
    /// Applies a preset while keeping settings that belong to this machine: the music volume,
    /// second-mic settings, AvoidDoubleVoice and the emergency mute are always kept. For built-in
    /// presets the mic gain is kept, and so is the master unless the preset sets the output. The
    /// output kind is kept unless the preset sets it.
    /// </summary>
    private void ApplyPreset(Preset pr)
    {
        var gain = P.MicGainDb; // tôn trọng độ nhạy mic đã chỉnh
        var music = P.MusicVolume; // giữ âm lượng nhạc đang dùng (mỗi máy mỗi khác)
        var master = P.Master;
        var kind = P.OutputKind;
        bool m2 = P.Mic2On;
        float m2g = P.Mic2GainDb, m2v = P.Mic2Volume;
        bool noDouble = P.AvoidDoubleVoice, muteAll = P.MuteAll;
        P = pr.P.Clone();
        P.MusicVolume = music;
        P.Mic2On = m2; P.Mic2GainDb = m2g; P.Mic2Volume = m2v;
        P.AvoidDoubleVoice = noDouble; P.MuteAll = muteAll;
        // User presets restore their own mic gain and master, because they were saved on this
        // machine.
        if (pr.BuiltIn)
        {
            P.MicGainDb = gain;
            if (!Presets.SetsOutput(pr.Name)) P.Master = master; // master giữ lại trừ chế độ tương thích loa
        }
        // Output-setting presets carry their own kind and mark it as manual, so device changes do
        // not override it.
        if (Presets.SetsOutput(pr.Name)) st.KindManual = true;
        else P.OutputKind = kind;
        st.CurrentPreset = pr.Name;
        PushParams();
        RefreshUi();
        // MarkPreset runs after RefreshUi, so the chip and combo boxes reflect the new name.
        MarkPreset(pr.Name);
        UpdateDevInfo();
        Status("Chế độ: " + pr.Name + (Presets.SetsOutput(pr.Name) ? KindHint(P.OutputKind) : ""));
    }

    private void Emergency()
    {
        // Muting calls the engine's emergency path directly and mutes the page at once. Unmuting
        // restarts the chain's gain ramp, so sound fades back in.
        if (!P.MuteAll)
        {
            eng.EmergencyMute();
            P.MuteAll = true;
            CallPlayer("vk.mute(true)");
            Status("ĐÃ TẮT TOÀN BỘ ÂM THANH. Bấm lại F5 hoặc nút đỏ để bật.");
        }
        else
        {
            P.MuteAll = false;
            eng.Chain?.RestartRamp();
            Status("Đã bật lại âm thanh (tăng dần an toàn).");
        }
        // When unmuting, PushParams sends mute(MuteMusic || MuteAll), which un-mutes the page
        // unless music was muted on its own.
        PushParams();
        RefreshUi();
    }

    private bool HandleKey(Key k, ModifierKeys m)
    {
        // Không bắt phím khi đang gõ trong ô văn bản
        if (Keyboard.FocusedElement is TextBox && k is not (Key.F2 or Key.F3 or Key.F4 or Key.F5 or Key.F11 or Key.Escape))
            return false;
        // Returns true when a key was used, which marks the event handled. While a TextBox has
        // focus, only F2 to F5, F11 and Escape get this far.
        switch (k)
        {
            case Key.F2:
                P.MuteMic = !P.MuteMic;
                PushParams(); RefreshUi(); Status(P.MuteMic ? "Micro: TẮT" : "Micro: BẬT");
                return true;
            case Key.F3:
                P.EchoOn = !P.EchoOn;
                PushParams(); RefreshUi(); Status(P.EchoOn ? "Echo: BẬT" : "Echo: TẮT");
                return true;
            case Key.F4:
                P.ReverbOn = !P.ReverbOn;
                PushParams(); RefreshUi(); Status(P.ReverbOn ? "Reverb: BẬT" : "Reverb: TẮT");
                return true;
            case Key.F5:
                Emergency();
                return true;
            case Key.F11:
                ToggleFullscreen();
                return true;
            // Escape acts only in fullscreen; otherwise it falls through and returns false.
            case Key.Escape when fullscreen:
                ToggleFullscreen();
                return true;
            case Key.Up when m == ModifierKeys.Control:
                // Steps of 0.05 are clamped to the fader range of 0 to 1.5, so 1.48 goes to 1.5
                // rather than 1.53.
                P.MicVolume = Math.Min(1.5f, P.MicVolume + 0.05f);
                PushParams(); RefreshUi(); Status("Micro " + (P.MicVolume * 100).ToString("0") + "%");
                return true;
            case Key.Down when m == ModifierKeys.Control:
                P.MicVolume = Math.Max(0f, P.MicVolume - 0.05f);
                PushParams(); RefreshUi(); Status("Micro " + (P.MicVolume * 100).ToString("0") + "%");
                return true;
            case Key.PageUp:
                // Music moves in steps of 5 within 0 to 100, the range the player's setVolume
                // accepts from PushParams.
                P.MusicVolume = Math.Min(100f, P.MusicVolume + 5); PushParams(); RefreshUi();
                Status("Nhạc " + P.MusicVolume.ToString("0"));
                return true;
            case Key.PageDown:
                P.MusicVolume = Math.Max(0f, P.MusicVolume - 5); PushParams(); RefreshUi();
                Status("Nhạc " + P.MusicVolume.ToString("0"));
                return true;
        }
        return false;
    }

    /// <summary>
    /// PanelPro and the main faders share one grid column, so showing one hides the other.
    /// </summary>
    private void ShowPro(bool on)
    {
        TgPro.IsChecked = on;
        PanelPro.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Faders.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        TgPro.Content = on ? "◀ Bàn chính" : "⚙ Mở rộng";
        if (on) UpdateDevInfo();
    }

    private void ToggleFullscreen()
    {
        // Khi TV đang mở, F11/nút chỉ thu video về máy (bàn chỉnh luôn giữ nguyên)
        if (tv != null) { tv.ToggleFull(); return; }
        // When the TV window is open, the method has already handed the key to tv.ToggleFull and
        // returned, so this flag only tracks the main window.
        fullscreen = !fullscreen;
        var rows = new[] { R0, R1, R2, R3, R4 };
        if (fullscreen)
        {
            prevState = WindowState;
            prevStyle = WindowStyle;
            for (int i = 0; i < 5; i++) saved[i] = rows[i].Height;
            // R1, the video row, keeps its star height and fills the window once the other rows
            // are zero.
            foreach (var r in new[] { R0, R2, R3, R4 }) { r.MinHeight = 0; r.Height = new GridLength(0); }
            DauTrang.Visibility = Mixer.Visibility = ThanhDuoi.Visibility = Keo.Visibility = Visibility.Collapsed;
            CotPhai.MinWidth = 0; CotPhai.Width = new GridLength(0);
            ThanhPhat.Visibility = Visibility.Collapsed;
            WindowStyle = WindowStyle.None;
            // Going through Normal before Maximized makes an already maximized window maximize
            // again with the borderless style, covering the taskbar.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            Status("Toàn màn hình – F11 hoặc Esc để thoát. F2–F5 vẫn hoạt động.");
        }
        else
        {
            for (int i = 0; i < 5; i++) rows[i].Height = saved[i];
            // These MinHeight values and the column width must match the window markup, because
            // entering fullscreen zeroed them.
            R0.MinHeight = 50; R3.MinHeight = 180; R4.MinHeight = 46;
            DauTrang.Visibility = Mixer.Visibility = ThanhDuoi.Visibility = Keo.Visibility = Visibility.Visible;
            CotPhai.MinWidth = 330; CotPhai.Width = new GridLength(28.0, GridUnitType.Star);
            ThanhPhat.Visibility = Visibility.Visible;
            WindowStyle = prevStyle;
            WindowState = prevState;
        }
    }

    private void OpenAutoSound()
    {
        // AUTO SOUND needs running audio, so it is refused with a message box otherwise.
        if (!eng.Running)
        {
            Status("Hãy cắm micro và tai nghe/loa trước khi dùng AUTO SOUND.");
            MessageBox.Show("Chưa có âm thanh. Hãy cắm micro và tai nghe/loa, rồi thử lại.", "AUTO SOUND");
            return;
        }
        // Only one AUTO SOUND window at a time: a second request brings the open one forward, and
        // Closed clears the field.
        if (autoWin != null) { autoWin.Activate(); return; }
        autoWin = new AutoSoundWindow(this) { Owner = this };
        autoWin.Closed += (_, _) => autoWin = null;
        autoWin.Show();
    }

    // AUTO SOUND gọi qua đây: áp thông số + lưu thành 1 chế độ riêng của riêng máy này
    public void ApplyAuto(VocalParams p)
    {
        // Takes a copy, so later edits in the AUTO SOUND window do not change P.
        P = p.Clone();
        st.CurrentPreset = "AUTO SOUND";
        PushParams();
        RefreshUi();
        // An empty name unchecks every chip and clears both preset boxes, because CurrentPreset
        // "AUTO SOUND" matches no listed preset.
        MarkPreset("");
        // Only one AUTO SOUND preset is kept; each run replaces the previous one.
        st.UserPresets.RemoveAll(x => x.Name == "AUTO SOUND – giọng của tôi");
        st.UserPresets.Add(new Preset { Name = "AUTO SOUND – giọng của tôi", P = P.Clone() });
        CbMore.ItemsSource = AllPresets();
        CbPreset.ItemsSource = AllPresets();
        SaveAll();
        Status("Đã áp dụng thông số AUTO SOUND và lưu thành chế độ “AUTO SOUND – giọng của tôi”.");
    }

    /// <summary>
    /// Preview sends parameters to the engine without touching P; RestoreParams puts P back.
    /// </summary>
    public void PreviewParams(VocalParams p) => eng.SetParams(p);
    public void RestoreParams() => eng.SetParams(P);

    // ===================== RECORDING / MP3 =====================
    private void ToggleRecord()
    {
        // The same toggle starts and stops recording according to the engine's state. Any
        // exception unchecks the toggle and shows its message, leaving the caption as it was.
        try
        {
            if (!eng.IsRecording)
            {
                var p = eng.StartRecording(RecDir);
                TgRec.IsChecked = true; TgRec.Content = "⏺ ĐANG THU…";
                Status("Đang thu giọng hát: " + Path.GetFileName(p));
            }
            else
            {
                var p = eng.StopRecording();
                TgRec.IsChecked = false; TgRec.Content = "⏺ Thu âm";
                RefreshRecs();
                Status("Đã lưu bản thu: " + p);
            }
        }
        catch (Exception ex) { TgRec.IsChecked = false; Status(ex.Message); }
    }

    /// <summary>
    /// Lists recordings newest first. The extension test is case-sensitive, so ".WAV" files are not
    /// shown. Folder errors leave the list as it was.
    /// </summary>
    private void RefreshRecs()
    {
        try
        {
            Directory.CreateDirectory(RecDir);
            LstRec.ItemsSource = new DirectoryInfo(RecDir).GetFiles()
                .Where(f => f.Extension is ".wav" or ".mp3").OrderByDescending(f => f.LastWriteTime)
                .Select(f => f.Name).ToList();
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Stops any earlier playback first, so only one recording plays at a time.
    /// </summary>
    private void PlayRec()
    {
        if (LstRec.SelectedItem is not string name) { Status("Chọn một bản thu trong danh sách."); return; }
        StopRecPlay();
        try
        {
            recReader = new NAudio.Wave.AudioFileReader(Path.Combine(RecDir, name));
            recPlayer = new NAudio.Wave.WaveOutEvent();
            recPlayer.Init(recReader);
            recPlayer.Play();
            Status("Đang nghe lại: " + name);
        }
        catch (Exception ex) { Status("Không phát được: " + ex.Message); }
    }

    private void StopRecPlay()
    {
        // The player is stopped and disposed before its reader. The fields are then cleared, even
        // after an error, so the next PlayRec starts fresh.
        try { recPlayer?.Stop(); recPlayer?.Dispose(); recReader?.Dispose(); } catch { /* ignore */ }
        recPlayer = null;
        recReader = null;
    }

    private async Task ExportMp3()
    {
        // Only a selected name ending in lowercase ".wav" can be exported; the MP3 gets the same
        // name with ".mp3".
        if (LstRec.SelectedItem is not string name || !name.EndsWith(".wav"))
        { Status("Chọn một bản thu .wav để xuất MP3."); return; }
        string src = Path.Combine(RecDir, name);
        string dst = Path.ChangeExtension(src, ".mp3");
        Status("Đang xuất MP3…");
        try
        {
            await Task.Run(() =>
            {
                // CBR 192 kbps – file nhỏ gọn để chia sẻ
                NAudio.MediaFoundation.MediaFoundationApi.Startup();
                // Encoding runs on a worker thread so the UI stays responsive. Media Foundation is
                // started inside that task each time, before reading the source.
                using var rd = new NAudio.Wave.AudioFileReader(src);
                // The float samples from AudioFileReader are converted to 16-bit PCM for the
                // Windows MP3 encoder, at 192000 bits per second.
                NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(new NAudio.Wave.SampleProviders.SampleToWaveProvider16(rd), dst, 192000);
            });
            // After the await, execution is back on the UI thread, so the list and status bar can
            // be updated.
            RefreshRecs();
            Status("Đã xuất: " + dst);
        }
        catch (Exception ex) { Status("Không xuất được MP3 (bộ mã hóa MP3 của Windows): " + ex.Message); }
    }

    // ===================== LATENCY =====================
    private async Task MeasureLatency()
    {
        // The button stays disabled while the measurement runs on a worker thread, so runs cannot
        // overlap.
        if (!eng.Running) { Status("Âm thanh chưa chạy."); return; }
        BtnLatency.IsEnabled = false;
        TxtLatency.Text = "Đang đo… (giữ yên lặng)";
        var r = await Task.Run(() => eng.MeasureLatency(7));
        BtnLatency.IsEnabled = true;
        // r.n counts the successful tries out of 7. The median is stored and shown with its min to
        // max spread, for example "12.5 ms (11–14 ms, 6/7 lines)".
        if (r.n > 0)
        {
            st.LastLatencyMs = r.medianMs;
            TxtLatency.Text = "Độ trễ thực tế: " + r.medianMs.ToString("0.0") + " ms (" +
                              r.minMs.ToString("0") + "–" + r.maxMs.ToString("0") + " ms, " + r.n + "/7 lần)";
            // Nhật ký hiệu năng: ghi kết quả mỗi lần đo để xem xu hướng theo thời gian
            try
            {
                Directory.CreateDirectory(Store.Dir);
                // Appends one line per successful measurement. A write failure is ignored and does
                // not affect the result shown.
                File.AppendAllText(Path.Combine(Store.Dir, "bao-cao-do-tre.txt"),
                    DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " | " + eng.CaptureName + " → " + eng.RenderName +
                    " | buffer " + eng.BufferSamples + " | trung vị " + r.medianMs.ToString("0.0") +
                    " ms, " + r.minMs.ToString("0.0") + "–" + r.maxMs.ToString("0.0") + " ms (" + r.n + "/7)" + Environment.NewLine);
            }
            catch { /* ignore */ }
        }
        else TxtLatency.Text = r.notes;
        UpdateDevInfo();
        // SaveAll persists LastLatencyMs, so the device panel can show it after a restart.
        SaveAll();
    }

    // ===================== WEB (player + tìm bài) =====================
    private async Task InitWeb()
    {
        // Creates the shared environment with its data in LocalApplicationData, then loads the
        // main player. The search view is set up lazily the first time its tab is selected.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VietKaraokePro", "WebView2");
            // The browser flag lets videos start without a click inside the page, so queued songs
            // play on their own.
            env = await CoreWebView2Environment.CreateAsync(null, folder,
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            await SetupPlayer(Web);
            TabPhai.SelectionChanged += async (_, _) =>
            {
                if (ReferenceEquals(TabPhai.SelectedItem, TabTim)) await EnsureSearchWeb();
            };
        }
        catch (Exception ex)
        {
            Status("Không khởi tạo được trình phát (WebView2): " + ex.Message);
            App.Log("LOI WebView2: " + ex);
            // Without WebView2, only playback is lost; the message box is skipped in test mode so
            // automated runs do not block.
            if (!App.TestMode)
                MessageBox.Show("Máy cần Microsoft Edge WebView2 Runtime để phát YouTube.\nPhần xử lý micro vẫn hoạt động.\n\n" + ex.Message,
                    "VIET KARAOKE PRO");
        }
    }

    private async Task EnsureSearchWeb()
    {
        // Returns early once set up, or when InitWeb failed and env is null.
        if (searchInit || env == null) return;
        // The flag is set before the first await, so a second tab switch during set-up does not
        // start a second initialisation.
        searchInit = true;
        try
        {
            await WebTim.EnsureCoreWebView2Async(env);
            WebTim.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // New windows from search results open in the system browser instead of a popup.
            WebTim.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
            // Each source change is checked by OnSearchNav, which queues the video the user
            // clicked.
            WebTim.CoreWebView2.SourceChanged += (_, _) => OnSearchNav(WebTim.CoreWebView2.Source);
            // Kênh tìm bài không phát âm (hai video cùng tiếng làm rối).
            WebTim.CoreWebView2.IsMuted = true;
            // A search typed before the tab existed runs now; otherwise a default karaoke search
            // is shown.
            if (TxtSearch.Text.Trim() != "") Search();
            else WebTim.CoreWebView2.Navigate("https://www.youtube.com/results?search_query=" + Uri.EscapeDataString("karaoke bolero"));
        }
        catch (Exception ex)
        {
            // The flag is reset so the next tab switch retries.
            searchInit = false;
            Status("Không mở được trang tìm bài: " + ex.Message);
        }
    }

    // Thiết lập chung cho MỌI trình phát (cửa sổ chính và cửa sổ TV)
    public async Task SetupPlayer(WebView2 w)
    {
        // Shared set-up for the main player and the TV window's player, which must be given the
        // same environment.
        await w.EnsureCoreWebView2Async(env);
        var c = w.CoreWebView2;
        c.Settings.AreDevToolsEnabled = false;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.AreDefaultContextMenusEnabled = false;
        // The app's "web" folder is served under Host, so the page loads over https and passes the
        // NavigationStarting check below.
        c.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppContext.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.Allow);
        // The sending view is passed along, so OnPlayerMessage can ignore messages from the hidden
        // player.
        c.WebMessageReceived += (_, e) => OnPlayerMessage(w, e.TryGetWebMessageAsString());
        c.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        c.NavigationStarting += (_, e) =>
        {
            // Chỉ cho phép trang trình phát cục bộ; mọi thứ khác đưa ra trình duyệt
            if (e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)) return;
            // Any other navigation is cancelled and handed to the system browser, so the player
            // view never leaves the local page.
            e.Cancel = true;
            OpenExternal(e.Uri);
        };
        // A view created while a file plays (the TV window) gets MediaHost too, so Resume can load it.
        if (current?.Kind == "file")
            c.SetVirtualHostNameToFolderMapping(MediaHost, Path.GetDirectoryName(current.Id)!,
                CoreWebView2HostResourceAccessKind.Allow);
        c.Navigate("https://" + Host + "/player.html");
    }

    /// <summary>
    /// Commands go to the TV player while it exists, and to the main player otherwise.
    /// </summary>
    private WebView2 ActiveWeb => tv?.Web ?? Web;

    private void CallPlayer(string js)
    {
        // Fire-and-forget. It does nothing when WebView2 is not initialised, and script errors are
        // not reported.
        try { ActiveWeb.CoreWebView2?.ExecuteScriptAsync(js); } catch { /* ignore */ }
    }

    private void OnPlayerMessage(WebView2 from, string json)
    {
        // Only the active player may drive the queue, so an "ended" or "error" message from the
        // hidden view is dropped.
        if (!ReferenceEquals(from, ActiveWeb)) return; // bỏ qua tin từ cửa sổ đang bị che
        try
        {
            // Messages are JSON objects whose "t" field names the event; malformed JSON or a
            // missing field is swallowed by the catch below.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var t = doc.RootElement.GetProperty("t").GetString();
            switch (t)
            {
                case "ready":
                    // A freshly loaded page does not know the current music volume, so it is sent
                    // again on "ready".
                    CallPlayer("vk.setVolume(" + (int)P.MusicVolume + ")");
                    if (P.MuteMusic || P.MuteAll) CallPlayer("vk.mute(true)");
                    break;
                case "ended":
                    NextSong();
                    break;
                case "title":
                    var title = doc.RootElement.GetProperty("title").GetString() ?? "";
                    var id = doc.RootElement.GetProperty("id").GetString() ?? "";
                    // The title is taken for playlists and files, and for videos only when the
                    // reported id matches the loaded one, so a late title of the previous video is
                    // dropped.
                    if (current != null && title != "" && (current.Kind == "list" || current.Id == id || current.Kind == "file"))
                    {
                        current.Title = title;
                        // A playlist entry is recorded in history as the single video that played
                        // (kind "yt"), so replaying it from history plays that video, not the
                        // whole list.
                        AddHistory(new Song { Id = current.Kind == "list" ? id : current.Id, Title = title,
                            Kind = current.Kind == "list" ? "yt" : current.Kind });
                        TxtDangPhat.Text = "Đang hát: " + title;
                    }
                    break;
                case "error":
                    var code = doc.RootElement.GetProperty("code").ToString();
                    App.Log("Trinh phat bao loi " + code);
                    // Codes 101, 150, 152 and 153 get the prompt that the message describes as
                    // embedding refused; accepting opens the current id on youtube.com. Test mode
                    // skips the prompt.
                    if (code is "101" or "150" or "152" or "153" && !App.TestMode)
                    {
                        if (MessageBox.Show(
                                "Video này không cho phép phát bên trong phần mềm khác (chủ video tắt chế độ nhúng).\n\n" +
                                "Mở bằng trình duyệt? Micro và vang số trong VIET KARAOKE PRO vẫn hoạt động bình thường.",
                                "VIET KARAOKE PRO", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            OpenExternal("https://www.youtube.com/watch?v=" + (current?.Id ?? ""));
                    }
                    else if (code == "100") Status("Video không tồn tại hoặc đã bị gỡ. Chuyển bài tiếp…");
                    else if (code == "net") Status("Không kết nối được YouTube. Kiểm tra Internet.");
                    else if (code == "file") Status("Không phát được tệp này (định dạng chưa hỗ trợ). Hãy dùng mp4, webm, mp3, m4a hoặc wav.");
                    else Status("Trình phát báo lỗi " + code);
                    // Only code "100" skips ahead, and only when the queue is not empty.
                    if (code == "100" && queue.Count > 0) NextSong();
                    break;
                case "key":
                    // Unknown key names map to Escape, which HandleKey acts on only in fullscreen.
                    Key mapKey = doc.RootElement.GetProperty("k").GetString() switch
                    {
                        "F2" => Key.F2, "F3" => Key.F3, "F4" => Key.F4,
                        "F5" => Key.F5, "F11" => Key.F11, _ => Key.Escape
                    };
                    HandleKey(mapKey, ModifierKeys.None);
                    break;
            }
        }
        catch { /* ignore */ }
    }

    // ===================== PLAYBACK =====================
    // Nhận cả link đầy đủ, link rút gọn youtu.be/... và mã 11 ký tự. Trả null nếu sai.
    public static Song? ParseUrl(string text)
    {
        // Accepts full links, short links and bare ids. Null and blank input give null.
        text = (text ?? "").Trim();
        if (text == "") return null;
        var mv = RxV.Match(text);
        // Playlist rule: given "watch?v=abcDEF12345&list=PLxxxxxxxxxx", both patterns match and no
        // "/playlist" is present, so the single video wins; "playlist?list=PLxxxxxxxxxx" has no
        // video id and becomes a list.
        var ml = RxL.Match(text);
        // Link danh sách (không kèm video, hoặc trang /playlist) → phát cả danh sách
        if (ml.Success && (!mv.Success || text.Contains("/playlist")))
            return new Song { Id = ml.Groups[1].Value, Kind = "list", Title = "Playlist " + ml.Groups[1].Value };
        if (mv.Success)
            return new Song { Id = mv.Groups[1].Value, Kind = "yt", Title = "YouTube " + mv.Groups[1].Value };
        // A bare 11-character id is accepted as a video id, with a placeholder title built from
        // it.
        if (RxId.IsMatch(text))
            return new Song { Id = text, Kind = "yt", Title = "YouTube " + text };
        return null;
    }

    private void PlayUrl(string text, bool toQueue)
    {
        // Unparseable text leaves the box unchanged and shows an example of a valid link.
        var s = ParseUrl(text);
        if (s == null)
        {
            Status("Đường dẫn chưa đúng. Ví dụ: https://www.youtube.com/watch?v=… hoặc https://youtu.be/…");
            return;
        }
        // The box is cleared before playback, so the placeholder hint shows again.
        TxtUrl.Text = "";
        // The title lookup is not awaited; playback starts at once and the title arrives later, if
        // at all.
        _ = FetchTitle(s);
        if (toQueue) Enqueue(s);
        else Play(s);
    }

    private async Task FetchTitle(Song s)
    {
        // oEmbed is queried only for single YouTube videos; lists and files keep the title they
        // already have.
        if (s.Kind != "yt") return;
        try
        {
            // YouTube's oEmbed endpoint returns JSON with a "title" field for a watch URL.
            var url = "https://www.youtube.com/oembed?format=json&url=" +
                      Uri.EscapeDataString("https://www.youtube.com/watch?v=" + s.Id);
            var js = await http.GetStringAsync(url);
            using var doc = System.Text.Json.JsonDocument.Parse(js);
            var title = doc.RootElement.GetProperty("title").GetString();
            if (!string.IsNullOrWhiteSpace(title))
            {
                s.Title = title;
                // Play and Enqueue keep copies, so the copies with this id in the queue and the
                // current song take the title too.
                foreach (var x in queue.Append(current)) if (x != null && x.Id == s.Id) x.Title = title;
                // Songs are not observable objects, so the bound lists are refreshed by hand after
                // a title change.
                LstQueue.Items.Refresh();
                LstFav.Items.Refresh();
            }
        }
        catch { /* không có mạng vẫn phát được, chỉ thiếu tên bài */ }
    }

    private void Enqueue(Song s)
    {
        // The queue stores its own copy, so later title changes on the source song do not reach
        // it.
        var song = new Song { Id = s.Id, Title = s.Title, Kind = s.Kind };
        queue.Add(song);
        SaveAll();
        Status("Đã thêm vào hàng chờ: " + song.Title + " (" + queue.Count + " bài)");
        // When nothing is playing, the new entry is taken straight back out and played, so adding
        // to an empty, idle queue starts playback.
        if (current == null) { queue.Remove(song); Play(song); }
    }

    private void Play(Song s)
    {
        // Bản sao mới để không sửa mục gốc trong hàng chờ/danh sách
        current = new Song { Id = s.Id, Title = s.Title, Kind = s.Kind };
        // `current` has already been set to a copy, so the "title" message edits that copy and
        // leaves queue, favourite and history entries alone.
        TxtDangPhat.Text = "Đang tải: " + s.Title;
        // Ids are JSON-serialised, so any quotes or backslashes arrive in the script as a valid
        // string literal. The trailing 0 is the start position in seconds.
        if (s.Kind == "list")
            CallPlayer("vk.loadList(" + System.Text.Json.JsonSerializer.Serialize(s.Id) + ",0)");
        else if (s.Kind == "file")
            PlayFile(s.Id);
        else
            CallPlayer("vk.loadVideo(" + System.Text.Json.JsonSerializer.Serialize(s.Id) + ",0)");
        SaveAll();
    }

    private void NextSong()
    {
        // An empty queue ends playback and sets `current` to null, so the next Enqueue starts at
        // once.
        if (queue.Count == 0)
        {
            current = null;
            TxtDangPhat.Text = "Hết hàng chờ – dán link hoặc tìm bài mới.";
            return;
        }
        var s = queue[0];
        queue.RemoveAt(0);
        Play(s);
    }

    private void MoveQ(int d)
    {
        // d is -1 for up and +1 for down; moving the first item up or the last item down does
        // nothing.
        if (LstQueue.SelectedItem is not Song s) return;
        int i = queue.IndexOf(s), j = i + d;
        if (j < 0 || j >= queue.Count) return;
        queue.Move(i, j);
        // The moved item is selected again, so repeated clicks keep moving it.
        LstQueue.SelectedItem = s;
        SaveAll();
    }

    private void AddHistory(Song s)
    {
        // History is unique by Id: replaying a song moves it to the top with a new timestamp. The
        // list is then trimmed to its 300 newest entries. Nothing is saved here; the next SaveAll
        // writes it.
        var dup = hist.FirstOrDefault(x => x.Id == s.Id);
        if (dup != null) hist.Remove(dup);
        s.At = DateTime.Now;
        hist.Insert(0, s);
        while (hist.Count > 300) hist.RemoveAt(hist.Count - 1);
    }

    // Phát tệp có sẵn trong máy: video (mp4/webm…) hoặc nhạc (mp3/m4a/wav…) qua trình phát HTML5
    private void OpenFile()
    {
        // A local file plays at once when idle and is queued otherwise; its title is the file name
        // without extension.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Tệp karaoke (*.mp4;*.webm;*.mp3;*.m4a;*.wav;*.ogg)|*.mp4;*.webm;*.mp3;*.m4a;*.wav;*.ogg|Tất cả|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        var s = new Song { Id = dlg.FileName, Kind = "file", Title = Path.GetFileNameWithoutExtension(dlg.FileName) };
        if (current == null) Play(s);
        else Enqueue(s);
    }

    // Cho máy phát đến một tệp riêng lẻ
    private void PlayFile(string path)
    {
        // A missing path, for example a file deleted since it was queued, is reported and skipped
        // by moving to the next song.
        if (!File.Exists(path))
        {
            Status("Không tìm thấy tệp: " + path);
            NextSong();
            return;
        }
        // Both players are remapped, so the file can still be reached after a switch between main
        // and TV view.
        foreach (var w in new[] { Web, tv?.Web })
        {
            if (w?.CoreWebView2 == null) continue;
            // The old mapping is cleared before MediaHost is pointed at the new file's folder.
            try { w.CoreWebView2.ClearVirtualHostNameToFolderMapping(MediaHost); } catch { /* ignore */ }
            w.CoreWebView2.SetVirtualHostNameToFolderMapping(MediaHost,
                Path.GetDirectoryName(path)!, CoreWebView2HostResourceAccessKind.Allow);
        }
        var url = "https://" + MediaHost + "/" + Uri.EscapeDataString(Path.GetFileName(path));
        CallPlayer("vk.loadFile(" + System.Text.Json.JsonSerializer.Serialize(url) + "," +
                   System.Text.Json.JsonSerializer.Serialize(Path.GetFileNameWithoutExtension(path)) + ")");
    }

    private void Search()
    {
        var q = TxtSearch.Text.Trim();
        if (q == "") return;
        // Before WebTim is initialised, the method only selects the search tab; EnsureSearchWeb
        // then runs Search itself once set up.
        if (WebTim.CoreWebView2 == null) { TabPhai.SelectedItem = TabTim; return; }
        // Adds " karaoke" unless the query already contains it ignoring case, so "bolero" searches
        // "bolero karaoke".
        if (q.IndexOf("karaoke", StringComparison.OrdinalIgnoreCase) < 0) q += " karaoke";
        WebTim.CoreWebView2.Navigate("https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(q));
    }

    // Khi người dùng bấm vào một video trong trang tìm bài → lấy tên bài → đưa vào hàng chờ
    private void OnSearchNav(string url)
    {
        // Only single-video YouTube URLs count; list and non-YouTube pages are ignored.
        var s = ParseUrl(url);
        if (s == null || s.Kind != "yt" || !url.Contains("youtube.com")) return;
        if (s.Id == lastSearchAdd) return;
        lastSearchAdd = s.Id;
        // The title is read after the page has navigated, so the handler returns at once and the
        // work is posted back to the dispatcher.
        Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                // ExecuteScriptAsync returns a JSON-encoded value, so it is deserialised to get
                // the plain title string.
                var t = System.Text.Json.JsonSerializer.Deserialize<string>(await WebTim.CoreWebView2.ExecuteScriptAsync("document.title")) ?? "";
                t = System.Text.RegularExpressions.Regex.Replace(t, @"\s*-\s*YouTube\s*$", "");
                // A title shorter than 4 characters or starting with "(" is not used; the oEmbed
                // lookup supplies the title instead.
                if (t.Length > 3 && !t.StartsWith("(")) s.Title = t;
                else await FetchTitle(s);
            }
            catch { /* ignore */ }
            Enqueue(s);
            // Going back returns the user to the results page, so the next click can queue another
            // song.
            try { if (WebTim.CoreWebView2.CanGoBack) WebTim.CoreWebView2.GoBack(); } catch { /* ignore */ }
        });
    }

    /// <summary>
    /// Only URLs starting with "http" are opened through the shell; everything else is dropped
    /// silently.
    /// </summary>
    private void OpenExternal(string url) { try { if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { /* ignore */ } }

    // ===================== MÀN HÌNH TV =====================
    private async void ToggleTv()
    {
        // The same button closes an open TV window. Its Closed handler moves playback back to the
        // main view.
        if (tv != null) { tv.Close(); return; }
        string stJson = "{}";
        // vk.status() returns the page's state as a JSON string, which ExecuteScriptAsync wraps in
        // JSON once more; any failure leaves "{}", which Resume ignores.
        try { stJson = System.Text.Json.JsonSerializer.Deserialize<string>(await Web.CoreWebView2.ExecuteScriptAsync("vk.status()")) ?? "{}"; } catch { /* ignore */ }
        // The main player is paused, so the song does not play in two places while the TV window
        // loads.
        CallPlayer("vk.pause()");
        tv = new TvWindow(this);
        // LastStatus is read before `tv` is cleared, so the main view resumes where the TV player
        // stopped.
        tv.Closed += async (_, _) =>
        {
            var savedStatus = tv?.LastStatus ?? "{}";
            tv = null;
            TvDangPhat.Visibility = Visibility.Collapsed;
            Web.Visibility = Visibility.Visible;
            BtnTv.Content = "📺 Đưa ra TV";
            await Resume(Web, savedStatus);
        };
        // The main video area is hidden only after the TV window is open; playback then resumes
        // there from the saved position.
        await tv.Open();
        TvDangPhat.Visibility = Visibility.Visible;
        Web.Visibility = Visibility.Hidden;
        BtnTv.Content = "📺 Thu video về máy";
        await Resume(tv.Web, stJson);
        Status(Forms.Screen.AllScreens.Length > 1
            ? "Video đã chuyển sang màn hình thứ hai. Bàn chỉnh âm vẫn ở màn hình này."
            : "Chỉ có một màn hình – video mở trong cửa sổ riêng (F11 để toàn màn hình).");
    }

    private async Task Resume(WebView2 w, string statusJson)
    {
        try
        {
            using var d = System.Text.Json.JsonDocument.Parse(statusJson);
            // With no "id" the method returns, so an empty status loads nothing. A missing "t"
            // starts at 0 and a missing "mode" counts as "yt".
            if (!d.RootElement.TryGetProperty("id", out var idEl)) return;
            string id = idEl.GetString() ?? "";
            double t = d.RootElement.TryGetProperty("t", out var tEl) ? tEl.GetDouble() : 0;
            string mode = d.RootElement.TryGetProperty("mode", out var mEl) ? mEl.GetString()! : "yt";
            // Waits up to 40 × 100 ms = 4 s for the player to be ready, then another 400 ms for
            // the page.
            for (int i = 0; i < 40 && w.CoreWebView2 == null; i++) await Task.Delay(100);
            await Task.Delay(400);
            // A video resumes at the saved second, truncated, so 83.7 becomes 83. A file resumes
            // only when its id is an https URL; nothing loads for any other id.
            if (mode == "yt" && RxId.IsMatch(id))
                await w.CoreWebView2.ExecuteScriptAsync("vk.loadVideo(" + System.Text.Json.JsonSerializer.Serialize(id) + "," + (int)t + ")");
            else if (mode == "file" && id.StartsWith("https://"))
                await w.CoreWebView2.ExecuteScriptAsync("vk.loadFile(" + System.Text.Json.JsonSerializer.Serialize(id) + ")");
            // The current music volume is sent even when nothing was loaded.
            await w.CoreWebView2.ExecuteScriptAsync("vk.setVolume(" + (int)P.MusicVolume + ")");
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// The TV window forwards its key presses here, so hotkeys behave the same on both screens.
    /// </summary>
    public void OnTvKey(Key k) => HandleKey(k, Keyboard.Modifiers);

    // Chế độ --chup: chụp ảnh cửa sổ + ghi trạng thái ra tệp, rồi đóng
    private async Task TestShot()
    {
        // Writes a screenshot and a status text file for test runs, then always closes the window,
        // even after an error.
        try
        {
            string stt = "{}";
            try { stt = System.Text.Json.JsonSerializer.Deserialize<string>(await Web.CoreWebView2.ExecuteScriptAsync("vk.status()")) ?? "{}"; } catch { /* ignore */ }
            string ps = await Web.CoreWebView2.ExecuteScriptAsync("(window.YT && window.YT.Player) ? 'api-ok' : 'api-chua-tai'");
            // Đưa cửa sổ lên trên cùng trong thời gian chụp (che desktop để chụp chính xác)
            var src = System.Windows.PresentationSource.FromVisual(this);
            // WPF positions are in device-independent units. At 150% scaling, TransformToDevice
            // gives M11 = 1.5, so a window 1000 units wide is captured as 1500 pixels.
            double kx = 1, ky = 1;
            if (src?.CompositionTarget != null)
            {
                kx = src.CompositionTarget.TransformToDevice.M11;
                ky = src.CompositionTarget.TransformToDevice.M22;
            }
            Activate();
            Topmost = true;
            await Task.Delay(400);
            int x = (int)(Left * kx), y = (int)(Top * ky);
            int w = (int)(ActualWidth * kx), h = (int)(ActualHeight * ky);
            // A maximized window's Left and Top do not match its visible area, so the working area
            // of the screen containing the window is captured instead.
            if (WindowState == WindowState.Maximized)
            {
                var sc = Forms.Screen.FromPoint(new System.Drawing.Point(x + 10, y + 10));
                x = sc.WorkingArea.X; y = sc.WorkingArea.Y; w = sc.WorkingArea.Width; h = sc.WorkingArea.Height;
            }
            using (var bmp = new System.Drawing.Bitmap(w, h))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                    g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(w, h));
                bmp.Save(ShotPath!, System.Drawing.Imaging.ImageFormat.Png);
            }
            Topmost = false;
            File.WriteAllText(Path.ChangeExtension(ShotPath!, ".txt"),
                "trinh_phat=" + stt + "\nyoutube_api=" + ps +
                "\ndang_phat=" + TxtDangPhat.Text + "\ntrang_thai=" + TxtStatus.Text +
                "\nam_thanh=" + (eng.Running ? "chay " + eng.CaptureName + " -> " + eng.RenderName : "chua chay: " + eng.LastError));
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(Path.ChangeExtension(ShotPath!, ".txt"), "loi chup: " + ex); } catch { /* ignore */ }
        }
        Close();
    }

    /// <summary>
    /// Each message replaces the previous one, with a time prefix, and is also written to the app
    /// log.
    /// </summary>
    private void Status(string m) { TxtStatus.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + m; App.Log("Trang thai: " + m); }

    /// <summary>
    /// Copies the live state into `st` before Store.Save. Most queue, favourite and preset changes
    /// call this immediately so they survive a crash.
    /// </summary>
    private void SaveAll()
    {
        st.Current = P.Clone();
        st.Queue = queue.ToList();
        st.Favorites = favs.ToList();
        st.History = hist.ToList();
        Store.Save(st);
    }
}
