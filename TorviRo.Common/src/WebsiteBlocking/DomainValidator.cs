namespace TorviRo.Common.WebsiteBlocking;

/// <summary>The verdict on a typed domain: valid with its normal form, or the reason it is not.</summary>
public sealed record DomainValidationResult(bool IsValid, string? ErrorMessage, string? NormalizedDomain);

/// <summary>
/// Turns what a parent types ("https://YouTube.com/watch") into the domain a website rule stores
/// ("youtube.com"), or says why it cannot.
/// </summary>
public static class DomainValidator
{
    public static DomainValidationResult Validate(string? input)
    {
        var text = (input ?? string.Empty).Trim().ToLowerInvariant();
        int scheme = text.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            text = text[(scheme + 3)..];
        }

        int end = text.IndexOfAny(['/', '?', '#']);
        if (end >= 0)
        {
            text = text[..end];
        }

        int port = text.IndexOf(':');
        if (port >= 0)
        {
            text = text[..port];
        }

        text = text.TrimEnd('.');
        if (text.Length == 0)
        {
            return Invalid("Enter a domain like youtube.com.");
        }

        var labels = text.Split('.');
        if (text.Length > 253 || labels.Length < 2)
        {
            return Invalid("Enter a full domain with a dot, like youtube.com.");
        }

        foreach (var label in labels)
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-'
                || !label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            {
                return Invalid($"\"{text}\" is not a valid domain.");
            }
        }

        return labels[^1].All(char.IsAsciiDigit)
            ? Invalid("Enter a domain name, not an IP address.")
            : new DomainValidationResult(true, null, text);
    }

    private static DomainValidationResult Invalid(string message) => new(false, message, null);
}
