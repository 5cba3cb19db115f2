namespace TorviRo.Common.Security;

/// <summary>A freshly generated code's id paired with what the store keeps; the code itself goes to the parent.</summary>
public sealed record HashedRecoveryCode(Guid Id, RecoveryCodeHash Hash);
