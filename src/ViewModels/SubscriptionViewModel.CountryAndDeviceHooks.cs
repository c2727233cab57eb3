namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{
    public sealed record Country(string Code, string Flag, string Name)
    {
        /// <summary>
        /// A country without a flag is titled by its name alone.
        /// Without a flag, the title is just the name, with no leading space.
        /// </summary>
        public string Title => string.IsNullOrEmpty(Flag) ? Name : $"{Flag} {Name}";
        /// <summary>Без флага подставляем код страны.</summary>
        /// <summary>
        /// Falls back to the code when there is no flag, e.g. Flag "" with Code "DE" gives "DE".
        /// </summary>
        public string FlagKey => string.IsNullOrEmpty(Flag) ? Code : Flag;
    }

    /// <summary>
    /// Link prefixes recognised when importing a subscription.
    /// </summary>
    private static readonly string[] DeepLinkPrefixes =
    {
        "velberel://add/",
        "happ://add/",
        "v2raytun://import/",
        "hiddify://import/",
        "streisand://import/",
        "incy://import/",
    };

    partial void OnShowDevicesChanged(bool value)
    {
        OnPropertyChanged(nameof(DevicesButtonText));
        // Devices load only on the first opening while DevicesLoaded is false; later openings
        // reuse the loaded list.
        if (value && !DevicesLoaded)
            LoadDevicesAsync();
    }

    partial void OnDevicesLimitChanged(int value)
    {
        OnPropertyChanged(nameof(DevicesHint));
    }

    /// <summary>
    /// ShowDevicesEmpty depends on both DevicesBusy and DevicesLoaded, so each of their change
    /// handlers raises it.
    /// </summary>
    partial void OnDevicesBusyChanged(bool value)
    {
        // ShowDevicesEmpty depends on both DevicesBusy and DevicesLoaded, so each of them raises
        // it.
        OnPropertyChanged(nameof(ShowDevicesEmpty));
    }

    partial void OnDevicesLoadedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowDevicesEmpty));
    }

    partial void OnProtoCountryChanged(Country? value)
    {
        // A new country drops any pending confirmation, so a confirm cannot apply to a country
        // other than the one shown.
        ProtoConfirming = false;
        OnPropertyChanged(nameof(ProtoCanSwitch));
    }

    partial void OnProtoConfirmingChanged(bool value)
    {
        OnPropertyChanged(nameof(ProtoButtonText));
    }

    partial void OnShowAddPanelChanged(bool value)
    {
        if (value)
            EnsureCameraChecked();
    }

    partial void OnWaitingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCancelWaiting));
    }

    partial void OnTgBalanceChanged(string value)
    {
        OnPropertyChanged(nameof(PayFromBalanceText));
    }
}
