using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using QRCoder;
using Velberel.UI.Services;
using Velberel.UI.Views;
using Xunit;

namespace Velberel.Tests;

public class SubscriptionTests
{
    /// <summary>
    /// Config text with Interface and Peer sections; adding it as-is imports a local subscription
    /// of format awg.
    /// </summary>
    private const string Config = "[Interface]\nPrivateKey = aGVsbG8=\nAddress = 10.8.0.2/32\nJc = 4\n[Peer]\nPublicKey = d29ybGQ=\nEndpoint = 127.0.0.1:51820\nAllowedIPs = 0.0.0.0/0\n";

    /// <summary>
    /// Writes text as a QR code PNG under Rig.Home and returns its path. The GUID name keeps images
    /// from separate calls apart, and the code uses error correction M at six pixels per module.
    /// </summary>
    private static string QrPng(string text)
    {
        var path = Path.Combine(Rig.Home, Guid.NewGuid().ToString("N") + ".png");
        using var gen = new QRCodeGenerator();
        File.WriteAllBytes(path, new PngByteQRCode(gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M)).GetGraphic(6));
        return path;
    }

    // A link behind an app's deep-link prefix, fetched from its provider; then one pasted.
    [AvaloniaFact]
    public async Task Links_are_added_typed_or_pasted()
    {
        // The profile-title header carries the UTF-8 name base64-encoded after a base64: prefix.
        // subscription-userinfo gives upload 1024 and download 2048 bytes, shown on the traffic
        // line as 1 KB and 2 KB.
        using var provider = new SubscriptionHost("vless://u1@127.0.0.1:9?type=ws#One\n",
            new() { ["profile-title"] = "base64:" + Convert.ToBase64String("Мой VPN"u8.ToArray()), ["subscription-userinfo"] = "upload=1024; download=2048; total=0; expire=4102444800" });
        await using var rig = await Rig.StartAsync(new { allow_foreign_subs = true });
        var sub = rig.Main.Subscription;
        // The deep-link prefix is stripped and the provider URL behind it is fetched; a successful
        // add clears the input.
        sub.NewUrl = "happ://add/" + provider.Url;
        await sub.AddCommand.ExecuteAsync(null);
        Assert.Equal("", sub.NewUrl);
        Assert.Equal("Мой VPN", rig.Main.ActiveSubscription!.DisplayName);
        Assert.Equal("↑ 1 KB  ↓ 2 KB", sub.TrafficText);

        var window = rig.Desktop();
        // The leading space and trailing newline must be trimmed for the paste to be read as an
        // account link. That link becomes the second subscription and the active one.
        await TopLevel.GetTopLevel(window)!.Clipboard!.SetTextAsync(" https://api.velberel.example/api/v1/sub/k7Qm2xVb9TnR4wLp\n");
        await sub.PasteFromClipboardCommand.ExecuteAsync(null);
        Assert.Equal("", sub.Message);
        Assert.Equal(2, rig.Main.Subscriptions.Count);
        Assert.True(rig.Main.ActiveSubscription!.Ours);
    }

    [AvaloniaFact]
    public async Task A_failed_add_keeps_the_input_and_tells_why()
    {
        await using var rig = await Rig.StartAsync();
        var sub = rig.Main.Subscription;
        sub.NewUrl = "https://127.0.0.1:1/sub";   // not ours, and foreign subscriptions are locked
        await sub.AddCommand.ExecuteAsync(null);
        Assert.Equal("https://127.0.0.1:1/sub", sub.NewUrl);
        Assert.StartsWith("This subscription belongs to another service", sub.Message);
        // The failure reaches both the add panel and the toast, and the typed URL stays in the
        // box.
        Assert.Equal(sub.Message, rig.Main.ToastText);

        sub.NewUrl = "vless://nothing here";
        await sub.AddCommand.ExecuteAsync(null);   // not a link: imported as keys, and none is readable
        Assert.Equal("This does not look like an AmneziaWG config or a list of links", sub.Message);
    }

    // The camera window reads a QR code and the link is added; a config is imported.
    [AvaloniaFact]
    public async Task Camera_scan_adds_the_link_and_a_config_is_imported()
    {
        await using var rig = await Rig.StartAsync();
        var window = rig.Desktop();
        Environment.SetEnvironmentVariable("VELBEREL_CAMERA_IMAGE", QrPng("https://api.velberel.example/api/v1/sub/Zp4nW8cYe2Hs6uJd"));
        try
        {
            var sub = rig.Main.Subscription;
            sub.ShowAddPanel = true;
            await Rig.Until(() => sub.HasCamera);
            // The scan is not awaited directly: Until pumps the UI dispatcher while it runs, with
            // a 20-second limit instead of the usual 15.
            var scan = sub.ScanQrCameraCommand.ExecuteAsync(null);
            await Rig.Until(() => scan.IsCompleted, 20000);
            Assert.Equal("", sub.Message);
            Assert.Equal("1 месяц · AWG", rig.Main.ActiveSubscription!.DisplayName);
        }
        finally { Environment.SetEnvironmentVariable("VELBEREL_CAMERA_IMAGE", null); }

        await rig.Main.Subscription.AddAsync(Config);
        Assert.True(rig.Main.ActiveSubscription!.Local);
        Assert.Equal("awg", rig.Main.ActiveSubscription.Format);
        Assert.StartsWith("Imported from a file", rig.Main.Subscription.StatusText);
    }

    [AvaloniaFact]
    public async Task Camera_window_without_a_camera_says_so()
    {
        await using var rig = await Rig.StartAsync();
        // With the variable cleared the window finds no camera and shows the camera.none text.
        Environment.SetEnvironmentVariable("VELBEREL_CAMERA_IMAGE", null);
        var dialog = new CameraQrWindow();
        dialog.Show();
        var status = dialog.FindControl<TextBlock>("StatusText")!;
        await Rig.Until(() => status.Text == Loc.Instance.T("camera.none"));
        dialog.Close();
    }

    [Fact]
    public void Qr_images_are_read_from_files_and_a_blank_one_gives_nothing()
    {
        // A plain Fact runs without the headless App, so the folder QrPng writes into is made
        // here.
        Directory.CreateDirectory(Rig.Home);
        Assert.Equal("velberel://add/https://x.example/s", QrScanner.ScanFile(QrPng("velberel://add/https://x.example/s")));
        // A 64×64 BGRA buffer of zeros (16384 bytes) holds no code, so decoding returns null.
        Assert.Null(QrScanner.DecodeBgra32(new byte[64 * 64 * 4], 64, 64));
    }

    // Rows pick and remove; the info card; the QR of the active subscription.
    [AvaloniaFact]
    public async Task Rows_pick_and_remove_and_the_card_shows_the_active_one()
    {
        await using var rig = await Rig.StartAsync();
        var sub = rig.Main.Subscription;
        await rig.AddOursAsync();
        await rig.AddOursAsync("Zp4nW8cYe2Hs6uJd");
        Assert.Equal(2, sub.Rows.Count);
        // The second account added is the active one, so its row carries the dot.
        Assert.Equal("●", sub.Rows[1].Dot);

        await sub.Rows[0].PickCommand.ExecuteAsync(null);
        Assert.Equal("1 месяц · VL", rig.Main.ActiveSubscription!.DisplayName);
        Assert.Equal("●", sub.Rows[0].Dot);
        Assert.Equal("active", sub.StatusText);
        // The pattern accepts either 18 or 19 days left after the date.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \(Days left: 1[89]\)$", sub.ExpiresText);
        Assert.Equal("Where the buttons lead:\nOpen account page → velberel.example\nSupport → velberel.example\nOpen Telegram bot → Telegram", sub.LinksHint);

        await sub.ShowQrCommand.ExecuteAsync(null);
        Assert.NotNull(sub.Qr);

        await sub.RemoveCommand.ExecuteAsync(null);   // the card's Remove: the next active one's card loads
        Assert.Equal("1 месяц · AWG", rig.Main.ActiveSubscription!.DisplayName);
        Assert.Equal("active", sub.StatusText);
        Assert.Single(rig.Main.Subscriptions);

        await sub.Rows[0].RemoveCommand.ExecuteAsync(null);
        Assert.Empty(sub.Rows);
        // With no subscriptions left, the add panel opens again.
        Assert.True(sub.ShowAddPanel);
    }
}
