using System.Windows;
using System.Windows.Controls;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.Security;
using TorviRo.UI.Onboarding;
using TorviRo.UI.Services;

namespace TorviRo.UI;

public partial class OnboardingWindow : Window
{
    private readonly IGuardClient _client;
    private readonly IOnboardingStateStore _store;
    private readonly Func<IBrowserLauncher> _browserLauncherFactory;
    private readonly IWindowEnumerator _enumerator;
    private readonly Func<string> _dataRootFactory;

    private OnboardingStep _step = OnboardingStep.Welcome;
    private BrowserExtensionCheck _check = new([]);
    private string? _exe;
    private bool _finishing;

    private ChildBrowserSetupSession? _browserSession;

    public OnboardingWindow(
        IGuardClient client,
        IOnboardingStateStore? store = null,
        Func<IBrowserLauncher>? browserLauncherFactory = null,
        IWindowEnumerator? enumerator = null,
        Func<string>? dataRootFactory = null)
    {
        InitializeComponent();
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _store = store ?? new FileOnboardingStateStore();
        _browserLauncherFactory = browserLauncherFactory ?? (static () => new ProcessBrowserLauncher());
        _enumerator = enumerator ?? new UserWindowEnumerator();
        _dataRootFactory = dataRootFactory ?? (static () => new ProcessChildBrowserProfileDataRootProvider().GetRoot());
        AppTitleText.Text = ClientBranding.ProductName;
        // Runs last, after every dependency field is assigned.
        Render();
    }

    private sealed record HowToStep(string Number, string Text);

    /// <summary>
    /// Stores the hashed PIN as the "pin" section, then unlocks with the plain PIN. It unlocks only
    /// when the apply status is "Ok"; any other status comes back with a null unlock.
    /// </summary>
    private async Task<(string Status, UnlockPinResponse? Unlock)> ApplyAsync(string pin)
    {
        var config = await _client.GetConfigAsync().ConfigureAwait(true);
        // Hashing runs on the thread pool so the UI thread stays responsive.
        var sections = new Dictionary<string, System.Text.Json.JsonElement>
        {
            ["pin"] = ToElement(await Task.Run(() => PinHasher.Hash(pin)).ConfigureAwait(true)),
        };
        // Applies against the revision read just above.
        var response = await _client.ApplySectionsAsync(config.Revision, sections).ConfigureAwait(true);
        if (response.Status != "Ok")
        {
            return (response.Status, null);
        }

        var unlock = await _client.UnlockAsync(pin).ConfigureAwait(true);
        return (response.Status, unlock);
    }

    /// <summary>
    /// Round-trips through JSON text. Clone is required because the document is disposed at scope
    /// end, which would invalidate its RootElement.
    /// </summary>
    private static System.Text.Json.JsonElement ToElement<T>(T value)
    {
        using var document = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(value));
        return document.RootElement.Clone();
    }
}
