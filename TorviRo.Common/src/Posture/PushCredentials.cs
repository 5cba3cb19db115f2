namespace TorviRo.Common.Posture;

/// <summary>The credentials used for push polling: the device's unique id and its access
/// token.</summary>
public sealed record PushCredentials(string UniqueDeviceId, string AccessToken);
