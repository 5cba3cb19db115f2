using System.IO;

namespace TorviRo.UI.Onboarding;

/// <summary>Whether the setup wizard has been completed on this device.</summary>
public interface IOnboardingStateStore
{
    bool IsCompleted { get; }

    void MarkCompleted();
}

/// <summary>Keeps the completion as a marker file under the common application data, the same for every account.</summary>
public sealed class FileOnboardingStateStore(string? path = null) : IOnboardingStateStore
{
    private readonly string _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorviRo", "setup-completed");

    public bool IsCompleted => File.Exists(_path);

    public void MarkCompleted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, DateTimeOffset.UtcNow.ToString("O"));
    }
}
