/*
 * Holds one audio endpoint's identity, format and bus flags, and guesses its output kind.
 * SuggestKind checks HDMI first, then headphone form factors or names, then USB, and never returns
 * 3.
 */
using System;

namespace VietKaraokePro.Audio;

public sealed class DeviceInfo
{
    public string Id = "", Name = "", Format = "";
    public bool IsDefault;
    public int SampleRate, Channels, Bits;
    public int FormFactor = -1;   // PKEY_AudioEndpoint_FormFactor, -1 = không rõ
    public bool IsUsb, IsHdmi;
    public override string ToString() => Name + (IsDefault ? "  (mặc định)" : "");
    // Xét FormFactor trước, sau đó mới xét tên thiết bị.
    // Trả: 0 = tai nghe, 1 = loa máy, 2 = loa USB, 4 = HDMI/DisplayPort.
    public int SuggestKind
    {
        get
        {
            if (IsHdmi || FormFactor == 0x09) return 4;        // DigitalAudioDisplayDevice
            // Because this check comes before the USB check, a USB headset returns 0, not 2.
            if (FormFactor == 0x03 || FormFactor == 0x05       // headphones / headset
                || Name.IndexOf("Headphone", StringComparison.OrdinalIgnoreCase) >= 0
                || Name.IndexOf("Tai nghe", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            if (!IsUsb) return 1;                              // loa máy để bàn / laptop
            return 2;                                          // loa USB
        }
    }
}
