/*
 * Carries one read of a Teams call with the same shape as the Meet record, minus the
 * picture-in-picture flag; IdentityAmbiguous defaults to false.
 */
namespace Echo.PlatformBridge.Windows;

using System.Collections.Generic;

/// <summary>Immutable per-tick AX read of a Teams call.</summary>
internal sealed record TeamsSnapshot(
    string MeetingUrl,
    int TabId,
    string? MeetingTitle,
    IReadOnlyList<BridgeParticipant> Participants,
    IReadOnlySet<string> Speakers,
    bool? LocalMicrophoneMuted,
    string? SelfTileId,
    bool IdentityAmbiguous = false) : IPlatformSnapshot
{
    public string Platform => "teams";
    public string SignalSource => "teams_ax";
    /// <summary>
    /// Initialized once per instance, with the same three capabilities as Meet snapshots.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; } = ["roster", "speaker", "mute"];
}
