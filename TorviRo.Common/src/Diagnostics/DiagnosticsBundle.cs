using System.IO.Compression;
using System.Text.Json;

namespace TorviRo.Common.Diagnostics;

/// <summary>A labelled directory of diagnostics files.</summary>
public sealed record DiagnosticsLogDirectory(string Label, string Path);

/// <summary>
/// Thrown when the diagnostics bundle exceeds the size limit.
/// </summary>
public sealed class DiagnosticsBundleTooLargeException : Exception
{
    /// <summary>
    /// Carries a fixed message; the limit itself is not part of the exception.
    /// </summary>
    public DiagnosticsBundleTooLargeException()
        : base("The diagnostics bundle does not fit the size limit.")
    {
    }
}
