/*
 * Saves AppSettings with Store.Save, reads them back with Store.Load, and checks the result. The
 * static constructor points XDG_CONFIG_HOME at a new temporary folder, so Store.Dir resolves
 * there. The tests then check that history is trimmed, that out-of-range values are clamped, and
 * that a corrupt file falls back to defaults. A second test exports presets and imports them
 * again, and expects blank-named presets to be dropped, BuiltIn to be cleared and values to be
 * clamped.
 */
using VietKaraokePro.Audio;
using VietKaraokePro.Models;
using Xunit;

namespace VietKaraokePro.Tests;

/// <summary>Cấu hình, hàng chờ, yêu thích, lịch sử và chế độ lưu qua các lần chạy; sao lưu chế độ.</summary>
public class StoreTests
{
    // Store ghi vào thư mục ApplicationData của người dùng (Linux: $XDG_CONFIG_HOME): đưa sang thư mục tạm
    static StoreTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("vkp-cau-hinh-").FullName);

    /// <summary>
    /// This is the settings file that the second half of the first test overwrites with invalid
    /// JSON.
    /// </summary>
    static string FilePath => Path.Combine(Store.Dir, "cau-hinh.json");

    [Fact]
    public void SettingsSurviveARestartAndBadFilesFallBackToDefaults()
    {
        // This guard makes the test fail rather than write into the real user config if Store.Dir
        // was resolved elsewhere.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, Store.Dir);
        var s = new AppSettings
        {
            Current = new VocalParams { MicGainDb = 99, Master = 0.5f, Eq10 = new float[3] },
            Queue = { new Song { Id = "abcDEF12345", Title = "Bài chờ" } },
            Favorites = { new Song { Id = @"C:\nhac\a.mp3", Kind = "file", Title = "Tệp" } },
            History = Enumerable.Range(0, 305).Select(i => new Song { Id = "h" + i }).ToList(),
            UserPresets = { new Preset { Name = "Của tôi", P = new VocalParams { EchoLevel = 0.6f } } },
            InputId = "mic-1", LastLatencyMs = 42,
        };
        Store.Save(s);
        Store.Save(s);                                       // lần hai thay tệp, giữ bản .bak
        Assert.True(File.Exists(FilePath + ".bak"));
        var l = Store.Load();
        Assert.Equal("abcDEF12345", Assert.Single(l.Queue).Id);
        Assert.Equal("file", Assert.Single(l.Favorites).Kind);
        // 305 entries are saved and 300 come back, with "h0" still first, so the trimming drops
        // entries from the end.
        Assert.Equal(300, l.History.Count);
        Assert.Equal("h0", l.History[0].Id);
        Assert.Equal(0.6f, Assert.Single(l.UserPresets).P.EchoLevel);
        // MicGainDb was saved as 99 and loads as 30, and the three-band Eq10 loads with ten bands.
        Assert.Equal(30f, l.Current.MicGainDb);                 // kẹp
        Assert.Equal(0.5f, l.Current.Master);
        Assert.Equal(10, l.Current.Eq10.Length);
        Assert.Equal(("mic-1", 42.0), (l.InputId, l.LastLatencyMs));

        File.WriteAllText(FilePath, "{ không phải json");
        var d = Store.Load();
        Assert.Empty(d.Queue);
        Assert.Equal("Karaoke gia đình", d.CurrentPreset);
        Assert.Equal(95f, d.Current.HighPassHz);
        // The defaults must hold a separate object from the built-in preset, so editing the
        // current settings cannot change that preset.
        Assert.NotSame(Presets.Get("Karaoke gia đình"), d.Current);
    }

    [Fact]
    public void PresetBackupRestoresUserPresetsClampedWithoutBlankNames()
    {
        var path = Path.Combine(Path.GetTempPath(), "vkp-preset-" + Guid.NewGuid().ToString("N") + ".json");
        Store.ExportPresets(path, [
            new Preset { Name = "Phòng khách", BuiltIn = true, P = new VocalParams { ReverbTimeS = 20, GateDb = -200 } },
            new Preset { Name = "  " },
        ]);
        var p = Assert.Single(Store.ImportPresets(path));
        Assert.Equal("Phòng khách", p.Name);
        Assert.False(p.BuiltIn);
        // ReverbTimeS 20 comes back as 6 and GateDb −200 as −80, and the blank "  " preset is not
        // imported.
        Assert.Equal(6f, p.P.ReverbTimeS);
        Assert.Equal(-80f, p.P.GateDb);
        File.Delete(path);
    }
}
