namespace TorviRo.Common.Ipc;

/// <summary>
/// Asks the daemon how recently it has seen a report from the Privafen browser extension, per
/// browser. The daemon answers from data the extension already sends inside
/// <see cref="ReportBrowserDomainRequest"/>.
/// </summary>
public sealed record GetBrowserExtensionStatusRequest;

/// <summary>
/// The daemon's answer: one entry per browser the extension has reported from.
/// </summary>
public sealed record GetBrowserExtensionStatusResponse
{
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null check
    /// when the daemon leaves the property unset. Each entry carries EverReported. A browser listed
    /// here may still show false for that flag.
    /// </summary>
    public IReadOnlyList<BrowserExtensionSighting> Browsers { get; init; } = [];
}

/// <summary>
/// One browser install that has reported, and how long ago. Kept as plain data so the child side
/// never has to reference the service assembly to read it.
/// </summary>
/// <param name="Browser">The reporting browser's process name (e.g. <c>chrome</c>).</param>
/// <param name="SecondsSinceLastReport">How long ago the extension for this browser last reported.</param>
/// <param name="SecondsSinceBrowserUsed">How long ago the browser was last seen in use. <c>null</c> when unknown.</param>
/// <param name="EverReported">
/// <c>false</c> means the extension has never reported from this browser.
/// </param>
/// <param name="ExtensionVersion">
/// The version of the extension reporting from this browser, when the browser's build supplied it;
/// otherwise <c>null</c>.
/// </param>
public sealed record BrowserExtensionSighting(
    string Browser,
    double SecondsSinceLastReport,
    double? SecondsSinceBrowserUsed = null,
    bool EverReported = true,
    string? ExtensionVersion = null);
