using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;

namespace TorviRo.UI.Services;

/// <summary>
/// Writes config sections with the parent session: the block window's allow rule, and any one
/// section the settings window changes.
/// </summary>
internal sealed class BlockedAppAllowance
{
    private readonly Func<Task<GuardConfig>> _getConfig;
    private readonly Func<long, IReadOnlyDictionary<string, System.Text.Json.JsonElement>, string, Task<ApplyConfigSectionsResponse>> _apply;
    private readonly Func<bool, Task<string?>> _getSession;

    public BlockedAppAllowance(
        Func<Task<GuardConfig>> getConfig,
        Func<long, IReadOnlyDictionary<string, System.Text.Json.JsonElement>, string, Task<ApplyConfigSectionsResponse>> apply,
        Func<bool, Task<string?>> getSession)
    {
        _getConfig = getConfig;
        _apply = apply;
        _getSession = getSession;
    }

    public Task<ApplyConfigSectionsResponse?> AllowAsync(string exeName, string? category, DateTimeOffset? expiresAtUtc)
        => SetAppRuleAsync(new AppRule { Match = exeName, Category = category, Action = RuleAction.Allow, ExpiresAtUtc = expiresAtUtc });

    /// <summary>
    /// Drops every existing rule for the rule's exe, ignoring case, so exactly one rule remains for
    /// it: this one, placed last.
    /// </summary>
    public Task<ApplyConfigSectionsResponse?> SetAppRuleAsync(AppRule rule)
        => WriteAsync("appRules", snapshot => snapshot.AppRules
            .Where(old => !string.Equals(old.Match, rule.Match, StringComparison.OrdinalIgnoreCase)).Append(rule).ToList());

    /// <summary>Writes the one section <paramref name="build"/> makes from the current config.</summary>
    public async Task<ApplyConfigSectionsResponse?> WriteAsync(string section, Func<GuardConfig, object> build)
    {
        // With no session, nothing is written and null is returned.
        var session = await _getSession(false).ConfigureAwait(true);
        if (session is null) return null;
        var snapshot = await _getConfig().ConfigureAwait(true);
        var refreshedSession = false;
        var conflicts = 0;
        ApplyConfigSectionsResponse response;
        while (true)
        {
            var sections = new Dictionary<string, System.Text.Json.JsonElement>
            {
                [section] = System.Text.Json.JsonSerializer.SerializeToElement(build(snapshot), SectionPatcher.SerializerOptions),
            };
            response = await _apply(snapshot.Revision, sections, session).ConfigureAwait(true);
            // The session is refreshed only once; a second ERR_LOCKED is returned as is.
            if (response.Status == "ERR_LOCKED" && !refreshedSession)
            {
                refreshedSession = true;
                session = await _getSession(true).ConfigureAwait(true);
                if (session is null) return null;
                // Settings are reread so the section is rebuilt from current data.
                snapshot = await _getConfig().ConfigureAwait(true);
                continue;
            }
            if (response.Status == "ERR_CONFLICT")
            {
                conflicts++;
                // The third conflict ends the loop, and that last ERR_CONFLICT response is
                // returned.
                if (conflicts >= 3) break;
                snapshot = response.CurrentSnapshot ?? await _getConfig().ConfigureAwait(true);
                continue;
            }
            return response;
        }
        return response;
    }
}
