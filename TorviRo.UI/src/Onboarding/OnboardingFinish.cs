using System.Text.Json;
using TorviRo.Common.Configuration;
using TorviRo.UI.Services;

namespace TorviRo.UI.Onboarding;

/// <summary>
/// What the regular wizard's Finish sends: the config sections its choices map to, then the queued
/// account work; setup is recorded as completed once all of it went through.
/// </summary>
public static class OnboardingFinish
{
    /// <summary>
    /// Returns "Ok", or the status of what failed. Account work that failed stays queued, so a
    /// second Finish sends only that.
    /// </summary>
    public static async Task<string> ApplyAsync(IGuardClient client, OnboardingStateMachine machine, IOnboardingStateStore store, string sessionToken)
    {
        GuardConfig config = await client.GetConfigAsync().ConfigureAwait(false);
        var sections = new Dictionary<string, JsonElement>
        {
            ["categoryRules"] = Element(machine.BuildVpnProxyCategoryRules(config.CategoryRules)),
            ["safeInternetEnabled"] = Element(machine.SafeInternetEnabled),
            ["blockIncompatibleBrowsers"] = Element(machine.BlockIncompatibleBrowsers ?? true),
            ["uninstallProtectionEnabled"] = Element(machine.UninstallProtectionEnabled),
            ["childUsernames"] = Element(machine.MarkedChildUsernames),
        };
        if (machine.Mode is { } mode)
        {
            sections["mode"] = Element(mode);
        }

        string status = (await client.ApplySectionsAsync(config.Revision, sections, sessionToken).ConfigureAwait(false)).Status;
        if (status != "Ok")
        {
            return status;
        }

        List<string> created = [], demoted = [], reset = [];
        try
        {
            foreach (PendingChildAccount account in machine.PendingAccountCreations)
            {
                status = Note((await client.CreateChildAccountAsync(account.Username, account.Password, sessionToken).ConfigureAwait(false)).Status, account.Username, created, status);
            }

            foreach (string username in machine.PendingDemotions)
            {
                status = Note((await client.DemoteAccountToStandardAsync(username, sessionToken).ConfigureAwait(false)).Status, username, demoted, status);
            }

            foreach (PendingPasswordReset change in machine.PendingPasswordResets)
            {
                status = Note((await client.ResetAccountPasswordAsync(change.Username, change.NewPassword, sessionToken).ConfigureAwait(false)).Status, change.Username, reset, status);
            }
        }
        finally
        {
            // Also when a call throws, so what went through is not sent again.
            machine.MarkAccountWorkApplied(created, demoted, reset);
        }

        if (status == "Ok")
        {
            store.MarkCompleted();
        }

        return status;
    }

    /// <summary>Lists the username when its request went through; else the failure becomes the status.</summary>
    private static string Note(string answer, string username, List<string> applied, string status)
    {
        if (answer != "Ok")
        {
            return answer;
        }

        applied.Add(username);
        return status;
    }

    private static JsonElement Element<T>(T value) => JsonSerializer.SerializeToElement(value, SectionPatcher.SerializerOptions);
}
