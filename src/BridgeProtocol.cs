/*
 * Declares the data passed across the bridge: a snapshot of participant and speaker names with
 * nullable microphone state, a participant keyed by tile id, and an interface whose members
 * describe one captured meeting tab.
 */
namespace Echo.PlatformBridge.Windows;

internal sealed record PlatformSnapshot(
    IReadOnlySet<string> ParticipantNames,
    IReadOnlySet<string> ActiveSpeakerNames,
    bool? LocalMicrophoneMuted,
    string? SelfName = null,
    bool IdentityAmbiguous = false
);

internal sealed record BridgeParticipant(
    string TileId,
    string Name
);

internal interface IPlatformSnapshot
{
    string Platform { get; }
    string SignalSource { get; }
    IReadOnlyList<string> Capabilities { get; }
    string MeetingUrl { get; }
    int TabId { get; }
    string? MeetingTitle { get; }
    IReadOnlyList<BridgeParticipant> Participants { get; }
    IReadOnlySet<string> Speakers { get; }
    bool? LocalMicrophoneMuted { get; }
    string? SelfTileId { get; }
    bool IdentityAmbiguous { get; }

    /// <summary>
    /// Default interface member, so an implementation that declares no property of its own reports
    /// false.
    /// </summary>
    public bool IsPictureInPicture => false;
}
