/*
 * Reads a Teams meeting from an accessibility tree and reduces it to a snapshot of participant
 * names, active speakers, local microphone state, the local user's name and an identity-ambiguity
 * flag. LiveRoot picks the Document node that holds the call, and Scrape runs over a root. Scrape
 * builds name-deduplicated participant tiles from two passes (labelled gallery containers, then
 * MenuItem rows under a shared-content view). It marks speakers from outlines, frame-matching
 * overlays and "is speaking" text, and reads the mic button's command label. Every name passes
 * through one normalizer, so all sources agree on a single key per person.
 */
namespace Echo.PlatformBridge.Windows;

/// <summary>Microsoft Teams classic/new meeting scraper for the trusted UIA subtree.</summary>
internal sealed class TeamsScraper
{
    /// <summary>
    /// Class token Teams puts on a speaking tile's overlay; Scrape matches it against tile frames,
    /// and ParticipantTiles looks for it inside each tile.
    /// </summary>
    internal const string ActiveSpeakerClassMarker = "vdi-frame-occlusion";

    /// <summary>
    /// Largest per-edge difference, in bounds units, for two frames still to count as the same
    /// tile.
    /// </summary>
    private const int BoundsTolerance = 8;

    /// <summary>
    /// True when any node in the subtree, including the root, has the identifier "hangup-button",
    /// compared case-insensitively.
    /// </summary>
    public bool IsLiveMeeting(AccessibilityNode root)
    {
        return DescendantsAndSelf(root).Any(node => node.Identifier?.Equals("hangup-button", StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Returns the first Document node, in DescendantsAndSelf order, whose own subtree holds the
    /// hang-up button, or null when none does.
    /// </summary>
    public AccessibilityNode? LiveRoot(AccessibilityNode root)
    {
        // Active-call validation must not recurse into shared browsers or other
        // document content. A native Teams document with hangup-button is the
        // only canonical live root.
        return DescendantsAndSelf(root)
            .Where(node => node.Role.Equals("Document", StringComparison.Ordinal))
            .FirstOrDefault(IsLiveMeeting);
    }

    /// <summary>
    /// Tiles come back sorted and deduplicated by name. Overlays are collected once so each tile
    /// can be tested against every overlay frame.
    /// </summary>
    public TeamsPlatformSnapshot Scrape(AccessibilityNode root)
    {
        var participants = ParticipantTiles(root);
        var activeOverlays = DescendantsAndSelf(root)
            .Where(node => node.ClassSet.Contains(ActiveSpeakerClassMarker))
            .ToArray();
        // A tile is active if it was marked outlined while being built, or if some overlay's four
        // edges each lie within BoundsTolerance of the tile's edges.
        var activeSpeakers = participants
            .Where(tile => tile.IsOutlined || activeOverlays.Any(overlay => FramesRepresentSameTeamsTile(tile.Node.Bounds, overlay.Bounds)))
            .Select(tile => tile.Name)
            .ToHashSet(StringComparer.Ordinal);
        // Textual speaker labels can name someone with no tile, so they are merged after the
        // geometric results.
        activeSpeakers.UnionWith(TextualActiveSpeakers(root));
        var participantNames = participants.Select(tile => tile.Name).ToHashSet(StringComparer.Ordinal);
        // Adds textual-only speakers to the roster, which keeps ActiveSpeakerNames a subset of
        // ParticipantNames.
        participantNames.UnionWith(activeSpeakers);
        return new TeamsPlatformSnapshot(
            participantNames,
            activeSpeakers,
            LocalMicrophoneState(root),
            participants.FirstOrDefault(tile => tile.IsLocal)?.Name,
            HasAmbiguousIdentity(root));
    }

    /// <summary>
    /// A displayed participant, main-stage item, and sharing-stage item may
    /// share a name, but distinct frames must never collapse. A repeated
    /// name with a distinct frame inside one context is identity evidence
    /// that must fail closed rather than choose an arbitrary duplicate.
    /// </summary>
    private static bool HasAmbiguousIdentity(AccessibilityNode root)
    {
        // Separate maps for normal context and sharing stage, so the same person on a gallery tile
        // and in the shared-content roster is not reported as ambiguous.
        var byName = new Dictionary<string, AccessibilityNode>(StringComparer.OrdinalIgnoreCase);
        var byStage = new Dictionary<string, AccessibilityNode>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<(AccessibilityNode Node, bool Sharing)>();
        stack.Push((root, false));
        while (stack.TryPop(out var item))
        {
            // The sharing flag is inherited by every descendant pushed from this node.
            var isSharingStage = item.Sharing || Values(item.Node).Any(value =>
                value.Equals("Shared content view", StringComparison.OrdinalIgnoreCase));
            // Text-content nodes never count. In a sharing stage, a MenuItem with no participant
            // marker still counts by its first non-blank value.
            var displayed = !item.Node.IsTextContent
                ? Values(item.Node).FirstOrDefault(IsParticipantDescription) ??
                    (isSharingStage && item.Node.Role == "MenuItem"
                        ? Values(item.Node).FirstOrDefault()
                        : null)
                : null;
            // For example, two non-sharing nodes labelled "Ana Li, muted" with different frames
            // both normalize to "Ana Li", and the second returns true.
            if (displayed is not null && NormalizeParticipantName(displayed) is { } name)
            {
                var map = isSharingStage ? byStage : byName;
                if (map.TryGetValue(name, out var existing))
                {
                    // Returning to the same physical tile during a fresh walk
                    // is not new identity evidence. A second simultaneous node
                    // with the same name but a different frame is ambiguous.
                    if (ReferenceEquals(existing, item.Node) ||
                        existing.Bounds is { Width: > 0, Height: > 0 } && existing.Bounds == item.Node.Bounds)
                        continue;
                    return true;
                }
                map[name] = item.Node;
                // The walk does not descend below a recognised participant node, so labels nested
                // inside a tile are not counted as a second identity.
                continue;
            }
            foreach (var child in item.Node.ChildNodes)
                stack.Push((child, isSharingStage));
        }
        return false;
    }

    public string? MeetingTitle(AccessibilityNode root)
    {
        // Name is tried before Description. Blank values and the bare application name are
        // skipped, so a window with no title gives null.
        foreach (var candidate in new[] { root.Name, root.Description })
        {
            var value = candidate?.Trim();
            if (!string.IsNullOrWhiteSpace(value) && !value.Equals("Microsoft Teams", StringComparison.OrdinalIgnoreCase))
                return value;
        }
        return null;
    }

    /// <summary>Current Teams gallery tiles exposed under the native UIA document.</summary>
    private static IReadOnlyList<TeamsParticipantTile> ParticipantTiles(AccessibilityNode root)
    {
        // Ordinal keys, so names differing only in case are kept as separate participants here.
        var byName = new Dictionary<string, TeamsParticipantTile>(StringComparer.Ordinal);

        foreach (var container in DescendantsAndSelf(root))
        {
            if (container.IsTextContent)
                continue;
            // Values yields Name, Description, Value in that order, so a participant label in Name
            // wins.
            var label = Values(container).FirstOrDefault(IsParticipantDescription);
            if (label is null)
                continue;
            var name = NormalizeParticipantName(label);
            if (name is null)
                continue;

            // In this pass a tile is outlined only when some node in its subtree carries the
            // active-speaker class.
            AddParticipantCandidate(byName, new TeamsParticipantTile(
                name,
                container,
                IsLocalParticipantLabel(label),
                Contains(container, child =>
                    child.ClassSet.Contains(ActiveSpeakerClassMarker))));
        }

        // Teams' shared-content roster is non-clickable text plus MenuItem
        // rows; every row represents a visible participant panel, not the
        // presenter's shared document. Use the same deterministic identity
        // dedupe so a person is one participant however many surfaces show them.
        var sharingRows = DescendantsAndSelf(root)
            .Where(node => Values(node).Any(value =>
                value.Equals("Shared content view", StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        foreach (var sharingRow in sharingRows)
        {
            // If sharing rows nest, inner MenuItems are visited once per enclosing row. The repeat
            // has equal area and does not replace the stored tile.
            var stageDescendants = DescendantsAndSelf(sharingRow);
            foreach (var menuItem in stageDescendants)
            {
                if (!menuItem.Role.Equals("MenuItem", StringComparison.Ordinal))
                    continue;
                // Uses the first non-null field rather than the first non-blank one, so a row
                // whose Name is empty is dropped by NormalizeParticipantName.
                var label = menuItem.Name ?? menuItem.Description ?? menuItem.Value;
                if (label is null)
                    continue;
                var name = NormalizeParticipantName(label);
                if (name is null)
                    continue;
                var candidate = new TeamsParticipantTile(
                    name,
                    menuItem,
                    IsLocalParticipantLabel(label),
                    Contains(menuItem, child =>
                        child.ClassSet.Contains(ActiveSpeakerClassMarker)) ||
                    HasLightMeetingSpeakerOutline(menuItem));
                AddParticipantCandidate(byName, candidate, preferGeometry: true);
            }
        }

        // Sorting gives a stable order, which also decides which local tile Scrape reports as the
        // self name.
        return byName.Values
            .OrderBy(tile => tile.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Light Teams meetings can distinguish a tile by a duplicate, frame-sized
    /// anonymous Fluent border node without the log-documented highlight class.
    /// This purely geometric match is scoped to the tile being classified, so
    /// simply being a participant panel is never sufficient to become active.
    /// </summary>
    private static bool HasLightMeetingSpeakerOutline(AccessibilityNode tile)
    {
        // Counts only childless, text-free fui-Flex nodes whose frame matches the tile within
        // tolerance. Two or more with exactly equal bounds count as an outline. A tile without
        // usable bounds can never match.
        return DescendantsAndSelf(tile)
            .Where(node => node.ChildNodes.Count == 0 &&
                !Values(node).Any() &&
                node.ClassSet.Contains("fui-Flex") &&
                FramesRepresentSameTeamsTile(tile.Bounds, node.Bounds))
            .Select(node => node.Bounds)
            .Where(bounds => bounds is not null)
            .GroupBy(bounds => (bounds!.X, bounds.Y, bounds.Width, bounds.Height))
            .Any(group => group.Count() >= 2);
    }

    /// <summary>
    /// Merges one candidate into the per-name map. The stored node may come from either source, but
    /// the flags always combine both.
    /// </summary>
    private static void AddParticipantCandidate(
        IDictionary<string, TeamsParticipantTile> byName,
        TeamsParticipantTile candidate,
        bool preferGeometry = false)
    {
        if (!byName.TryGetValue(candidate.Name, out var existing))
        {
            byName[candidate.Name] = candidate;
            return;
        }

        // Keep exactly one tile per participant identity, preferring a newly
        // outlined tile, then one that has a frame, and for sharing-menu rows
        // the larger frame.
        var keepCandidate = !existing.IsOutlined && candidate.IsOutlined ||
            existing.Node.Bounds is null && candidate.Node.Bounds is not null ||
            (preferGeometry && BoundsArea(candidate.Node.Bounds) > BoundsArea(existing.Node.Bounds));
        var winner = keepCandidate ? candidate : existing;

        // A merged record keeps IsLocal and IsOutlined if either side had them, so choosing a
        // larger frame never drops speaker or self evidence.
        byName[candidate.Name] = winner with
        {
            IsLocal = existing.IsLocal || candidate.IsLocal,
            IsOutlined = existing.IsOutlined || candidate.IsOutlined
        };
    }

    /// <summary>
    /// Widens to long before multiplying and clamps negative sizes to zero, so null or inverted
    /// bounds have area 0.
    /// </summary>
    private static long BoundsArea(AccessibilityBounds? bounds)
        => bounds is null ? 0 : Math.Max(0, (long)bounds.Width) * Math.Max(0, bounds.Height);

    /// <summary>
    /// Decides whether a label looks like a participant tile description rather than a control or
    /// caption. Any one marker is enough.
    /// </summary>
    private static bool IsParticipantDescription(string value)
    {
        // Self-view labels are the most specific source of the local name and
        // are checked first.
        if (value.StartsWith("Myself video, ", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("(You)", StringComparison.OrdinalIgnoreCase))
            return true;

        string[] markers =
        [
            "context menu is available",
            "has context menu",
            ", muted",
            ", unmuted",
            ", has control of production tools",
            " external unfamiliar",
            ", poor network",
            ", bad network",
            ", good network"
        ];

        return markers.Any(marker => value.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the same two self-view tests as the first check in IsParticipantDescription.
    /// </summary>
    private static bool IsLocalParticipantLabel(string value)
        => value.StartsWith("Myself video, ", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("(You)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Current Teams publishes "&lt;Name&gt; is active speaker".
    /// Do not substitute a position heuristic.
    /// </summary>
    private static HashSet<string> TextualActiveSpeakers(AccessibilityNode root)
    {
        // Example: "Ana Li is active speaker" ends with the first suffix; slicing it off leaves
        // "Ana Li", which is normalized before it is added.
        var names = new HashSet<string>(StringComparer.Ordinal);
        string[] suffixes = [" is active speaker", " is speaking"];
        foreach (var node in DescendantsAndSelf(root))
        {
            // Skipped for the same reason as in ParticipantTiles, so labels that are only text
            // content cannot add speakers.
            if (node.IsTextContent)
                continue;
            foreach (var value in Values(node))
            {
                foreach (var suffix in suffixes)
                {
                    if (value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) &&
                        NormalizeParticipantName(value[..^suffix.Length]) is { } name)
                        names.Add(name);
                }
            }
        }
        return names;
    }

    private static bool IsTextualSpeakerLabel(string value)
        => value.Equals("speaking", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("active speaker", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(" is speaking", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(" is active speaker", StringComparison.OrdinalIgnoreCase);

    private static bool FramesRepresentSameTeamsTile(AccessibilityBounds? tile, AccessibilityBounds? overlay)
    {
        // Only the tile must have a positive size. Example: tile (100,100,200,150) and overlay
        // (104,97,198,155) differ by 4, 3, 2 and 2 on the four edges, all ≤ 8, so true.
        if (tile is null || overlay is null || tile.Width <= 0 || tile.Height <= 0)
            return false;
        return Math.Abs(overlay.X - tile.X) <= BoundsTolerance
            && Math.Abs(overlay.Y - tile.Y) <= BoundsTolerance
            && Math.Abs(overlay.X + overlay.Width - (tile.X + tile.Width)) <= BoundsTolerance
            && Math.Abs(overlay.Y + overlay.Height - (tile.Y + tile.Height)) <= BoundsTolerance;
    }

    private static bool? LocalMicrophoneState(AccessibilityNode root)
    {
        // Takes the first node whose identifier is either known mic-button id, compared
        // case-insensitively.
        var button = DescendantsAndSelf(root).FirstOrDefault(node =>
            node.Identifier?.Equals("mic-button", StringComparison.OrdinalIgnoreCase) == true ||
            node.Identifier?.Equals("microphone-button", StringComparison.OrdinalIgnoreCase) == true);
        if (button is null)
            return null;

        // Labels are trimmed and lower-cased so the prefix tests below can use ordinal comparison.
        var labels = Values(button).Select(value => value.Trim().ToLowerInvariant()).ToArray();
        // Microsoft names the meeting command for the next action's safe
        // target. A muted microphone offers an unmute command.
        if (labels.Any(label => label.StartsWith("unmute", StringComparison.Ordinal)))
            return true;
        if (labels.Any(label => label.StartsWith("mute", StringComparison.Ordinal)))
            return false;
        // Null means unknown: no button, or no label starting with either command word.
        return null;
    }

    private static string? NormalizeParticipantName(string value)
    {
        // Example: "Ana Li (You), muted, has context menu" becomes "Ana Li, muted, has context
        // menu". The earliest marker is ", muted" at index 6, giving "Ana Li".
        var name = value.Replace("Myself video, ", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" (You)", "", StringComparison.OrdinalIgnoreCase)
            .Trim();
        // The earliest index of any suffix marker wins. DefaultIfEmpty gives the full length when
        // none is found, so the name is kept whole.
        var markerIndex = new[]
        {
            ", muted",
            ", unmuted",
            ", context menu",
            ", has context menu",
            ", has control of production tools",
            " external unfamiliar",
            ", organizer",
            ", presenter",
            ", attendee",
            ", poor network",
            ", bad network",
            ", good network",
            ", video on",
            ", video off",
            ", video is on",
            ", video is off",
            ", camera on",
            ", camera off",
            ", screen sharing",
            ", sharing screen",
            ", hand raised"
        }.Select(marker => name.IndexOf(marker, StringComparison.OrdinalIgnoreCase))
         .Where(index => index >= 0)
         .DefaultIfEmpty(name.Length)
         .Min();
        name = name[..markerIndex].Trim();
        // Rejects empty names, names over 80 characters, names with no letter, and names of more
        // than 8 whitespace-separated words. The null separator splits on whitespace.
        if (name.Length is 0 or > 80 ||
            !name.Any(char.IsLetter) ||
            name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length > 8)
            return null;

        // Substring match, so a name such as "Team meeting room" is also rejected because it
        // contains "meeting".
        var blocked = new[]
        {
            "microsoft teams",
            "meeting",
            "participant",
            "microphone",
            "camera",
            "more options",
            "leave call",
            "call controls",
            "network strength",
            "raise hand",
            "share content",
            "shared content view",
            "settings",
            "context menu is available",
            "has context menu",
            "in this meeting"
        };
        return name.Equals("leave", StringComparison.OrdinalIgnoreCase) ||
            blocked.Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase))
            ? null
            : name;
    }

    private static bool Contains(AccessibilityNode root, Func<AccessibilityNode, bool> predicate)
        => DescendantsAndSelf(root).Any(predicate);

    private static IEnumerable<AccessibilityNode> DescendantsAndSelf(AccessibilityNode root)
        => MeetScraper.DescendantsAndSelf(root);

    /// <summary>
    /// Yields only non-blank fields, in Name, Description, Value order, and nothing for a node with
    /// all three blank.
    /// </summary>
    private static IEnumerable<string> Values(AccessibilityNode node)
    {
        if (!string.IsNullOrWhiteSpace(node.Name)) yield return node.Name;
        if (!string.IsNullOrWhiteSpace(node.Description)) yield return node.Description;
        if (!string.IsNullOrWhiteSpace(node.Value)) yield return node.Value;
    }

    /// <summary>
    /// Immutable per-name tile; AddParticipantCandidate uses with-expressions to merge flags.
    /// </summary>
    private sealed record TeamsParticipantTile(
        string Name,
        AccessibilityNode Node,
        bool IsLocal,
        bool IsOutlined);
}

/// <summary>
/// Immutable result of one Scrape. LocalMicrophoneMuted is true when muted, false when unmuted, and
/// null when unknown. SelfName is null when no tile was marked local.
/// </summary>
internal sealed record TeamsPlatformSnapshot(
    IReadOnlySet<string> ParticipantNames,
    IReadOnlySet<string> ActiveSpeakerNames,
    bool? LocalMicrophoneMuted,
    string? SelfName,
    // A name that identifies two distinct Teams objects in one logical
    // context cannot safely receive a name-only key.
    bool IdentityAmbiguous = false);
