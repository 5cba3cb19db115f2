using System.Runtime.InteropServices;

namespace TorviRo.UI.Services;

/// <summary>
/// Initiates a normal Windows "Log off" for the caller's OWN session — never a reboot or power-off,
/// and non-forced (no <c>EWX_FORCE</c> flag), so Windows runs its normal shutdown-query path: apps can
/// prompt to save unsaved work or cancel the log-off rather than being killed silently.
/// </summary>
public static class NativeLogOff
{
    /// <summary>The bare <c>EWX_LOGOFF</c> flag with no other bits: a plain, non-forced log-off of the
    /// calling session only.</summary>
    private const uint EWX_LOGOFF = 0x00000000;

    /// <summary>Not used: a forced log-off would kill this user's apps without letting Windows'
    /// normal shutdown query/cancel path run.</summary>
    private const uint EWX_FORCE = 0x00000004;

    /// <summary>
    /// SetLastError keeps the Win32 error code readable through Marshal.GetLastWin32Error after a
    /// false return.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "ExitWindowsEx")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

    /// <summary>Starts Windows's normal log-off sequence for the calling session. Returns whether
    /// <c>ExitWindowsEx</c> itself reported success (not whether the user's apps let it finish).
    /// Uses the bare <see cref="EWX_LOGOFF"/> flag, not ORed with <see cref="EWX_FORCE"/> and without
    /// any shutdown, power-off or reboot bit.</summary>
    public static bool LogOff()
    {
        try
        {
            // The reason code is 0. A true result only means the log-off was started; apps may
            // still cancel it.
            return ExitWindowsEx(EWX_LOGOFF, 0);
        }
        catch
        {
            // This also catches a failed load of the native entry point, so callers always get a
            // bool and never an exception.
            return false;
        }
    }
}
