/*
 * Checks that the "Vang vừa" reverb style carries the same seven echo and reverb values as the
 * "Karaoke gia đình" preset, that an unknown preset name falls back to the first built-in preset,
 * and that DeviceInfo.SuggestKind picks an output kind from an endpoint's name, form factor and
 * HDMI/USB flags.
 */
using VietKaraokePro.Audio;
using VietKaraokePro.Models;
using Xunit;

namespace VietKaraokePro.Tests;

public class PresetsAndDevicesTests
{
    [Fact]
    public void ReverbStylesCarryEchoThenReverbValuesAndUnknownPresetsFallBack()
    {
        // CbVang đọc Echo, EchoMs, EchoFb, Rev, RevTime, RevPre, Damp: "Vang vừa" = vang của "Karaoke gia đình"
        var v = Presets.Vang.Single(x => x.Name == "Vang vừa");
        var p = Presets.Get("Karaoke gia đình");
        Assert.Equal((p.EchoLevel, p.EchoDelayMs, p.EchoFeedback, p.ReverbLevel, p.ReverbTimeS, p.ReverbPreDelayMs, p.ReverbDamping),
                     (v.Echo, v.EchoMs, v.EchoFb, v.Rev, v.RevTime, v.RevPre, v.Damp));
        // Assert.Same requires the fallback to return the very same params object as BuiltIn[0],
        // not an equal copy.
        Assert.Same(Presets.BuiltIn[0].P, Presets.Get("không có chế độ này"));
    }

    [Theory]
    [InlineData("Speakers (HDMI)", 0x01, true, false, 4)]
    [InlineData("LG TV", 0x09, false, false, 4)]
    [InlineData("Headset (Maono)", 0x05, false, true, 0)]
    [InlineData("Tai nghe", -1, false, false, 0)]
    [InlineData("USB Speaker", 0x01, false, true, 2)]
    [InlineData("Realtek Speakers", 0x01, false, false, 1)]
    public void OutputKindIsSuggestedFromTheEndpoint(string name, int formFactor, bool hdmi, bool usb, int kind)
    {
        var d = new DeviceInfo { Name = name, FormFactor = formFactor, IsHdmi = hdmi, IsUsb = usb };
        // The data shows that with form factor 0x01 the flags decide the kind: HDMI gives 4, USB
        // gives 2, and neither gives 1.
        Assert.Equal(kind, d.SuggestKind);
    }
}
