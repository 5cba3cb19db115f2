namespace TorviRo.Common.Configuration;

/// <summary>Produces and validates HMAC signatures over serialised config payloads.</summary>
public interface IConfigSigner
{
    /// <summary>Computes an HMAC over <paramref name="payload"/>.</summary>
    byte[] Sign(byte[] payload);

    /// <summary>Returns whether <paramref name="signature"/> is a valid HMAC of
    /// <paramref name="payload"/> under this signer's key.</summary>
    bool Validate(byte[] payload, byte[] signature);
}
