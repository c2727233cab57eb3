/*
 * Checks the rules behind texts and parsing: language resolution and error-code mapping in Loc,
 * the stages of ApiText translation, support targets, latency texts from diagnostics, masked-link
 * matching, device titles, and private static parsers of SubscriptionViewModel reached through
 * reflection. Tests that change Loc.Instance.Language run as AvaloniaFact on the UI thread and set
 * English back at the end, because Loc.Instance is shared between tests.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Velberel.UI.Models;
using Velberel.UI.Services;
using Velberel.UI.ViewModels;
using Xunit;

namespace Velberel.Tests;

public class RuleTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Calls a non-public static method of SubscriptionViewModel by name and casts its result; a
    /// wrong name makes GetMethod return null, and the call then fails with a
    /// NullReferenceException.
    /// </summary>
    private static T Private<T>(string name, params object[] args) =>
        (T)typeof(SubscriptionViewModel).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    // UI texts in both languages, API texts and server names from the core's dictionaries.
    [AvaloniaFact]
    public async Task Texts_follow_the_language_and_the_core_dictionaries()
    {
        await using var rig = await Rig.StartAsync();
        var sub = rig.Main.Subscription;
        await sub.LoadInfoCommand.ExecuteAsync(null);
        await sub.LoadCountriesAsync();
        Assert.Equal("1 month", sub.Tariffs[0].Title);
        Assert.Equal("🇩🇪 Germany", sub.Countries[0].Title);
        Assert.Equal("Connect", Loc.Instance["connect.button"]);

        Loc.Instance.Language = "ru";
        // Titles already loaded change with the language, without reloading the tariffs.
        Assert.Equal("1 месяц", sub.Tariffs[0].Title);
        Assert.Equal("Германия", ServerNames.Localize("Германия"));
        Assert.Equal("Подключиться", Loc.Instance["connect.button"]);
        Loc.Instance.Language = "en";
    }

    [AvaloniaFact]   // the language changes on the UI thread, where the App's texts follow it
    public async Task Api_text_goes_through_its_stages_in_english_only()
    {
        await using var rig = await Rig.StartAsync();
        // The dictionary holds a pattern "(" that is not a valid regular expression; the asserts
        // below show the other stages still work with it loaded.
        ApiText.Load(Json("""
            {"api_text": {"en": {"Проверка": "Checking", "секунд": "seconds"},
                          "patterns": [{"pattern": "(\\d+) сек\\b", "en": "$1 s"}, {"pattern": "(", "en": "broken"}],
                          "tail_pattern": "^(.+?)( - .+)$"}}
            """));
        Loc.Instance.Language = "en";
        // Surrounding spaces are trimmed before an exact phrase is looked up.
        Assert.Equal("Checking", ApiText.Localize(" Проверка "));                  // exact phrase
        // The tail pattern splits off " - 42 сек…" and only the head is translated; the tail is
        // kept as it is, even though the seconds pattern would match it.
        Assert.Equal("Checking - 42 сек…", ApiText.Localize("Проверка - 42 сек…")); // known phrase + runtime tail
        Assert.Equal("ждите 5 seconds", ApiText.Localize("ждите 5 секунд"));       // phrase inside a sentence
        Assert.Equal("ждите 7 s", ApiText.Localize("ждите 7 сек"));                // pattern
        Assert.Equal("", ApiText.Localize(null));
        Loc.Instance.Language = "ru";
        // In Russian the input comes back unchanged, spaces included.
        Assert.Equal(" Проверка ", ApiText.Localize(" Проверка "));
        Loc.Instance.Language = "en";
    }

    [AvaloniaFact]   // the language changes on the UI thread, where the App's texts follow it
    public async Task Loc_resolves_languages_and_maps_error_codes()
    {
        await using var rig = await Rig.StartAsync();
        Assert.Equal("ru", Loc.Resolve("ru"));
        Assert.Equal("en", Loc.Resolve("en"));
        var before = System.Globalization.CultureInfo.CurrentUICulture;
        try
        {
            // "auto" follows the current UI culture: ru-RU gives ru, uk-UA falls back to en; the
            // culture is restored in finally so other tests are not affected.
            System.Globalization.CultureInfo.CurrentUICulture = new("ru-RU");
            Assert.Equal("ru", Loc.Resolve("auto"));
            Assert.Equal("ru", Loc.Resolve("RU"));
            System.Globalization.CultureInfo.CurrentUICulture = new("uk-UA");
            Assert.Equal("en", Loc.Resolve("auto"));
        }
        finally { System.Globalization.CultureInfo.CurrentUICulture = before; }

        Loc.Instance.Language = "en";
        // A missing key comes back as the key itself.
        Assert.Equal("no.such.key", Loc.Instance.T("no.such.key"));
        // A known error code is translated and the raw text is dropped; an unknown code keeps the
        // raw text.
        Assert.Equal("Subscription expired", Loc.Instance.Error("subscription.expired", "raw"));
        Assert.Equal("raw message", Loc.Instance.Error("http_500", "raw message"));
    }

    [Fact]
    public void Support_target_prefers_page_then_chat_then_mail()
    {
        Assert.Equal("https://s.example/help", new ProviderProfile { SupportUrl = "https://s.example/help", SupportTelegram = "@x" }.SupportTarget);
        // An empty SupportUrl is skipped, and a Telegram handle becomes a t.me link without the @.
        Assert.Equal("https://t.me/velberel_help", new ProviderProfile { SupportUrl = "", SupportTelegram = "@velberel_help", SupportEmail = "a@b.c" }.SupportTarget);
        Assert.Equal("mailto:a@b.c", new ProviderProfile { SupportEmail = "a@b.c" }.SupportTarget);
        Assert.Equal("", new ProviderProfile().SupportTarget);
    }

    [AvaloniaFact]   // the language changes on the UI thread, where the App's texts follow it
    public async Task Diag_verdicts_become_latency_texts()
    {
        await using var rig = await Rig.StartAsync();
        Loc.Instance.Language = "en";
        var item = new ServerItem(new Server { Title = "A" });
        // The timings are not in milliseconds: 58900000 shows as 58 ms, so the TLS value is
        // divided by a million and rounded down, and it wins over the TCP value.
        item.ApplyDiag(Json("""{"verdict":"ok","tcp_ms":45600000,"tls_ms":58900000}"""), Loc.Instance);
        Assert.Equal("58 ms", item.Latency);
        item.ApplyDiag(Json("""{"verdict":"unreachable"}"""), Loc.Instance);
        Assert.Equal("unreachable", item.Latency);
        item.ApplyDiag(Json("""{"verdict":"later"}"""), Loc.Instance);
        // An unknown verdict gives no latency text, while Verdict keeps the raw value.
        Assert.Equal("", item.Latency);
        Assert.Equal("later", item.Verdict);
    }

    [Fact]
    public void Masked_links_match_only_their_own_token()
    {
        SubscriptionViewModel.MeSubscription Me(string token) => new(null!, "id", "n", "", true, token, "VL", "vless", "active");
        // The masked link keeps the token's first and last four characters around "…":
        // abcd1234wxyz gives abcd…wxyz, which matches, while abce…wxyz does not.
        Assert.True(Me("abcd1234wxyz").MatchesMasked("https://api.velberel.example/api/v1/sub/abcd…wxyz"));
        Assert.False(Me("abcd1234wxyz").MatchesMasked("https://api.velberel.example/api/v1/sub/abce…wxyz"));
        // A seven-character token is too short to compare, so it never matches.
        Assert.False(Me("abcwxyz").MatchesMasked("abc…wxyz"));   // too short to compare
    }

    [Fact]
    public void Device_titles_drop_empty_parts_and_fall_back_to_the_hwid()
    {
        SubscriptionViewModel.DeviceRow Row(string hwid, string model, string os, string ver) => new(null!, hwid, model, os, ver, "", false);
        // Non-empty parts are joined with " · "; an operating system and its version are joined by
        // a space, as in "Windows 11".
        Assert.Equal("Pixel 7 · Android", Row("h", "Pixel 7", "Android", "").Title);
        Assert.Equal("Windows 11", Row("h", "", "Windows", "11").Title);
        // With no model or OS the title falls back to the hwid, cut to 8 characters; a shorter
        // hwid is shown whole.
        Assert.Equal("3f9c2a7e", Row("3f9c2a7e51d04b8e", "", "", "").Title);
        Assert.Equal("3f9c", Row("3f9c", "", "", "").Title);
    }

    [Fact]
    public void Prices_and_link_hosts_are_read_as_the_card_shows_them()
    {
        // price_kopecks wins and is divided by 100 (19900 gives 199); if it is not a number,
        // price_rub is used, then price, and 0 when none is present.
        Assert.Equal(199.0, Private<double>("PriceRub", Json("""{"price_kopecks":19900,"price_rub":5}""")));
        Assert.Equal(250.0, Private<double>("PriceRub", Json("""{"price_kopecks":"x","price_rub":250}""")));
        Assert.Equal(99.0, Private<double>("PriceRub", Json("""{"price":99}""")));
        Assert.Equal(0.0, Private<double>("PriceRub", Json("""{}""")));

        // The host drops a leading www, t.me shows as Telegram, and text that is not a URL is cut
        // to 40 characters.
        Assert.Equal("example.org", Private<string>("LinkHost", "https://www.example.org/a"));
        Assert.Equal("Telegram", Private<string>("LinkHost", "https://t.me/bot"));
        Assert.Equal(new string('x', 40), Private<string>("LinkHost", new string('x', 50)));
    }

    [Fact]
    public void Subscription_links_are_told_from_keys()
    {
        bool IsUrl(string text) => Private<bool>("IsSubscriptionUrl", text);
        // Leading invisible characters are ignored, the scheme is matched case-insensitively, and
        // a link wrapped after import/ or add/ counts.
        Assert.True(IsUrl("\uFEFF\u200Bhttps://api.velberel.example/api/v1/sub/x"));
        Assert.True(IsUrl("HIDDIFY://IMPORT/https://x.example/s"));
        Assert.True(IsUrl("velberel://add/http://127.0.0.1/s"));
        // Several lines are treated as a list of links, not one subscription link; a vless key and
        // an unknown scheme are not links either.
        Assert.False(IsUrl("https://x.example/a\nhttps://x.example/b"));   // a list of links
        Assert.False(IsUrl("vless://u@h:443#key"));
        Assert.False(IsUrl("unknown://add/https://x.example/s"));
    }
}
