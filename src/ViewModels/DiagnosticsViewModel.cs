using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

/// <summary>Diagnostics page: the core's log tail and the server check (diag.run).</summary>
public sealed partial class DiagnosticsViewModel(MainViewModel main) : ViewModelBase
{
    public MainViewModel Main { get; } = main;

    [ObservableProperty] private string _logText = "";
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private bool _running;

    [RelayCommand]
    private async Task LoadLogAsync()
    {
        try
        {
            var r = await Main.Core.LogsTailAsync();
            LogText = string.Join("\n", r.Arr("lines").Select(l => l.GetString()));
        }
        catch (CoreException e) { LogText = Loc.Error(e.Code, e.Message); }
    }

    /// <summary>
    /// Times every server of the active subscription; each row gets its verdict through
    /// ServerItem.ApplyDiag, and the page gets the count and the core's hint.
    /// </summary>
    [RelayCommand]
    private async Task RunAsync()
    {
        try
        {
            Running = true;
            ResultText = Loc.T("state.checking");
            var r = await Main.Core.DiagAsync(Main.ActiveSubscription?.Id);
            var ok = 0;
            foreach (var s in r.Arr("servers"))
            {
                var item = Main.Servers.FirstOrDefault(x => x.Server.Id == s.Str("id"));
                item?.ApplyDiag(s, Loc);
                if (s.Str("verdict") == "ok") ok++;
            }
            var hint = r.Str("hint");
            ResultText = $"{Loc.T("diag.servers")}: {ok} / {r.Arr("servers").Count()}"
                + (hint == "" ? "" : "\n" + Loc.T("diag.hint." + hint));
        }
        catch (CoreException e) { ResultText = Loc.Error(e.Code, e.Message); }
        finally { Running = false; }
    }
}
