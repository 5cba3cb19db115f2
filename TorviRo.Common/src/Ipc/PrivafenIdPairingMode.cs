namespace TorviRo.Common.Ipc;

/// <summary>The pairing modes <see cref="BeginPrivafenIdPairingRequest.Mode"/> carries.</summary>
public static class PrivafenIdPairingMode
{
    /// <summary>A child's own PC, linked to a child profile created with the name and lock PIN given.</summary>
    public const string Create = "Create";

    /// <summary>A child's own PC, linked to an existing child.</summary>
    public const string DedicatedChild = "DedicatedChild";

    /// <summary>A PC the parent and the child share.</summary>
    public const string Shared = "Shared";

    /// <summary>A PC an organisation manages.</summary>
    public const string Fleet = "Fleet";
}
