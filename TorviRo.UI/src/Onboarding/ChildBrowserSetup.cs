using System.IO;

namespace TorviRo.UI.Onboarding;

// The wizard's constructor takes these for a child-browser setup no step performs yet.

public interface IBrowserLauncher;

public sealed class ProcessBrowserLauncher : IBrowserLauncher;

public interface IWindowEnumerator;

public sealed class UserWindowEnumerator : IWindowEnumerator;

public sealed class ChildBrowserSetupSession;

/// <summary>Where child browser profiles are kept: under the running user's local application data.</summary>
public sealed class ProcessChildBrowserProfileDataRootProvider
{
    public string GetRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorviRo", "ChildBrowserProfiles");
}
