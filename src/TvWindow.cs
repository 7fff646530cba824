/*
 * Hosts a WebView2 player on the first non-primary screen, borderless and maximized, or as a plain
 * 1280x720 window when there is only one screen. Open shows the window, hands the web control to
 * the main window's SetupPlayer, then returns focus to the main window. F11, and Escape while in
 * full screen, toggle full screen here; paging, F2–F5 and Ctrl+Up/Down keys go to the main window.
 * Closing is held back once, when the page is up, so its status JSON can be read into LastStatus first.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Text.Json;
using Microsoft.Web.WebView2.Wpf;

namespace VietKaraokePro;

/// <summary>
/// Cửa sổ chiếu ra màn hình lớn/TV. Mở sang màn phụ (toàn màn hình) khi có
/// >= 2 màn hình. Nếu chỉ có 1 màn hình thì vẫn chạy được ở chế độ cửa sổ thường.
/// </summary>
public sealed class TvWindow : Window
{
    public readonly WebView2 Web = new WebView2();
    private readonly MainWindow main;
    private bool full;
    public string LastStatus = "{}";
    /// <summary>
    /// Set once the status read has been tried, so the second Close call goes through instead of
    /// cancelling again.
    /// </summary>
    private bool gotStatus;

    public TvWindow(MainWindow m)
    {
        main = m;
        Title = "VIET KARAOKE PRO – Màn hình hát";
        Background = System.Windows.Media.Brushes.Black;
        Content = Web;
        Width = 1280; Height = 720;
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/icon.ico")); } catch { }

        PreviewKeyDown += (s, e) =>
        {
            // Escape only matters in full screen; in a normal window it falls through and is not
            // forwarded.
            if (e.Key == Key.F11 || (e.Key == Key.Escape && full)) { ToggleFull(); e.Handled = true; return; }
            // Phím điều khiển: chuyển lên cửa sổ chính xử lý
            if ((e.Key >= Key.PageUp && e.Key <= Key.PageDown) || (e.Key >= Key.F2 && e.Key <= Key.F5)
                || (Keyboard.Modifiers == ModifierKeys.Control && (e.Key == Key.Up || e.Key == Key.Down)))
            { main.OnTvKey(e.Key); e.Handled = true; }
        };
        Closing += async (s, e) =>
        {
            // Before the web core exists there is no status to read, and the window closes at once.
            if (!gotStatus && Web.CoreWebView2 != null)
            {
                // The status call is async, so this close is cancelled and Close is called again
                // once it finishes. If the script fails, LastStatus keeps its previous value, "{}"
                // by default.
                e.Cancel = true;
                try
                {
                    string r = await Web.CoreWebView2.ExecuteScriptAsync("vk.status()");
                    // ExecuteScriptAsync returns the script result JSON-encoded, so a string
                    // from vk.status() arrives quoted and is unwrapped here. A JSON null
                    // becomes "{}", and a non-string result throws into the catch.
                    LastStatus = JsonSerializer.Deserialize<string>(r) ?? "{}";
                }
                catch { }
                gotStatus = true;
                Close();
            }
        };
    }

    public async System.Threading.Tasks.Task Open()
    {
        // Sang màn phụ
        var screens = System.Windows.Forms.Screen.AllScreens;
        System.Windows.Forms.Screen? other = null;
        // Only the first non-primary screen in AllScreens is used, even with three or more
        // monitors.
        foreach (var sc in screens) if (!sc.Primary) { other = sc; break; }

        if (other != null)
        {
            // Pixel vật lý -> DIP WPF (trên máy DPI 125% hay 150% nếu không quy đổi thì
            // cửa sổ nằm lệch, không chịu hiện toàn màn). TvWindow hiện chưa biết HWND của
            // chính nó, nên quy đổi qua cửa sổ chính.
            var src = PresentationSource.FromVisual(main);
            double sx = 1, sy = 1;
            if (src?.CompositionTarget != null)
            {
                // Screen bounds are in physical pixels. At 150% DPI M11 is about 0.667, so a
                // screen starting at x=1920 gives Left = 1280 + 40 DIP. The 40 offset keeps the
                // window inside that screen before it is maximized.
                sx = src.CompositionTarget.TransformFromDevice.M11;  // px vật lý -> DIP
                sy = src.CompositionTarget.TransformFromDevice.M22;
            }
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = other.Bounds.Left * sx + 40;
            Top = other.Bounds.Top * sy + 40;
        }
        Show();
        // Maximizing only after Show lets the window maximize on the screen it was moved to.
        if (other != null) { WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; full = true; }
        await main.SetupPlayer(Web);
        main.Activate();
    }

    public void ToggleFull()
    {
        full = !full;
        // Going back to Normal before Maximized makes the maximize apply again with the borderless
        // style.
        if (full) { WindowStyle = WindowStyle.None; WindowState = WindowState.Normal; WindowState = WindowState.Maximized; }
        else { WindowStyle = WindowStyle.SingleBorderWindow; WindowState = WindowState.Normal; }
    }
}
