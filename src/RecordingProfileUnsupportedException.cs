namespace Echo.PlatformBridge.Windows;

/// <summary>The media encoder cannot produce the requested recording profile.</summary>
internal sealed class RecordingProfileUnsupportedException(string message) : Exception(message);
