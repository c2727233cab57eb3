using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace Velberel.StandIn;

/// <summary>An error answered to the app: it shows Loc's text for "err." + Code, or Message.</summary>
public sealed class CoreError(string code, string message = "") : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>A subscription the backend sells, kept by its token.</summary>
public sealed class BackendSub
{
    public string Id = "", Token = "", Name = "", TariffCode = "", Protocol = "vless", Country = "", Owner = "";
    public DateTimeOffset Expires;
    public bool AutoRenew;
    public int DevicesLimit;
    public List<JsonObject> Devices = new();
}

/// <summary>A subscription added to this device.</summary>
public sealed class Sub
{
    public string Id = "", Name = "", Url = "", SubTitle = "", Format = "vless";
    public bool Local, Temp;
    public BackendSub? Backend;
    public List<Server> Servers = new();
    public JsonObject? Meta;
    public DateTimeOffset? Expires;
}

/// <summary>Something to pay: a renewal, a purchase (by e-mail or account) or a balance top-up.</summary>
public sealed class Order
{
    public string Id = "", Kind = "", TariffCode = "", Protocol = "vless", Country = "", TargetToken = "", NewToken = "";
    public long AmountKopecks;
    public bool Paid, Cancelled;
}

/// <summary>
/// The state and the answers of the stand-in core: subscriptions, settings, the (pretend) tunnel,
/// and a backend read from backend.json. It reaches loopback addresses only.
/// </summary>
public sealed class CoreService
{
    private readonly object _gate = new();
    private readonly JsonObject _backendData;
    private readonly string _dataDir;
    private readonly List<BackendSub> _tokens = new();
    private readonly List<Sub> _subs = new();
    private readonly Dictionary<string, Order> _orders = new();
    private readonly HashSet<string> _deleteRequests = new();
    private readonly List<string> _log = new();
    private readonly List<Action<string>> _listeners = new();
    private readonly string _thisHwid;
    private JsonObject _settings;
    private string _activeId = "", _vpnState = "disconnected", _pendingCheckout = "", _linkCode = "";
    private bool _linked, _trialUsed;
    private long _balanceKopecks;
    private int _sessions, _nextId;

    public CoreService(string backendPath, string dataDir)
    {
        _backendData = JsonNode.Parse(File.ReadAllText(backendPath))!.AsObject();
        _dataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        _thisHwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16].ToLowerInvariant();
        foreach (var t in _backendData["subscriptions"]!.AsArray())
        {
            var b = NewToken(t!["token"]!.GetValue<string>(), t["name"]!.GetValue<string>(), t["tariff_code"]!.GetValue<string>(),
                t["protocol"]!.GetValue<string>(), t["country"]!.GetValue<string>(), t["days_left"]!.GetValue<int>(), t["owner"]!.GetValue<string>());
            b.AutoRenew = t["auto_renew"]!.GetValue<bool>();
            b.DevicesLimit = t["devices_limit"]!.GetValue<int>();
            b.Devices = t["devices"]!.AsArray().Select(d => d!.DeepClone().AsObject()).ToList();
        }
        var account = _backendData["account"]!;
        _balanceKopecks = account["balance_rub"]!.GetValue<long>() * 100;
        _sessions = account["sessions"]!.GetValue<int>();
        _settings = new JsonObject
        {
            ["routing"] = new JsonObject
            {
                ["simple"] = false, ["ru_split"] = true, ["ad_block"] = true, ["block_ipv6"] = true,
                ["bypass_apps"] = new JsonArray(), ["custom_dns"] = "",
            },
            ["mode"] = "tun", ["kill_switch"] = true, ["auto_start"] = false, ["auto_connect"] = false,
            ["minimize_to_tray"] = true, ["notifications"] = true, ["hide_info_banners"] = false,
            ["show_diagnostics"] = false, ["allow_foreign_subs"] = false, ["hysteria2"] = false,
            ["language"] = "auto", ["theme"] = "dark", ["font_size"] = "small",
        };
    }

    /// <summary>Base address of the pages a tester pays and confirms on (set by the HTTP host).</summary>
    public string PagesBase { get; set; } = "http://127.0.0.1";

    // ---- events ----
    public void Subscribe(Action<string> sink) { lock (_listeners) _listeners.Add(sink); }
    public void Unsubscribe(Action<string> sink) { lock (_listeners) _listeners.Remove(sink); }

    public void Push(string name, JsonObject payload)
    {
        Log($"event {name} {payload.ToJsonString()}");
        var line = new JsonObject { ["event"] = name, ["payload"] = payload }.ToJsonString();
        Action<string>[] sinks;
        lock (_listeners) sinks = _listeners.ToArray();
        foreach (var s in sinks) s(line);
    }

    private void Log(string text)
    {
        lock (_log)
        {
            _log.Add($"{DateTimeOffset.Now:HH:mm:ss} {text}");
            if (_log.Count > 500) _log.RemoveAt(0);
        }
    }

    /// <summary>One request line in, one reply line out.</summary>
    public async Task<string> HandleLineAsync(string line)
    {
        JsonNode? id = null;
        try
        {
            var req = JsonNode.Parse(line)!.AsObject();
            id = req["id"]?.DeepClone();
            var method = req["method"]?.GetValue<string>() ?? "";
            var p = req["params"] as JsonObject ?? new JsonObject();
            Log($"call {method}");
            var result = await DispatchAsync(method, p);
            return new JsonObject { ["id"] = id, ["result"] = result }.ToJsonString();
        }
        catch (CoreError e)
        {
            Log($"error {e.Code} {e.Message}");
            return new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } }.ToJsonString();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            return new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = "bad_request", ["message"] = e.Message } }.ToJsonString();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file in the data folder could not be written (an installer, the routing files): the call fails.
            Log($"error io {e.Message}");
            return new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = "io", ["message"] = e.Message } }.ToJsonString();
        }
    }

    private async Task<JsonNode?> DispatchAsync(string method, JsonObject p)
    {
        switch (method)
        {
            case "subscription.add": return await AddAsync(S(p, "url"), S(p, "name"));
            case "subscription.refresh": return await RefreshAsync(S(p, "id"));
            case "diag.run": return await DiagAsync(S(p, "subscription_id"));
            case "update.download": return await DownloadUpdateAsync();
        }
        lock (_gate) return Dispatch(method, p);
    }

    private JsonNode? Dispatch(string method, JsonObject p) => method switch
    {
        "core.version" => new JsonObject { ["version"] = _backendData["core_version"]!.DeepClone() },
        "subscription.list" => new JsonObject { ["subscriptions"] = new JsonArray(_subs.Select(s => (JsonNode)View(s)).ToArray()), ["activeId"] = _activeId },
        "subscription.import" => Import(S(p, "text"), S(p, "name")),
        "subscription.remove" => Remove(S(p, "id")),
        "subscription.select" => Select(S(p, "id")),
        "subscription.rename" => Rename(S(p, "id"), S(p, "name")),
        "subscription.sync_names" => SyncNames(),
        "subscription.apply_short_id" => ApplyShortId(S(p, "short_id")),
        "subscription.reconcile" => new JsonObject { ["updated"] = _subs.Count(s => s.Backend?.Owner == "account") },
        "subscription.switch_protocol" => SwitchProtocol(S(p, "subscription_id"), S(p, "target"), S(p, "location_code")),
        "vpn.connect" => Connect(S(p, "subscriptionId"), S(p, "serverId")),
        "vpn.disconnect" => Disconnect(),
        "vpn.status" => new JsonObject { ["state"] = _vpnState },
        "settings.get" => _settings.DeepClone(),
        "settings.set" => SetSettings(p),
        "info.get" => Info(S(p, "subscriptionId"), S(p, "promo")),
        "status.public" => new JsonObject { ["ok"] = true, ["maintenance"] = false },
        "renew.start" => RenewStart(S(p, "subscriptionId"), S(p, "tariff"), S(p, "promo")),
        "renew.status" => new JsonObject { ["paid"] = OrderById(S(p, "paymentId")).Paid },
        "checkout.offer" => Offer(S(p, "promo")),
        "checkout.start" => CheckoutStart(S(p, "tariff"), S(p, "email"), S(p, "promo")),
        "checkout.status" => CheckoutStatus(S(p, "orderId")),
        "checkout.pending" => new JsonObject { ["pending"] = _orders.TryGetValue(_pendingCheckout, out var o) && !o.Paid && !o.Cancelled },
        "checkout.cancel" => CheckoutCancel(),
        "me.checkout" => MeCheckout(S(p, "tariff"), S(p, "promo"), S(p, "protocol"), S(p, "location_code")),
        "tempkey.get" => TempKey(),
        "trial.start" => Trial(),
        "qr.get" => Qr(S(p, "id")),
        "logs.tail" => LogsTail(),
        "link.start" => LinkStart(),
        "link.status" => new JsonObject { ["linked"] = _linked },
        "me.get" => Me(),
        "me.autorenew" => AutoRenew(S(p, "subscriptionId"), p["enabled"]?.GetValue<bool>() ?? false),
        "me.logout" => Logout(all: false),
        "me.logout_all" => Logout(all: true),
        "me.topup" => Topup(S(p, "provider"), p["amountRub"]?.GetValue<int>() ?? 0),
        "me.pay" => PayFromBalance(p),
        "me.claim" => Claim(S(p, "subscription_id")),
        "me.switch_awg" => SwitchAwg(S(p, "backend_subscription_id"), S(p, "location_code")),
        "locations.get" => new JsonObject { ["locations"] = new JsonArray(Locations().Select(l => (JsonNode)new JsonObject { ["code"] = l["code"]!.DeepClone(), ["flag"] = l["flag"]!.DeepClone(), ["name"] = l["name"]!.DeepClone() }).ToArray()) },
        "devices.list" => Devices(S(p, "subscription_id")),
        "devices.unbind" => Unbind(S(p, "subscription_id"), S(p, "hwid")),
        "account.delete_request" => new JsonObject { ["duplicate"] = !_deleteRequests.Add(SubById(S(p, "subscription_id")).Id) },
        "feedback.topics" => new JsonObject { ["topics"] = _backendData["feedback_topics"]!.DeepClone() },
        "feedback.send" => new JsonObject { ["ok"] = true },
        "geo.ensure" => GeoEnsure(),
        "geo.status" => GeoStatus(),
        "geo.refresh" => GeoRefresh(),
        "update.check" => UpdateCheck(),
        "i18n.dict" => _backendData["i18n"]!.DeepClone(),
        // Control calls for a test or a tester (also on the pay and link pages).
        "standin.pay" => MarkPaid(S(p, "id")),
        "standin.link" => AnswerLink(S(p, "answer")),
        "standin.push" => PushControl(S(p, "event"), p["payload"] as JsonObject),
        _ => throw new CoreError("bad_request", "unknown method " + method),
    };

    private static string S(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private string NextId(string prefix) => prefix + Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);

    // ---- backend ----
    private BackendSub NewToken(string token, string name, string tariff, string protocol, string country, int days, string owner)
    {
        var b = new BackendSub
        {
            Id = "bs_" + token[..6].ToLowerInvariant(), Token = token, Name = name, TariffCode = tariff, Protocol = protocol,
            Country = country, Owner = owner, Expires = DateTimeOffset.UtcNow.AddDays(days), DevicesLimit = 3,
        };
        _tokens.Add(b);
        return b;
    }

    private BackendSub IssueToken(string tariff, string protocol, string country, string owner)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)).Replace('+', 'x').Replace('/', 'y');
        var t = Tariff(tariff);
        var name = t["title"]!.GetValue<string>() + (protocol == "awg" ? " · AWG" : " · VL");
        return NewToken(token, name, tariff, protocol, protocol == "awg" ? country : "", t["days"]!.GetValue<int>(), owner);
    }

    private IEnumerable<JsonNode> Locations() => _backendData["locations"]!.AsArray()!;

    private JsonNode Tariff(string code) =>
        _backendData["tariffs"]!.AsArray().FirstOrDefault(t => t!["tariff_code"]!.GetValue<string>() == code)
        ?? throw new CoreError("bad_request", "unknown tariff " + code);

    private string Site => _backendData["site"]!.GetValue<string>();
    private static string SubUrl(string token) => "https://api.velberel.example/api/v1/sub/" + token;
    private static string Mask(string token) => token.Length >= 8 ? token[..4] + "…" + token[^4..] : token;

    /// <summary>Discount of a promo code; an unknown one gives 0 and a message, an e-mail an error.</summary>
    private (int Percent, string Message) Promo(string promo)
    {
        promo = promo.Trim();
        if (promo == "") return (0, "");
        if (promo.Contains('@')) throw new CoreError("promo.looks_like_email");
        return _backendData["promos"]![promo.ToUpperInvariant()] is { } v ? (v.GetValue<int>(), "") : (0, "Промокод не найден");
    }

    private JsonArray Options(int discount) => new(_backendData["tariffs"]!.AsArray().Select(t => (JsonNode)new JsonObject
    {
        ["tariff_code"] = t!["tariff_code"]!.DeepClone(),
        ["title"] = t["title"]!.DeepClone(),
        ["price_kopecks"] = t["price_kopecks"]!.GetValue<long>() * (100 - discount) / 100,
    }).ToArray());

    private long Price(string tariff, string promo) => Tariff(tariff)["price_kopecks"]!.GetValue<long>() * (100 - Promo(promo).Percent) / 100;

    private Order NewOrder(string kind, long amount)
    {
        var o = new Order { Id = NextId("ord"), Kind = kind, AmountKopecks = amount };
        _orders[o.Id] = o;
        return o;
    }

    private Order OrderById(string id) => _orders.TryGetValue(id, out var o) ? o : throw new CoreError("http_404", "no order " + id);

    private JsonObject PayLink(Order o, string idKey) => new() { [idKey] = o.Id, ["checkout_url"] = $"{PagesBase}/pay/{o.Id}" };

    /// <summary>Marks an order paid and carries it out (the tester's pay page and the control call).</summary>
    private JsonObject MarkPaid(string id)
    {
        var o = OrderById(id);
        if (o.Paid || o.Cancelled) return new JsonObject { ["paid"] = o.Paid };
        o.Paid = true;
        var days = o.TariffCode == "" ? 0 : Tariff(o.TariffCode)["days"]!.GetValue<int>();
        switch (o.Kind)
        {
            case "renew":
                var b = _tokens.First(t => t.Token == o.TargetToken);
                b.Expires = (b.Expires > DateTimeOffset.UtcNow ? b.Expires : DateTimeOffset.UtcNow).AddDays(days);
                break;
            case "checkout":
                o.NewToken = IssueToken(o.TariffCode, o.Protocol, o.Country, "").Token;
                break;
            case "me_checkout":
                o.NewToken = IssueToken(o.TariffCode, o.Protocol, o.Country, "account").Token;
                break;
            case "topup":
                _balanceKopecks += o.AmountKopecks;
                break;
        }
        Log($"order {o.Id} paid");
        return new JsonObject { ["paid"] = true };
    }

    // ---- subscriptions ----
    private Sub SubById(string id) => _subs.FirstOrDefault(s => s.Id == id) ?? throw new CoreError("http_404", "no subscription " + id);

    private static bool Expired(Sub s) => (s.Backend?.Expires ?? s.Expires) is { } e && e < DateTimeOffset.UtcNow;

    private List<Server> ServersOf(Sub s)
    {
        if (s.Backend is not { } b) return s.Servers;
        var locations = Locations().Where(l => b.Protocol != "awg" || l!["code"]!.GetValue<string>() == b.Country).ToList();
        return locations.Select((l, i) =>
        {
            var host = l!["host"]!.GetValue<string>();
            var server = new Server
            {
                Id = $"{b.Id}-{l["code"]}", Title = $"{l["flag"]} {l["name"]}", Host = host,
                Port = b.Protocol == "awg" ? 51820 : 443, Kind = b.Protocol == "awg" ? "awg" : "direct",
                Badge = b.Protocol == "awg" ? "AmneziaWG" : "", Country = l["name"]!.GetValue<string>(), CountryCode = l["code"]!.GetValue<string>(),
            };
            server.Params.Add(("Protocol", b.Protocol == "awg" ? "AmneziaWG" : "VLESS"));
            server.Params.Add(("Address", host));
            server.Params.Add(("Port", server.Port.ToString(CultureInfo.InvariantCulture)));
            server.Params.Add((b.Protocol == "awg" ? "PublicKey" : "UUID", Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(b.Token + i)))[..32]));
            return server;
        }).ToList();
    }

    private JsonObject View(Sub s)
    {
        var b = s.Backend;
        JsonObject? meta = s.Meta?.DeepClone().AsObject();
        if (b != null)
            meta = new JsonObject
            {
                ["userinfo"] = new JsonObject { ["upload"] = 0, ["download"] = 0, ["total"] = 0, ["expire"] = b.Expires.ToString("O") },
                ["web_page_url"] = $"{Site}/cabinet/{b.Token}",
                ["support_url"] = $"{Site}/support",
            };
        return new JsonObject
        {
            ["id"] = s.Id,
            ["name"] = s.Name,
            ["subTitle"] = s.SubTitle,
            ["format"] = b?.Protocol ?? s.Format,
            ["local"] = s.Local,
            ["ours"] = b != null,
            ["temp"] = s.Temp,
            ["isExpired"] = Expired(s),
            ["maskedUrl"] = b != null ? SubUrl(Mask(b.Token)) : s.Url,
            ["servers"] = new JsonArray(ServersOf(s).Select(x => (JsonNode)x.ToJson()).ToArray()),
            ["meta"] = meta,
        };
    }

    private Sub AddSub(Sub s)
    {
        s.Id = NextId("sub");
        _subs.Add(s);
        _activeId = s.Id;
        return s;
    }

    /// <summary>Text after an app's deep-link prefix such as "happ://add/".</summary>
    private static string StripDeepLink(string url)
    {
        var m = System.Text.RegularExpressions.Regex.Match(url.Trim(), @"^[a-z0-9]+://(add|import)/(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[2].Value : url.Trim();
    }

    private static bool IsLoopback(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));

    private BackendSub? TokenOf(Uri uri)
    {
        var m = System.Text.RegularExpressions.Regex.Match(uri.AbsolutePath, @"/api/v1/sub/([A-Za-z0-9_-]+)$");
        return m.Success ? _tokens.FirstOrDefault(t => t.Token == m.Groups[1].Value) : null;
    }

    private async Task<JsonNode> AddAsync(string rawUrl, string name)
    {
        var url = StripDeepLink(rawUrl);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new CoreError("subscription.bad_url");
        lock (_gate)
        {
            if (_subs.Any(s => s.Url == url)) throw new CoreError("subscription.exists");
            if (TokenOf(uri) is { } b)
            {
                if (_subs.Any(s => s.Backend == b)) throw new CoreError("subscription.exists");
                return View(AddSub(new Sub { Name = string.IsNullOrEmpty(name) ? b.Name : name, Url = SubUrl(b.Token), SubTitle = "velberel.example", Backend = b }));
            }
            if (!_settings["allow_foreign_subs"]!.GetValue<bool>()) throw new CoreError("subscription.foreign");
        }
        var sub = await FetchAsync(uri);
        sub.Url = url;
        if (!string.IsNullOrEmpty(name)) sub.Name = name;
        lock (_gate) return View(AddSub(sub));
    }

    /// <summary>Downloads a subscription body; anything but a loopback address is reported unreachable unasked.</summary>
    private async Task<Sub> FetchAsync(Uri uri)
    {
        if (!IsLoopback(uri.Host)) throw new CoreError("network.timeout", $"{uri.Host}: the stand-in core reaches loopback addresses only");
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { Timeout = TimeSpan.FromSeconds(10) };
        HttpResponseMessage resp;
        try { resp = await http.GetAsync(uri); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { throw new CoreError("network.timeout", e.Message); }
        using (resp)
        {
            if (resp.StatusCode == HttpStatusCode.NotFound) throw new CoreError("subscription.not_found");
            if (!resp.IsSuccessStatusCode) throw new CoreError("http_" + (int)resp.StatusCode, resp.ReasonPhrase ?? "");
            var servers = ShareLinks.ParseBody(await resp.Content.ReadAsStringAsync());
            if (servers.Count == 0) throw new CoreError("subscription.empty");
            string? Header(string n) => resp.Headers.TryGetValues(n, out var v) ? v.FirstOrDefault() : null;
            var title = Header("profile-title") ?? "";
            if (title.StartsWith("base64:")) title = Encoding.UTF8.GetString(Convert.FromBase64String(title[7..]));
            var meta = new JsonObject { ["web_page_url"] = Header("profile-web-page-url"), ["support_url"] = Header("support-url") };
            DateTimeOffset? expires = null;
            if (Header("subscription-userinfo") is { } info)
            {
                var parts = info.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Split('=')).Where(x => x.Length == 2).ToDictionary(x => x[0], x => long.TryParse(x[1], out var n) ? n : 0);
                var userinfo = new JsonObject();
                foreach (var key in new[] { "upload", "download", "total" }) userinfo[key] = parts.GetValueOrDefault(key);
                if (parts.GetValueOrDefault("expire") is > 0 and var exp)
                {
                    expires = DateTimeOffset.FromUnixTimeSeconds(exp);
                    userinfo["expire"] = expires.Value.ToString("O");
                }
                meta["userinfo"] = userinfo;
            }
            return new Sub
            {
                Name = title.Length > 0 ? title : uri.Host, SubTitle = uri.Host, Servers = servers, Meta = meta, Expires = expires,
                Format = servers.All(s => s.Kind == "awg") ? "awg" : "vless",
            };
        }
    }

    private async Task<JsonNode> RefreshAsync(string id)
    {
        Sub sub;
        lock (_gate) sub = SubById(id);
        if (sub.Backend != null || sub.Local || sub.Temp) { lock (_gate) return View(sub); }
        var fresh = await FetchAsync(new Uri(sub.Url));
        lock (_gate)
        {
            sub.Servers = fresh.Servers;
            sub.Meta = fresh.Meta;
            sub.Expires = fresh.Expires;
            return View(sub);
        }
    }

    private JsonNode Import(string text, string name)
    {
        text = text.Trim();
        if (text == "") throw new CoreError("subscription.import.empty");
        var servers = ShareLinks.IsConfig(text)
            ? (ShareLinks.ParseConfig(text, name) is { } s ? [s] : new List<Server>())
            : ShareLinks.ParseBody(text);
        if (servers.Count == 0) throw new CoreError("subscription.import.unrecognized");
        var awg = servers.All(x => x.Kind == "awg");
        return View(AddSub(new Sub
        {
            Name = name != "" ? name : awg ? "AmneziaWG" : servers[0].Title, Local = true, Servers = servers,
            Format = awg ? "awg" : "vless", SubTitle = awg ? "AmneziaWG" : $"{servers.Count} × VLESS",
        }));
    }

    private JsonNode? Remove(string id)
    {
        var s = SubById(id);
        _subs.Remove(s);
        if (_activeId == id) _activeId = _subs.FirstOrDefault()?.Id ?? "";
        return null;
    }

    private JsonNode? Select(string id)
    {
        _activeId = SubById(id).Id;
        return null;
    }

    private JsonNode? Rename(string id, string name)
    {
        SubById(id).Name = name;
        return null;
    }

    /// <summary>Account subscriptions take the account's names.</summary>
    private JsonNode SyncNames()
    {
        var n = 0;
        if (_linked)
            foreach (var s in _subs.Where(s => s.Backend is { Owner: "account" })) { s.Name = s.Backend!.Name; n++; }
        return new JsonObject { ["renamed"] = n };
    }

    private JsonNode ApplyShortId(string shortId)
    {
        if (shortId == "") throw new CoreError("bad_request", "short_id");
        _linked = true;
        return new JsonObject { ["linked"] = true };
    }

    private JsonNode SwitchProtocol(string id, string target, string location)
    {
        var s = SubById(id);
        var b = s.Backend ?? throw new CoreError("subscription.switch.not_linked");
        if (Expired(s)) throw new CoreError("subscription.switch.expired");
        if (b.Protocol == target) throw new CoreError("subscription.switch.already");
        if (target == "awg" && !Locations().Any(l => l!["code"]!.GetValue<string>() == location))
            throw new CoreError("subscription.switch.params");
        b.Protocol = target;
        b.Country = target == "awg" ? location : "";
        return new JsonObject { ["changed"] = true, ["servers"] = ServersOf(s).Count };
    }

    private JsonNode SwitchAwg(string backendId, string location)
    {
        var b = _tokens.FirstOrDefault(t => t.Id == backendId && t.Owner == "account") ?? throw new CoreError("subscription.token.unknown");
        if (b.Protocol != "awg" || !Locations().Any(l => l!["code"]!.GetValue<string>() == location))
            throw new CoreError("awg.switch.params");
        b.Country = location;
        return new JsonObject { ["ok"] = true };
    }

    // ---- tunnel ----
    private JsonNode Connect(string subId, string serverId)
    {
        var s = subId != "" ? SubById(subId) : _subs.FirstOrDefault(x => x.Id == _activeId) ?? throw new CoreError("subscription.not_found");
        if (Expired(s)) throw new CoreError("subscription.expired");
        var servers = ServersOf(s);
        if (servers.Count == 0) throw new CoreError("subscription.empty");
        if (serverId != "" && servers.All(x => x.Id != serverId)) throw new CoreError("bad_request", "no server " + serverId);
        _activeId = s.Id;
        SetState("connecting");
        _ = Task.Delay(300).ContinueWith(_ => { lock (_gate) if (_vpnState == "connecting") SetState("connected"); });
        return new JsonObject { ["state"] = _vpnState };
    }

    private JsonNode Disconnect()
    {
        SetState("disconnecting");
        _ = Task.Delay(100).ContinueWith(_ => { lock (_gate) if (_vpnState == "disconnecting") SetState("disconnected"); });
        return new JsonObject { ["state"] = _vpnState };
    }

    private void SetState(string state)
    {
        _vpnState = state;
        Push("vpn.state", new JsonObject { ["state"] = state });
    }

    private JsonNode SetSettings(JsonObject patch)
    {
        Merge(_settings, patch);
        return _settings.DeepClone();
    }

    private static void Merge(JsonObject into, JsonObject patch)
    {
        foreach (var (key, value) in patch)
        {
            if (value is JsonObject o && into[key] is JsonObject target) Merge(target, o);
            else into[key] = value?.DeepClone();
        }
    }

    // ---- info, renewal, purchase ----
    private JsonNode Info(string subId, string promo)
    {
        var s = SubById(subId);
        var b = s.Backend ?? throw new CoreError("http_404", "not a Velberel subscription");
        var (discount, message) = Promo(promo);
        return new JsonObject
        {
            ["status"] = Expired(s) ? "expired" : "active",
            ["days_left"] = Math.Max(0, (int)Math.Floor((b.Expires - DateTimeOffset.UtcNow).TotalDays)),
            ["expires_at"] = b.Expires.ToString("O"),
            ["devices"] = new JsonObject { ["used"] = b.Devices.Count },
            ["traffic"] = new JsonObject { ["upload"] = 0, ["download"] = 0 },
            ["subscription_url"] = $"{Site}/cabinet/{b.Token}",
            ["support_url"] = $"{Site}/support",
            ["bot_url"] = _backendData["bot"]!.DeepClone(),
            ["referral"] = new JsonObject { ["available"] = _linked, ["link"] = $"{_backendData["bot"]}?start=ref_{_backendData["account"]!["username"]}" },
            ["claim"] = new JsonObject { ["available"] = b.Owner == "", ["url"] = $"{Site}/claim/{b.Token}" },
            ["renew"] = new JsonObject
            {
                ["available"] = true,
                ["options"] = Options(discount),
                ["providers"] = _backendData["providers"]!.DeepClone(),
                ["discount_percent"] = discount,
                ["discount_source"] = discount > 0 ? "promo" : "",
                ["promo_message"] = message,
            },
        };
    }

    private JsonNode Offer(string promo)
    {
        var (discount, message) = Promo(promo);
        return new JsonObject
        {
            ["options"] = Options(discount),
            ["providers"] = _backendData["providers"]!.DeepClone(),
            ["discount_percent"] = discount,
            ["promo_message"] = message,
        };
    }

    private JsonNode RenewStart(string subId, string tariff, string promo)
    {
        var b = SubById(subId).Backend ?? throw new CoreError("http_404", "not a Velberel subscription");
        var o = NewOrder("renew", Price(tariff, promo));
        o.TariffCode = tariff;
        o.TargetToken = b.Token;
        return PayLink(o, "payment_id");
    }

    private JsonNode CheckoutStart(string tariff, string email, string promo)
    {
        if (!email.Contains('@')) throw new CoreError("bad_request", "e-mail");
        var o = NewOrder("checkout", Price(tariff, promo));
        o.TariffCode = tariff;
        _pendingCheckout = o.Id;
        return PayLink(o, "order_id");
    }

    private JsonNode MeCheckout(string tariff, string promo, string protocol, string location)
    {
        if (!_linked) throw new CoreError("session.required");
        var o = NewOrder("me_checkout", Price(tariff, promo));
        o.TariffCode = tariff;
        o.Protocol = protocol == "awg" ? "awg" : "vless";
        o.Country = location != "" ? location : Locations().First()!["code"]!.GetValue<string>();
        _pendingCheckout = o.Id;
        return PayLink(o, "order_id");
    }

    private JsonNode CheckoutStatus(string orderId)
    {
        var o = OrderById(orderId);
        return new JsonObject
        {
            ["status"] = o.Cancelled ? "cancelled" : o.Paid ? "paid" : "pending",
            ["subscription_url"] = o.Paid && o.NewToken != "" ? SubUrl(o.NewToken) : "",
        };
    }

    private JsonNode CheckoutCancel()
    {
        if (_orders.TryGetValue(_pendingCheckout, out var o) && !o.Paid) o.Cancelled = true;
        _pendingCheckout = "";
        return new JsonObject { ["ok"] = true };
    }

    private JsonNode Trial()
    {
        if (_trialUsed) throw new CoreError("rate_limited");
        _trialUsed = true;
        var days = _backendData["trial_days"]!.GetValue<int>();
        var b = NewToken(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), "Пробный период", "m1", "vless", "", days, "");
        AddSub(new Sub { Name = b.Name, Url = SubUrl(b.Token), SubTitle = "velberel.example", Backend = b });
        return new JsonObject { ["kind"] = "days", ["days"] = days };
    }

    /// <summary>A one-hour key on the first location, kept apart from the subscriptions.</summary>
    private JsonNode TempKey()
    {
        var loc = Locations().First()!;
        var server = new Server { Id = "s1", Title = $"{loc["flag"]} {loc["name"]}", Host = loc["host"]!.GetValue<string>(), Port = 443, CountryCode = loc["code"]!.GetValue<string>(), Country = loc["name"]!.GetValue<string>() };
        AddSub(new Sub { Name = "Пробный час", Temp = true, Servers = [server], Expires = DateTimeOffset.UtcNow.AddHours(1) });
        return new JsonObject { ["kind"] = "hour" };
    }

    // ---- QR, diagnostics, log ----
    private JsonNode Qr(string id)
    {
        var s = SubById(id);
        if (s.Local || s.Url == "") throw new CoreError("subscription.local");
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(s.Url, QRCodeGenerator.ECCLevel.M);
        return new JsonObject { ["png_base64"] = Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(8)) };
    }

    /// <summary>
    /// Times a TCP connect and a TLS handshake to every server of the subscription. Only loopback
    /// servers are tried; the others are reported unreachable without a packet sent.
    /// </summary>
    private async Task<JsonNode> DiagAsync(string subId)
    {
        List<Server> servers;
        bool expired;
        lock (_gate)
        {
            var s = subId != "" ? SubById(subId) : _subs.FirstOrDefault(x => x.Id == _activeId);
            servers = s == null ? new List<Server>() : ServersOf(s);
            expired = s != null && Expired(s);
        }
        var results = new JsonArray();
        int ok = 0, tcpOnly = 0;
        foreach (var server in servers)
        {
            var (verdict, tcp, tls) = IsLoopback(server.Host) ? await ProbeAsync(server.Host, server.Port) : ("unreachable", 0L, 0L);
            if (verdict == "ok") ok++;
            if (verdict == "tcp_only") tcpOnly++;
            results.Add(new JsonObject { ["id"] = server.Id, ["verdict"] = verdict, ["tcp_ms"] = tcp, ["tls_ms"] = tls });
        }
        var hint = servers.Count == 0 ? "diag.no_servers"
            : expired ? "diag.subscription_expired"
            : ok + tcpOnly == 0 ? "diag.nothing_reachable"
            : ok == 0 ? "diag.tls_blocked" : "";
        return new JsonObject { ["servers"] = results, ["hint"] = hint };
    }

    /// <summary>Connect and handshake times in nanoseconds, as the app expects them.</summary>
    private static async Task<(string, long, long)> ProbeAsync(string host, int port)
    {
        static long Nanos(Stopwatch sw) => (long)(sw.ElapsedTicks * (1_000_000_000.0 / Stopwatch.Frequency));
        using var tcp = new TcpClient();
        var sw = Stopwatch.StartNew();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await tcp.ConnectAsync(host == "localhost" ? "127.0.0.1" : host.Trim('[', ']'), port, cts.Token); }
        catch (Exception e) when (e is SocketException or OperationCanceledException) { return ("unreachable", 0, 0); }
        var tcpNs = Nanos(sw);
        sw.Restart();
        try
        {
            await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
            return ("ok", tcpNs, Nanos(sw));
        }
        catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException or OperationCanceledException)
        {
            return ("tcp_only", tcpNs, 0);
        }
    }

    private JsonNode LogsTail()
    {
        lock (_log) return new JsonObject { ["lines"] = new JsonArray(_log.TakeLast(200).Select(l => (JsonNode)l).ToArray()) };
    }

    // ---- Telegram account ----
    private JsonNode LinkStart()
    {
        if (_linkCode != "") throw new CoreError("link.busy");
        _linkCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
        return new JsonObject { ["code"] = _linkCode, ["deep_link"] = $"{PagesBase}/link/{_linkCode}" };
    }

    /// <summary>The bot's answer to a link code: confirm links the device, deny refuses it.</summary>
    private JsonObject AnswerLink(string answer)
    {
        if (_linkCode == "") throw new CoreError("bad_request", "no link is waiting");
        _linkCode = "";
        if (answer == "confirm")
        {
            _linked = true;
            _sessions++;
            Push("link.done", new JsonObject());
        }
        else Push("link.failed", new JsonObject { ["status"] = "denied" });
        return new JsonObject { ["linked"] = _linked };
    }

    private JsonNode PushControl(string name, JsonObject? payload)
    {
        if (name == "") throw new CoreError("bad_request", "event");
        Push(name, payload?.DeepClone().AsObject() ?? new JsonObject());
        return new JsonObject { ["ok"] = true };
    }

    private void RequireSession()
    {
        if (!_linked) throw new CoreError("session.required");
    }

    private string Balance => $"{_balanceKopecks / 100m:0.##} ₽";

    private JsonNode Me()
    {
        RequireSession();
        var account = _backendData["account"]!;
        var bot = _backendData["bot"]!.GetValue<string>();
        return new JsonObject
        {
            ["user"] = new JsonObject { ["first_name"] = account["first_name"]!.DeepClone(), ["username"] = account["username"]!.DeepClone() },
            ["balance_display"] = Balance,
            ["referral"] = new JsonObject
            {
                ["link"] = $"{bot}?start=ref_{account["username"]}",
                ["web_link"] = $"{Site}/?ref={account["username"]}",
                ["invited_count"] = account["invited_count"]!.DeepClone(),
                ["activated_count"] = account["activated_count"]!.DeepClone(),
            },
            ["links"] = new JsonObject { ["topup"] = $"{bot}?start=topup" },
            ["subscriptions"] = new JsonArray(_tokens.Where(t => t.Owner == "account").Select(t => (JsonNode)new JsonObject
            {
                ["id"] = t.Id,
                ["name"] = t.Name,
                ["ends_at"] = t.Expires.ToString("O"),
                ["auto_renew_available"] = true,
                ["auto_renew"] = t.AutoRenew,
                ["token"] = t.Token,
                ["tariff_code"] = t.TariffCode,
                ["protocol"] = t.Protocol,
                ["status"] = t.Expires < DateTimeOffset.UtcNow ? "expired" : "active",
            }).ToArray()),
            ["topup"] = new JsonObject { ["providers"] = _backendData["topup_providers"]!.DeepClone() },
        };
    }

    private JsonNode AutoRenew(string backendId, bool enabled)
    {
        RequireSession();
        var b = _tokens.FirstOrDefault(t => t.Id == backendId && t.Owner == "account") ?? throw new CoreError("http_404");
        b.AutoRenew = enabled;
        return new JsonObject { ["auto_renew"] = enabled };
    }

    private JsonNode Logout(bool all)
    {
        RequireSession();
        var revoked = all ? _sessions : 1;
        _sessions -= revoked;
        _linked = false;
        return new JsonObject { ["revoked"] = revoked };
    }

    private JsonNode Topup(string provider, int amountRub)
    {
        RequireSession();
        if (amountRub < 50) throw new CoreError("bad_request", "amount");
        return PayLink(NewOrder("topup", amountRub * 100L), "order_id");
    }

    /// <summary>Pays a tariff from the account balance: renews a subscription or issues a new one.</summary>
    private JsonNode PayFromBalance(JsonObject p)
    {
        RequireSession();
        var tariff = S(p, "tariff_code");
        var price = Price(tariff, S(p, "promo_code"));
        if (_balanceKopecks < price) throw new CoreError("http_402", "balance too low");
        BackendSub b;
        if (S(p, "mode") == "renew")
        {
            b = _tokens.FirstOrDefault(t => t.Id == S(p, "subscription_id")) ?? throw new CoreError("http_404");
            b.Expires = (b.Expires > DateTimeOffset.UtcNow ? b.Expires : DateTimeOffset.UtcNow).AddDays(Tariff(tariff)["days"]!.GetValue<int>());
        }
        else
        {
            var protocol = S(p, "protocol") == "awg" ? "awg" : "vless";
            var country = S(p, "awg_country") is { Length: > 0 } c ? c : Locations().First()!["code"]!.GetValue<string>();
            b = IssueToken(tariff, protocol, country, "account");
            // Bought in the app: it joins the app's subscriptions as adding its link would.
            AddSub(new Sub { Name = b.Name, Url = SubUrl(b.Token), SubTitle = "velberel.example", Backend = b });
        }
        _balanceKopecks -= price;
        return new JsonObject { ["subscription_name"] = b.Name, ["subscription_id"] = b.Id, ["balance_display"] = Balance };
    }

    private JsonNode Claim(string subId)
    {
        RequireSession();
        var b = SubById(subId).Backend ?? throw new CoreError("http_404");
        if (b.Owner == "account") throw new CoreError("http_409");
        b.Owner = "account";
        return new JsonObject { ["ok"] = true };
    }

    // ---- devices ----
    private JsonNode Devices(string subId)
    {
        var b = SubById(subId).Backend ?? throw new CoreError("http_404");
        if (!b.Devices.Any(d => d["hwid"]!.GetValue<string>() == _thisHwid))
            b.Devices.Add(new JsonObject
            {
                ["hwid"] = _thisHwid, ["device_model"] = Environment.MachineName, ["device_os"] = Environment.OSVersion.Platform.ToString(),
                ["device_os_ver"] = Environment.OSVersion.Version.ToString(), ["last_seen"] = DateTimeOffset.UtcNow.ToString("O"),
            });
        return new JsonObject
        {
            ["devices"] = new JsonArray(b.Devices.Select(d =>
            {
                var copy = d.DeepClone().AsObject();
                copy["this_device"] = d["hwid"]!.GetValue<string>() == _thisHwid;
                return (JsonNode)copy;
            }).ToArray()),
            ["limit"] = b.DevicesLimit,
            ["device_count"] = b.Devices.Count,
        };
    }

    private JsonNode Unbind(string subId, string hwid)
    {
        var b = SubById(subId).Backend ?? throw new CoreError("http_404");
        if (b.Devices.RemoveAll(d => d["hwid"]!.GetValue<string>() == hwid) == 0) throw new CoreError("http_404", "no device " + hwid);
        return new JsonObject { ["ok"] = true };
    }

    // ---- geo files and updates (in the data folder) ----
    private string GeoPath(string name) => Path.Combine(_dataDir, name + ".dat");

    /// <summary>Writes the routing lists of backend.json as the data folder's geo files.</summary>
    private void WriteGeo()
    {
        foreach (var name in new[] { "geosite", "geoip" })
        {
            Push("geo.progress", new JsonObject { ["file"] = name + ".dat", ["stage"] = "downloading" });
            File.WriteAllLines(GeoPath(name), _backendData["geo"]![name]!.AsArray().Select(x => x!.GetValue<string>()));
        }
        Push("geo.progress", new JsonObject { ["file"] = "", ["stage"] = "done" });
    }

    private JsonNode GeoEnsure()
    {
        if (!File.Exists(GeoPath("geosite")) || !File.Exists(GeoPath("geoip"))) WriteGeo();
        return new JsonObject { ["present"] = true };
    }

    private JsonNode GeoRefresh()
    {
        WriteGeo();
        return new JsonObject { ["ok"] = true };
    }

    private JsonNode GeoStatus()
    {
        var site = new FileInfo(GeoPath("geosite"));
        var ip = new FileInfo(GeoPath("geoip"));
        return new JsonObject
        {
            ["geosite_present"] = site.Exists,
            ["geoip_present"] = ip.Exists,
            ["geosite_size"] = site.Exists ? site.Length : 0,
            ["geoip_size"] = ip.Exists ? ip.Length : 0,
            ["fetched_at"] = site.Exists ? new DateTimeOffset(site.LastWriteTimeUtc).ToString("O") : "",
        };
    }

    private JsonNode UpdateCheck()
    {
        var latest = _backendData["update"]!["latest"]!.GetValue<string>();
        var available = Version.Parse(latest) > Version.Parse(_backendData["core_version"]!.GetValue<string>());
        return new JsonObject
        {
            ["available"] = available,
            ["latest"] = latest,
            ["file"] = available ? new JsonObject { ["name"] = _backendData["update"]!["file"]!.DeepClone() } : null,
        };
    }

    /// <summary>Writes the installer into the data folder in ten steps, reporting progress.</summary>
    private async Task<JsonNode> DownloadUpdateAsync()
    {
        var update = _backendData["update"]!;
        var path = Path.Combine(_dataDir, update["file"]!.GetValue<string>());
        var body = Encoding.UTF8.GetBytes($"Velberel VPN App {update["latest"]} installer (stand-in core)\n");
        await using (var f = File.Create(path))
            for (var step = 1; step <= 10; step++)
            {
                await f.WriteAsync(body);
                Push("update.progress", new JsonObject { ["percent"] = step * 10, ["done"] = (long)body.Length * step, ["total"] = (long)body.Length * 10 });
                await Task.Delay(20);
            }
        return new JsonObject { ["path"] = path };
    }
}
