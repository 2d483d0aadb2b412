/*
 * Carries one read of a Meet call as a positional record implementing IPlatformSnapshot;
 * IdentityAmbiguous and IsPictureInPicture default to false when omitted, and the platform tags
 * are fixed.
 */
namespace Echo.PlatformBridge.Windows;

using System.Collections.Generic;

/// <summary>Immutable per-tick AX read of a Meet call.</summary>
internal sealed record MeetSnapshot(
    string MeetingUrl,
    int TabId,
    string? MeetingTitle,
    IReadOnlyList<BridgeParticipant> Participants,
    IReadOnlySet<string> Speakers,
    bool? LocalMicrophoneMuted,
    string? SelfTileId,
    bool IdentityAmbiguous = false,
    bool IsPictureInPicture = false) : IPlatformSnapshot
{
    public string Platform => "gmeet";
    public string SignalSource => "meet_ax";
    /// <summary>
    /// Initialized once per instance, and the same for every Meet snapshot.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; } = ["roster", "speaker", "mute"];
}
