using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{

    /// <summary>Одна строка списка подписок со своим IsActive. Модель — SubscriptionView.</summary>
    public sealed partial class SubscriptionRow : ObservableObject
    {
        private readonly SubscriptionViewModel owner;

        public SubscriptionRow(SubscriptionViewModel owner, SubscriptionView view)
        {
            this.owner = owner;
            View = view;
        }

        public SubscriptionView View { get; }

        public string Name => View.DisplayName;
        public string SubTitle => View.SubTitle;
        /// <summary>
        /// The localization key is built from the format code, e.g. "YA" gives "format.YA".
        /// </summary>
        public string FormatText => Loc.Instance.T("format." + View.Format);
        /// <summary>
        /// AWG rows leave the server count blank.
        /// AWG subscriptions show no server count, so this is empty for them.
        /// </summary>
        public string ServersText => View.IsAwg ? "" : View.ServerCount.ToString();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Dot))]
        private bool _isActive;

        public string Dot => IsActive ? "●" : "○";

        [RelayCommand]
        private async Task PickAsync() => await owner.PickAsync(View);

        [RelayCommand]
        private async Task RemoveAsync() => await owner.RemoveRowAsync(View);
    }

    /// <summary>Подписка аккаунта. Настройки живут на бэкенде, это только отражение.</summary>
    public sealed partial class MeSubscription : ObservableObject
    {
        private readonly SubscriptionViewModel owner;

        public MeSubscription(SubscriptionViewModel owner, string id, string name, string endsAt,
                              bool available, string token, string format, string protocol, string status)
        {
            this.owner = owner;
            Id = id;
            Status = status;
            Name = name;
            EndsAt = endsAt;
            AutoRenewAvailable = available;
            Token = token;
            Format = format;
            Protocol = protocol;
        }

        public string Id { get; }
        /// <summary>Server-reported status: "active" | "banned" | "expired".</summary>
        public string Status { get; }
        /// <summary> Active (not expired, not banned).</summary>
        /// <summary>
        /// This is an exact, case-sensitive comparison.
        /// </summary>
        public bool IsActive => Status == "active";

        /// <summary>
        /// Expired or banned subscriptions can never toggle auto-renewal, even when the server
        /// offers it.
        /// Auto-renew can be toggled only when the status is exactly "active" and the backend
        /// offers it.
        /// </summary>
        public bool CanToggleAutoRenew => IsActive && AutoRenewAvailable;

        public string Name { get; }
        public string EndsAt { get; }
        public bool AutoRenewAvailable { get; }
        public string Token { get; }
        public string Format { get; }
        public string Protocol { get; }

        [ObservableProperty] private bool _autoRenew;
        [ObservableProperty] private bool _inApp;

        /// <summary>
        /// This is a plain field that raises no change notification.
        /// Must be set true around programmatic writes to AutoRenew; otherwise every refresh would
        /// send the value back to the server.
        /// </summary>
        public bool Silent;
        /// <summary>Tunnel protocol, localized.</summary>

        /// <summary>
        /// Any protocol other than "awg", including an empty one, is shown as vless.
        /// </summary>
        public string ProtocolText => Loc.Instance.T(Protocol == "awg" ? "format.awg" : "format.vless");

        /// <summary>Вид «имя · протокол · дата».</summary>
        public override string ToString() => $"{Name} · {ProtocolText} · {EndsAt}";

        /// <summary>URL подписки по токену.</summary>
        public string SubscriptionUrl => "https://api.subscriptions.example/api/v1/sub/" + Token;

        /// <summary>Does this subscription match a masked token "abcd…wxyz"? Tokens shorter than 8 never match.</summary>
        /// <summary>Совпадение с маской ключа: первые четыре символа токена с «…» и последние четыре.
        /// Токен короче восьми символов не сопоставляется.</summary>
        public bool MatchesMasked(string masked)
        {
            // The length check comes first because Token[^4..] throws on tokens shorter than four
            // characters, and under eight the head and tail would overlap. For example, the token
            // "abcd1234wxyz" matches "abcd…wxyz".
            return Token.Length >= 8
                && masked.EndsWith(Token[^4..])
                && masked.Contains(Token[..4] + "…");
        }

        partial void OnAutoRenewChanged(bool value)
        {
            // Silent = a visual update from refresh(); only a user change reaches the server.
            // Setting Silent first lets AutoRenew be assigned without a backend call. The task is
            // discarded, so failures are not observed here.
            if (!Silent) _ = owner.SetAutoRenewAsync(this, value);
        }

        [RelayCommand]
        private async Task AddToAppAsync() => await owner.AddAsync(SubscriptionUrl);

        [RelayCommand]
        private async Task RenewThisAsync() => await owner.RenewAccountSubscriptionAsync(this);
    }
}
