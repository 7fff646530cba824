/*
 * Defines songs, voice presets and the saved app settings, plus a JSON store for the settings file
 * under the user's AppData folder. Load returns the file's settings with Current clamped, or fresh
 * settings built from the built-in "Karaoke gia đình" preset on any failure. Save trims History,
 * writes a temp file, then swaps it in and keeps a .bak copy of the previous file. Built-in
 * presets are built with B for the common fields and X for extra tweaks, and P clamps each one as
 * it is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VietKaraokePro.Models;

public class Song
{
    public string Id { get; set; } = "";          // youtube id hoặc đường dẫn file local
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "yt";       // yt | file
    public DateTime At { get; set; } = DateTime.Now;
    /// <summary>
    /// A song with a blank title is shown by its Id.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Title) ? Id : Title;
}

public class Preset
{
    public string Name { get; set; } = "";
    public Audio.VocalParams P { get; set; } = new();
    public bool BuiltIn { get; set; }
    /// <summary>
    /// User presets are marked with a trailing star; built-in ones show only their name.
    /// </summary>
    public override string ToString() => Name + (BuiltIn ? "" : "  ★");
}

public class AppSettings
{
    public Audio.VocalParams Current { get; set; } = new();
    /// <summary>
    /// The default name is the first built-in preset, which is also Get's fallback.
    /// </summary>
    public string CurrentPreset { get; set; } = "Karaoke gia đình";
    public string? InputId { get; set; }
    public string? OutputId { get; set; }
    public string? Mic2Id { get; set; }
    public int BufferSamples { get; set; } = 128;
    public List<Song> Queue { get; set; } = new();
    public List<Song> Favorites { get; set; } = new();
    public List<Song> History { get; set; } = new();
    public List<Preset> UserPresets { get; set; } = new();
    public double LastLatencyMs { get; set; } = -1;
    public bool KindManual { get; set; } = false;
    public bool ProMode { get; set; } = false;
    public bool MixerCollapsed { get; set; } = false;
}

public static class Store
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VietKaraokePro");
    static string FilePath => Path.Combine(Dir, "cau-hinh.json");
    static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Opt sets only indentation, so property names must match exactly. Properties
                // missing from the file keep their initializer defaults, and a file holding just
                // null falls through to the defaults below.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Opt);
                if (s != null)
                {
                    // Only Current is clamped here; UserPresets are loaded as stored.
                    s.Current.Clamp();
                    return s;
                }
            }
        }
        catch { }
        // Reached when the file is missing, unreadable or invalid. It uses Clone() of the built-in
        // parameters, not the shared instance that Get returns.
        return new AppSettings { Current = Presets.Get("Karaoke gia đình").Clone() };
    }

    public static void Save(AppSettings s)
    {
        // Every error is swallowed, so a failed save returns normally and leaves the previous file
        // in place.
        try
        {
            Directory.CreateDirectory(Dir);
            // Keeps the first 300 entries and replaces the caller's list, so the trim also shows
            // in the settings object passed in.
            if (s.History.Count > 300) s.History = s.History.Take(300).ToList();
            string tmp = FilePath + ".tmp";
            // Writing to .tmp first means a failure partway through never touches the real file.
            // File.Replace needs an existing destination, so the first save uses Move instead.
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Opt));
            // Ghi an toàn: ghi file tạm rồi đổi tên, giữ bản sao lưu phòng hỏng
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak");
            else File.Move(tmp, FilePath);
        }
        catch { }
    }

    /// <summary>
    /// Unlike Save, IO and serialization errors propagate to the caller.
    /// </summary>
    public static void ExportPresets(string path, List<Preset> list)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(list, Opt));
    }

    public static List<Preset> ImportPresets(string path)
    {
        var json = File.ReadAllText(path);
        var list = JsonSerializer.Deserialize<List<Preset>>(json, Opt) ?? new();
        // Imported presets always become user presets and are clamped. A file holding just null
        // yields an empty list, and entries with a blank name are dropped.
        foreach (var p in list) { p.BuiltIn = false; p.P.Clamp(); }
        return list.Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToList();
    }
}

public static class Presets
{
    // MicGainDb, BassDb, MidDb, TrebleDb, EchoLevel, EchoDelayMs, EchoFeedback,
    // ReverbLevel, ReverbTimeS, ReverbPreDelayMs, ReverbDamping, Compressor, DeEsser, HighPassHz, GateDb
    static Audio.VocalParams B(float gain, float bass, float mid, float tre,
        float eL, float eD, float eF, float rL, float rT, float rP, float rD,
        float comp, float deess, float hpf, float gate = -55f, float vol = 0.9f) =>
        new()
        {
            MicGainDb = gain, BassDb = bass, MidDb = mid, TrebleDb = tre,
            EchoLevel = eL, EchoDelayMs = eD, EchoFeedback = eF,
            ReverbLevel = rL, ReverbTimeS = rT, ReverbPreDelayMs = rP, ReverbDamping = rD,
            Compressor = comp, DeEsser = deess, HighPassHz = hpf, GateDb = gate, MicVolume = vol
        };
    /// <summary>
    /// Runs the tweak on the same instance and returns it, so a preset with extra fields fits in
    /// one expression.
    /// </summary>
    static Audio.VocalParams X(Audio.VocalParams v, Action<Audio.VocalParams> a) { a(v); return v; }

    /// <summary>
    /// Order matters because BuiltIn[0] is Get's fallback. Example: the first entry gives MicGainDb
    /// 6, bass/mid/treble 1, echo .28 at 230 ms with feedback .35, reverb .30 over 1.8 s with 25 ms
    /// pre-delay and damping .45, compressor .45, de-esser .40, high-pass 95 Hz, and defaults
    /// GateDb -55 and MicVolume 0.9.
    /// </summary>
    public static readonly List<Preset> BuiltIn = new()
    {
        P("Karaoke gia đình", B(6,1,1,1, .28f,230,.35f, .30f,1.8f,25,.45f, .45f,.40f, 95)),
        P("Giọng hát tự nhiên", X(B(6,0,0,0, .08f,200,.15f, .18f,1.2f,15,.5f, .25f,.30f, 80), v=>v.ReverbWidth=.6f)),
        P("Giọng hát ấm áp", X(B(6,2,0,-1, .22f,240,.32f, .30f,2,25,.6f, .45f,.35f, 80), v=>{v.WarmOn=true;v.WarmAmt=.6f;})),
        P("Giọng hát ngọt ngào", X(B(6,1,-1,1, .25f,230,.35f, .36f,2.2f,30,.55f, .45f,.50f, 100), v=>{v.SoftOn=true;v.SoftAmt=.4f;v.EnhancerOn=true;v.EnhancerAmt=.2f;})),
        P("Giọng hát sáng rõ", X(B(6,-1,1,2, .18f,200,.25f, .22f,1.4f,15,.4f, .50f,.45f, 110), v=>{v.EnhancerOn=true;v.EnhancerAmt=.6f;})),
        P("Giọng hát dày, có chiều sâu", X(B(6,3,1,0, .25f,260,.35f, .40f,2.8f,40,.5f, .6f,.4f, 80), v=>{v.WarmOn=true;v.WarmAmt=.4f;v.ReverbWidth=1f;})),
        P("Vang phòng trà", X(B(6,2,0,1, .12f,200,.20f, .32f,1.3f,20,.55f, .35f,.35f, 90), v=>{v.WarmOn=true;v.WarmAmt=.25f;})),
        P("Vang sân khấu", X(B(6,1,1,2, .25f,300,.35f, .45f,3.0f,45,.35f, .5f,.40f, 110), v=>{v.ReverbWidth=1f;v.EnhancerOn=true;v.EnhancerAmt=.25f;})),
        P("Vang karaoke chuyên nghiệp", X(B(6,1,1,1, .35f,240,.42f, .30f,1.7f,20,.45f, .5f,.40f, 100), v=>{v.ReverbWidth=.9f;})),
        P("Hát bằng tai nghe", X(B(4,1,0,1, .20f,220,.30f, .25f,1.6f,20,.5f, .4f,.40f, 85), v=>{v.OutputKind=0;v.AntiFeedback=false;v.Master=.7f;})),
        P("Hát bằng loa vi tính nhỏ", X(B(6,0,2,1, .22f,220,.30f, .25f,1.5f,20,.5f, .55f,.45f, 130), v=>{v.OutputKind=1;v.AntiFeedback=true;})),
        P("Bolero và nhạc trữ tình", X(B(6,2,1,1, .38f,270,.45f, .34f,2.3f,30,.5f, .45f,.35f, 90), v=>{v.WarmOn=true;v.WarmAmt=.3f;})),
        P("Nhạc trẻ", X(B(6,0,1,3, .18f,180,.25f, .28f,1.4f,15,.35f, .55f,.45f, 110), v=>{v.EnhancerOn=true;v.EnhancerAmt=.35f;})),
        P("Nhạc remix", B(5,1,2,3, .22f,150,.30f, .20f,1.0f,10,.35f, .7f,.5f, 130)),
        P("Nhạc dân ca", B(6,1,2,1, .25f,220,.30f, .30f,1.8f,25,.45f, .4f,.35f, 100)),
        P("Nhạc vàng", X(B(6,3,1,0, .40f,280,.45f, .30f,2.0f,25,.55f, .45f,.30f, 85), v=>{v.WarmOn=true;v.WarmAmt=.35f;})),
        P("Giọng nam", B(6,2,0,1, .28f,235,.35f, .30f,1.8f,25,.48f, .45f,.35f, 85)),
        P("Giọng nam trầm", X(B(7,3,-1,2, .28f,240,.35f, .30f,1.9f,25,.5f, .45f,.30f, 75), v=>{v.EnhancerOn=true;v.EnhancerAmt=.2f;})),
        P("Giọng nam cao", B(6,1,1,1, .28f,230,.35f, .30f,1.8f,25,.45f, .45f,.40f, 100)),
        P("Giọng nữ", X(B(5,-1,1,2, .28f,220,.35f, .34f,1.9f,30,.4f, .40f,.50f, 130), v=>{v.SoftOn=true;v.SoftAmt=.25f;})),
        P("Giọng nói", B(6,0,2,1, 0,200,0, .06f,.6f,0,.6f, .55f,.45f, 120, -50)),
        P("Thu âm", B(6,0,0,0, 0,200,0, 0,1,0,.5f, .30f,.45f, 80, -60)),
    };

    /// <summary>
    /// These are the only built-in presets whose tweak sets OutputKind.
    /// </summary>
    public static bool SetsOutput(string name) => name is "Hát bằng tai nghe" or "Hát bằng loa vi tính nhỏ";

    static Preset P(string n, Audio.VocalParams v) { v.Clamp(); return new Preset { Name = n, BuiltIn = true, P = v }; }

    /// <summary>
    /// An unknown name falls back to the first preset. The returned object is the one stored in
    /// BuiltIn, so editing it changes the built-in preset.
    /// </summary>
    public static Audio.VocalParams Get(string name)
        => (BuiltIn.FirstOrDefault(x => x.Name == name) ?? BuiltIn[0]).P;

    // Các mức vang
    public static readonly (string Name, float Echo, float EchoMs, float EchoFb, float Rev, float RevTime, float RevPre, float Damp)[] Vang = new[]
    {
        ("Vang ít",    0.12f, 200f, .2f,  .15f, 1.2f, 15f, .55f),
        ("Vang vừa",   0.28f, 230f, .35f, .3f,  1.8f, 25f, .45f),
        ("Vang nhiều", 0.45f, 280f, .5f,  .45f, 2.6f, 35f, .40f),
        ("Vang mềm",   0.22f, 240f, .3f,  .35f, 2.0f, 30f, .70f),
        ("Vang sâu",   0.30f, 320f, .45f, .45f, 3.5f, 50f, .35f),
        ("Phòng nhỏ",  0.10f, 150f, .15f, .25f, .8f,  8f,  .50f),
        ("Phòng lớn",  0.22f, 260f, .3f,  .4f,  2.8f, 40f, .40f),
        ("Sân khấu",   0.28f, 320f, .38f, .45f, 3.2f, 50f, .35f),
        ("Phòng karaoke", 0.32f, 240f, .4f, .3f, 1.6f, 20f, .45f),
    };
}
