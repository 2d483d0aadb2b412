namespace Echo.PlatformBridge.Windows;

/// <summary>One read of a top-level window: its owning process, native handle, title and accessibility tree.</summary>
internal sealed record BrowserWindowSnapshot(
    int ProcessId,
    nint WindowHandle,
    string? Title,
    AccessibilityNode Root);
