namespace TorviRo.Common.Configuration;

/// <summary>
/// Migration that upgrades a loaded config payload from one <see cref="GuardConfig.Version"/> to the
/// next, applied in order by the forward-only migration runner.
/// </summary>
public interface IConfigMigration
{
    /// <summary>The <see cref="GuardConfig.Version"/> this migration upgrades from.</summary>
    int FromVersion { get; }

    /// <summary>Rewrites <paramref name="config"/> in place from <see cref="FromVersion"/> to
    /// <c>FromVersion + 1</c>.</summary>
    void Apply(GuardConfig config);
}
