/*
 * Exposes each core operation as a method that sends a named method string and a payload object
 * through the shared PipeClient, which holds the only state. Typed results go through Call<T>,
 * which turns the returned JsonElement into a model using one set of serializer options. Other
 * methods return the raw JsonElement for callers to read, or a bare Task when only completion
 * matters. Payload member names differ between methods (subscription_id in some, subscriptionId in
 * others), so each is kept exactly as written. LoadDictionariesAsync fills ApiText and ServerNames
 * from one response.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Velberel.UI.Models;

namespace Velberel.UI.Services;

public sealed class CoreClient
{
    /// <summary>
    /// Used by every Call&lt;T&gt; deserialization; names match regardless of case, so a JSON
    /// "topics" field binds to a Topics property.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The client keeps no state of its own, so every call depends on this one pipe instance.
    /// </summary>
    public CoreClient(PipeClient pipe) => Pipe = pipe;

    public PipeClient Pipe { get; }

    /// <summary>
    /// A result with ValueKind Undefined yields default, which is null for the reference models
    /// used here. Any other kind, including a JSON null, is passed to Deserialize, and a shape
    /// mismatch there surfaces as a JsonException to the caller.
    /// </summary>
    private async Task<T?> Call<T>(string method, object? p = null, CancellationToken ct = default)
    {
        // The token is forwarded only here; methods that do not take one pass default.
        var result = await Pipe.InvokeAsync(method, p, ct);
        return result.ValueKind == JsonValueKind.Undefined
            ? default
            : result.Deserialize<T>(Json);
    }

    /// <summary>
    /// Takes no payload, so p stays null.
    /// </summary>
    public Task<CoreVersion?> VersionAsync(CancellationToken ct = default) =>
        Call<CoreVersion>("core.version", ct: ct);

    public Task<Snapshot?> SubscriptionsAsync(CancellationToken ct = default) =>
        Call<Snapshot>("subscription.list", ct: ct);

    /// <summary>
    /// A null name is still a member of the anonymous object; whether it is sent depends on how the
    /// pipe serializes it.
    /// </summary>
    public Task<SubscriptionView?> AddSubscriptionAsync(string url, string? name, CancellationToken ct = default) =>
        Call<SubscriptionView>("subscription.add", new { url, name }, ct);

    public Task<SubscriptionView?> ImportSubscriptionAsync(string text, string? name, CancellationToken ct = default) =>
        Call<SubscriptionView>("subscription.import", new { text, name }, ct);

    public Task<SubscriptionView?> RefreshAsync(string id, CancellationToken ct = default) =>
        Call<SubscriptionView>("subscription.refresh", new { id }, ct);

    /// <summary>
    /// If the call yields null, the null-conditional returns null instead of throwing.
    /// </summary>
    public async Task<string[]?> FeedbackTopicsAsync(CancellationToken ct = default) =>
        (await Call<FeedbackTopics>("feedback.topics", ct: ct))?.Topics;

    /// <summary>
    /// Only completion is awaited and the returned element is discarded. This call passes no
    /// cancellation token.
    /// </summary>
    public Task SendFeedbackAsync(IDictionary<string, int> ratings, string? comment, string? contact, string? subscriptionName) =>
        Pipe.InvokeAsync("feedback.send", new { ratings, comment, contact, subscription_name = subscriptionName });

    // ── Account / deletion / name sync / autoconnect / geo.ensure ──
    /// <summary>Sends an account-deletion request, returns true if one was already pending.</summary>
    public async Task<bool> AccountDeleteRequestAsync(string? subscriptionId, string? reason)
    {
        // The returned element is inspected directly rather than deserialized into a model.
        var r = await Pipe.InvokeAsync("account.delete_request",
            new { subscription_id = subscriptionId, reason });
        // True only when the result is an object whose "duplicate" is the literal true. A string
        // "true", a 1, a missing field or a non-object result all give false.
        return r.ValueKind == JsonValueKind.Object
               && r.TryGetProperty("duplicate", out var d) && d.ValueKind == JsonValueKind.True;
    }

    /// <summary>Makes sure geo.dat is present.</summary>
    public Task<GeoEnsure?> GeoEnsureAsync() =>
        Call<GeoEnsure>("geo.ensure", new { }, default);

    /// <summary>Refresh stored subscription names.</summary>
    public Task SyncSubscriptionNamesAsync() =>
        Pipe.InvokeAsync("subscription.sync_names", new { }, default);

    /// <summary>
    /// These three send an id only and ignore the response.
    /// </summary>
    public Task RemoveAsync(string id) => Pipe.InvokeAsync("subscription.remove", new { id }, default);
    public Task SelectAsync(string id) => Pipe.InvokeAsync("subscription.select", new { id }, default);
    /// <summary>
    /// The new name is sent unchanged, with no trimming or empty check here.
    /// </summary>
    public Task RenameAsync(string id, string name) =>
        Pipe.InvokeAsync("subscription.rename", new { id, name }, default);
    /// <summary>Connects in automatic mode.</summary>
    public Task ConnectAutoAsync(string subscriptionId) =>
        Pipe.InvokeAsync("vpn.connect", new { subscriptionId, serverId = "", auto = true }, default);

    // ── Purchase + locations ──
    public Task<JsonElement> MeCheckoutAsync(string tariff, string provider, string? promo,
        string protocol = "vless", string? locationCode = null) =>
        Pipe.InvokeAsync("me.checkout", new
        {
            tariff,
            provider,
            promo = promo ?? "",
            protocol,
            location_code = locationCode ?? "",
        });

    /// <summary>
    /// The default protocol here is "awg", while MeCheckoutAsync defaults to "vless". Callers that
    /// omit it get different protocols from the two.
    /// </summary>
    public Task<JsonElement> LocationsAsync(string protocol = "awg") =>
        Pipe.InvokeAsync("locations.get", new { protocol });

    /// Switch the AWG subscription to another location.
    public Task<JsonElement> SwitchAwgLocationAsync(string backendSubscriptionId, string locationCode) =>
        Pipe.InvokeAsync("me.switch_awg", new
        {
            backend_subscription_id = backendSubscriptionId,
            location_code = locationCode,
        });

    /// <summary>
    /// A null location code is sent as an empty string, so the field is always present.
    /// </summary>
    public Task<JsonElement> SwitchProtocolAsync(string subscriptionId, string target, string? locationCode) =>
        Pipe.InvokeAsync("subscription.switch_protocol", new
        {
            subscription_id = subscriptionId, target, location_code = locationCode ?? "",
        }, default);

    /// <summary>Fetch UI text and server-name dictionaries.</summary>
    public async Task LoadDictionariesAsync()
    {
        // All failures are swallowed, whether from the pipe or from either Load call.
        try
        {
            var r = await Pipe.InvokeAsync("i18n.dict", null, default);
            // Order matters. If ApiText.Load succeeds and ServerNames.Load then throws, the text
            // dictionary stays loaded while server names do not.
            ApiText.Load(r);
            ServerNames.Load(r);
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Returns the raw element; the caller parses the device list.
    /// </summary>
    public Task<JsonElement> DevicesAsync(string subscriptionId) =>
        Pipe.InvokeAsync("devices.list", new { subscription_id = subscriptionId });

    /// <summary>
    /// The hwid identifies which device binding to remove under that subscription.
    /// </summary>
    public Task<JsonElement> DeviceUnbindAsync(string subscriptionId, string hwid) =>
        Pipe.InvokeAsync("devices.unbind", new { subscription_id = subscriptionId, hwid });

    /// <summary>Adopts the short id the engine reported after a Telegram bind.</summary>
    public Task<JsonElement> ApplyShortIdAsync(string shortId) =>
        Pipe.InvokeAsync("subscription.apply_short_id", new { short_id = shortId });

    /// <summary>
    /// Re-creates the device configs from the account; force skips the core's own schedule.
    /// </summary>
    public Task<JsonElement> ReconcileConfigsAsync(bool force = false) =>
        Pipe.InvokeAsync("subscription.reconcile", new { force });

    /// <summary>Claims the subscription for the current account.</summary>
    public Task<JsonElement> MeClaimAsync(string subscriptionId) =>
        Pipe.InvokeAsync("me.claim", new { subscription_id = subscriptionId });

    /// <summary>Signs out all sessions.</summary>
    public Task<JsonElement> MeLogoutAllAsync() =>
        Pipe.InvokeAsync("me.logout_all");

    // ── VPN control ───────────────────────────────────────────────────────────
    public Task ConnectAsync(string? subscriptionId = null, string? serverId = null) =>
        Pipe.InvokeAsync("vpn.connect", new { subscriptionId = subscriptionId ?? "", serverId = serverId ?? "" });

    /// <summary>
    /// Sends no payload.
    /// </summary>
    public Task DisconnectAsync() => Pipe.InvokeAsync("vpn.disconnect");

    /// <summary>
    /// Returns null when the pipe reports no result, per Call&lt;T&gt;.
    /// </summary>
    public Task<VpnStatus?> StatusAsync(CancellationToken ct = default) =>
        Call<VpnStatus>("vpn.status", ct: ct);

    /// <summary>
    /// Both settings calls return the core's Settings as deserialized by Call&lt;T&gt;.
    /// </summary>
    public Task<Settings?> SettingsAsync() => Call<Settings>("settings.get");
    /// <summary>
    /// The patch object is sent as the payload unchanged, and the reply is read back as the updated
    /// Settings.
    /// </summary>
    public Task<Settings?> SetSettingsAsync(object patch) => Call<Settings>("settings.set", patch);

    /// <summary>
    /// Nulls become empty strings, so an absent subscription or promo is sent as "".
    /// </summary>
    public Task<JsonElement> InfoAsync(string? subscriptionId, string? promo = null) =>
        Pipe.InvokeAsync("info.get", new { subscriptionId = subscriptionId ?? "", promo = promo ?? "" });

    // ── Services status (public feed) ─────────────────────────────────────────
    public Task<JsonElement> PublicStatusAsync() => Pipe.InvokeAsync("status.public");

    // ── Renewal ───────────────────────────────────────────────────────────────
    public Task<JsonElement> RenewStartAsync(string? subscriptionId, string tariff, string provider, string? promo) =>
        Pipe.InvokeAsync("renew.start",
            new { subscriptionId = subscriptionId ?? "", tariff, provider, promo = promo ?? "" });

    /// <summary>
    /// The paymentId is required; only the subscription id is defaulted to "".
    /// </summary>
    public Task<JsonElement> RenewStatusAsync(string? subscriptionId, string paymentId) =>
        Pipe.InvokeAsync("renew.status", new { subscriptionId = subscriptionId ?? "", paymentId });

    // ── Checkout ──────────────────────────────────────────────────────────────
    public Task<JsonElement> CheckoutOfferAsync(string? promo) =>
        Pipe.InvokeAsync("checkout.offer", new { promo = promo ?? "" });

    /// <summary>
    /// Unlike the other checkout calls, this one also sends an email.
    /// </summary>
    public Task<JsonElement> CheckoutStartAsync(string tariff, string provider, string email, string? promo) =>
        Pipe.InvokeAsync("checkout.start", new { tariff, provider, email, promo = promo ?? "" });

    /// <summary>
    /// The orderId is the one obtained from an earlier checkout; this method only queries it.
    /// </summary>
    public Task<JsonElement> CheckoutStatusAsync(string orderId) =>
        Pipe.InvokeAsync("checkout.status", new { orderId });

    /// <summary>
    /// Both of these take no arguments and return the core's raw reply.
    /// </summary>
    public Task<JsonElement> TempKeyAsync() => Pipe.InvokeAsync("tempkey.get");

    public Task<JsonElement> TrialStartAsync() => Pipe.InvokeAsync("trial.start");

    // ── QR / diag / logs ──────────────────────────────────────────────────────
    public Task<JsonElement> QrAsync(string? id) => Pipe.InvokeAsync("qr.get", new { id = id ?? "" });

    /// <summary>
    /// A null id is sent as "", in snake_case unlike StatusAsync and InfoAsync.
    /// </summary>
    public Task<JsonElement> DiagAsync(string? subscriptionId) =>
        Pipe.InvokeAsync("diag.run", new { subscription_id = subscriptionId ?? "" });

    /// <summary>
    /// Returns the raw element; the tail is not parsed here.
    /// </summary>
    public Task<JsonElement> LogsTailAsync() => Pipe.InvokeAsync("logs.tail");

    // ── Web account link ──────────────────────────────────────────────────────
    public Task<JsonElement> LinkStartAsync() => Pipe.InvokeAsync("link.start");

    /// <summary>
    /// Polls the same link flow that LinkStartAsync begins, with no payload.
    /// </summary>
    public Task<JsonElement> LinkStatusAsync() => Pipe.InvokeAsync("link.status");

    // ── Customer cabinet ──────────────────────────────────────────────────────
    public Task<JsonElement> MeAsync() => Pipe.InvokeAsync("me.get");

    /// <summary>
    /// The enabled flag is sent as a JSON boolean alongside the camelCase id.
    /// </summary>
    public Task<JsonElement> MeAutoRenewAsync(string subscriptionId, bool enabled) =>
        Pipe.InvokeAsync("me.autorenew", new { subscriptionId, enabled });

    /// <summary>
    /// Signs out only the current session, unlike MeLogoutAllAsync.
    /// </summary>
    public Task<JsonElement> MeLogoutAsync() => Pipe.InvokeAsync("me.logout");

    /// <summary>
    /// The amount is an int named amountRub and is passed through without a range check.
    /// </summary>
    public Task<JsonElement> MeTopupAsync(string provider, int amountRub) =>
        Pipe.InvokeAsync("me.topup", new { provider, amountRub });

    /// <summary>
    /// The request object is passed through as the payload with no fields added or defaulted.
    /// </summary>
    public Task<JsonElement> MePayAsync(object req) => Pipe.InvokeAsync("me.pay", req);

    /// <summary>
    /// Both pending and cancel take no payload.
    /// </summary>
    public Task<JsonElement> CheckoutPendingAsync() => Pipe.InvokeAsync("checkout.pending");

    public Task<JsonElement> CheckoutCancelAsync() => Pipe.InvokeAsync("checkout.cancel");

    // ── Update / geo ──────────────────────────────────────────────────────────

    public Task<JsonElement> UpdateCheckAsync() => Pipe.InvokeAsync("update.check");

    /// <summary>
    /// Returns the raw reply; any download progress or result fields are read by the caller.
    /// </summary>
    public Task<JsonElement> UpdateDownloadAsync() => Pipe.InvokeAsync("update.download");

    /// <summary>geo.dat status.</summary>
    public Task<JsonElement> GeoStatusAsync() => Pipe.InvokeAsync("geo.status");

    /// <summary>Force a fresh geo.dat check.</summary>
    public Task<JsonElement> GeoRefreshAsync() => Pipe.InvokeAsync("geo.refresh");
}
