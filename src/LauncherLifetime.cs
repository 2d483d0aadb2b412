/*
 * Ties this helper's life to the launcher process named by ECHO_BRIDGE_LAUNCHER_PID. If the
 * variable is unset, nothing is watched. A malformed, non-positive or own PID throws. Once the
 * launcher exits, the helper exits with code 0.
 */
using System.Diagnostics;

namespace Echo.PlatformBridge.Windows;

internal static class LauncherLifetime
{
    public static Process? WatchOwner()
    {
        var raw = Environment.GetEnvironmentVariable("ECHO_BRIDGE_LAUNCHER_PID");
        if (raw is null) return null;
        if (!int.TryParse(raw, out var pid) || pid <= 0 || pid == Environment.ProcessId) throw new ArgumentException("Invalid native helper launcher process");
        var owner = Process.GetProcessById(pid);
        try
        {
            _ = owner.SafeHandle; // keep the PID bound to this process identity.
            using var current = Process.GetCurrentProcess();
            // A launcher that started after this helper means the PID now names some other
            // process.
            if (owner.StartTime.ToUniversalTime() > current.StartTime.ToUniversalTime())
                throw new InvalidOperationException("Native helper launcher process was replaced");
            owner.Exited += static (_, _) => Environment.Exit(0);
            owner.EnableRaisingEvents = true;
            // This check comes after the subscription, so an exit that happened before
            // EnableRaisingEvents still ends the helper.
            if (owner.HasExited) Environment.Exit(0);
            return owner;
        }
        catch { owner.Dispose(); throw; }
    }
}
