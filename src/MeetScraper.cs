/*
 * Reads a browser accessibility tree of a Meet call and derives the people present, who is
 * speaking, the local microphone state, the local user's name and whether names collide. Scrape
 * runs independent passes over the same root and merges speakers and the self name into the
 * participant set. Most name lookups go through Names, a depth-bounded breadth-first search that
 * prefers StaticText nodes and otherwise falls back to the first plausible label. IsPlausibleName
 * filters out control and status labels. Every walk uses explicit stacks or queues, and no state
 * is kept between calls beyond the static regex and role set.
 */
using System.Text.RegularExpressions;

namespace Echo.PlatformBridge.Windows;

internal sealed class MeetScraper
{
    internal const string ParticipantTileClassMarker = "dkjMxf";
    internal const string SelfRosterItemClassMarker = "cxdMu";
    internal const string ActiveSpeakerClassMarker = "kssMZb";
    /// <summary>
    /// Matches a trailing "(You)" optionally followed by " is speaking", so NormalizeName turns
    /// "Ana (You) is speaking" into "Ana".
    /// </summary>
    private static readonly Regex SelfSuffix = new(
        @"\s*\(You\)(?: is speaking)?\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Nodes with these roles never supply the fallback label in Names, but their StaticText
    /// descendants are still collected.
    /// </summary>
    private static readonly HashSet<string> IgnoredNameRoles = new(StringComparer.Ordinal)
    {
        "Button", "CheckBox", "ComboBox", "Link", "MenuItem", "TextField"
    };

    /// <summary>
    /// Any non-text node with a label equal to "leave call" or "call controls", ignoring case,
    /// counts as evidence that the call UI is showing.
    /// </summary>
    public bool IsLiveMeeting(AccessibilityNode root) =>
        Contains(root, node => !node.IsTextContent && Values(node).Any(value =>
            value.Equals("leave call", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("call controls", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Uses an exact ordinal match, so a label differing in case or spacing gives false.
    /// </summary>
    public bool IsPictureInPicture(AccessibilityNode root) =>
        Contains(root, node => node.Role == "Button" && Values(node).Contains(
            "Bring the call back here", StringComparer.Ordinal));

    public PlatformSnapshot Scrape(AccessibilityNode root)
    {
        var active = ActiveSpeakers(root);
        var names = ParticipantNames(root);
        // A speaker found only through an indicator, and not in any tile, is still counted as a
        // participant.
        names.UnionWith(active);
        var self = SelfName(root);
        if (self is not null) names.Add(self);
        return new PlatformSnapshot(names, active, LocalMicrophoneState(root), self, HasAmbiguousIdentity(root));
    }

    private static bool? LocalMicrophoneState(AccessibilityNode root)
    {
        // Every distinct state seen is collected, so two buttons that disagree leave both true and
        // false in the set.
        var states = new HashSet<bool>();
        foreach (var node in DescendantsAndSelf(root))
        {
            if (!node.Role.Equals("Button", StringComparison.Ordinal)) continue;
            foreach (var label in Values(node).Select(NormalizeLabel))
            {
                // A button offering to turn on or unmute means the microphone is currently off,
                // recorded as true because the factory passes this value on as the muted flag.
                if (label.StartsWith("turn on microphone", StringComparison.Ordinal) ||
                    label.StartsWith("unmute microphone", StringComparison.Ordinal)) states.Add(true);
                else if (label.StartsWith("turn off microphone", StringComparison.Ordinal) ||
                    label.StartsWith("mute microphone", StringComparison.Ordinal)) states.Add(false);
            }
        }
        // Returns null when no microphone button is found or the labels contradict each other.
        return states.Count == 1 ? states.Single() : null;
    }

    private static HashSet<string> ActiveSpeakers(AccessibilityNode root)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // Each stack entry carries its ancestor chain so NearestNames can climb upward without
        // parent links.
        var stack = new Stack<(AccessibilityNode Node, IReadOnlyList<AccessibilityNode> Ancestors)>();
        stack.Push((root, Array.Empty<AccessibilityNode>()));
        while (stack.TryPop(out var item))
        {
            if (IsActiveSpeakerIndicator(item.Node))
            {
                // A name stated in the indicator's own label wins, for example "Ana is speaking"
                // becomes "Ana". Otherwise the name is inferred from the surrounding nodes.
                var explicitName = Values(item.Node)
                    .Where(label => label.EndsWith(" is speaking", StringComparison.OrdinalIgnoreCase))
                    .Select(label => label[..^" is speaking".Length])
                    .Select(NormalizeName)
                    .FirstOrDefault(name => name is not null && IsPlausibleName(name));
                if (explicitName is not null) result.Add(explicitName);
                else result.UnionWith(NearestNames(item.Node, item.Ancestors));
            }
            // A new array is built for each node, so sibling subtrees never share a chain.
            // Children are pushed in reverse so they pop in document order.
            var chain = item.Ancestors.Append(item.Node).ToArray();
            foreach (var child in item.Node.ChildNodes.Reverse())
                stack.Push((child, chain));
        }
        return result;
    }

    /// <summary>
    /// Reports ambiguity when the same name, ignoring case, appears twice among tiles or twice
    /// among self roster items. The subtree of a matching node is not descended further, so a
    /// nested marker inside it is not counted again.
    /// </summary>
    private static bool HasAmbiguousIdentity(AccessibilityNode root)
    {
        var tiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<AccessibilityNode>();
        stack.Push(root);
        while (stack.TryPop(out var node))
        {
            var tile = node.ClassSet.Contains(ParticipantTileClassMarker);
            if (tile || node.ClassSet.Contains(SelfRosterItemClassMarker))
            {
                foreach (var name in Names(node, 8))
                    if (!(tile ? tiles : selves).Add(name)) return true;
                continue;
            }
            foreach (var child in node.ChildNodes) stack.Push(child);
        }
        return false;
    }

    private static HashSet<string> ParticipantNames(AccessibilityNode root)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in DescendantsAndSelf(root))
        {
            if (node.ClassSet.Contains(ParticipantTileClassMarker))
                names.UnionWith(Names(node, 8));
            // Text nodes are skipped for control descriptions, but a text node that is also a tile
            // still contributed its names above.
            if (node.IsTextContent) continue;
            foreach (var value in Values(node))
            {
                var pinned = ParticipantNameFromControlDescription(value);
                if (pinned is not null) names.Add(pinned);
            }
        }
        return names;
    }

    private static string? SelfName(AccessibilityNode root)
    {
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in DescendantsAndSelf(root))
        {
            if (!node.ClassSet.Contains(ParticipantTileClassMarker) &&
                !node.ClassSet.Contains(SelfRosterItemClassMarker)) continue;
            // A tile or roster item counts as the local user only if some node inside it carries
            // the "(You)" suffix.
            if (!DescendantsAndSelf(node).SelectMany(Values).Any(value => SelfSuffix.IsMatch(value)))
                continue;
            candidates.UnionWith(Names(node, 8));
        }
        // Null when no such container exists or when they yield more than one distinct name, so an
        // uncertain self is not reported.
        return candidates.Count == 1 ? candidates.Single() : null;
    }

    private static string? ParticipantNameFromControlDescription(string description)
    {
        // English-only Meet affordance patterns.
        foreach (var pattern in new (string Prefix, string Suffix)[]
                 {
                     ("Pin ", " to your main screen"),
                     ("Unpin ", " from your main screen"),
                     ("Mute ", "'s microphone")
                 })
        {
            // For example "Mute Ana's microphone" yields "Ana". If the extracted text is not a
            // plausible name, the remaining patterns are still tried.
            if (!description.StartsWith(pattern.Prefix, StringComparison.Ordinal) ||
                !description.EndsWith(pattern.Suffix, StringComparison.Ordinal)) continue;
            var name = NormalizeName(description[pattern.Prefix.Length..^pattern.Suffix.Length]);
            if (name is not null && IsPlausibleName(name)) return name;
        }
        return null;
    }

    private static bool IsActiveSpeakerIndicator(AccessibilityNode node)
    {
        // A tile carrying both markers is an indicator whatever its labels say.
        if (node.ClassSet.Contains(ParticipantTileClassMarker) &&
            node.ClassSet.Contains(ActiveSpeakerClassMarker)) return true;
        if (node.IsTextContent) return false;
        return Values(node).Select(NormalizeLabel).Any(value =>
            value == "speaking" || value == "active speaker" ||
            value.EndsWith(" is speaking", StringComparison.Ordinal));
    }

    private static IReadOnlySet<string> NearestNames(
        AccessibilityNode marker, IReadOnlyList<AccessibilityNode> ancestors)
    {
        // Only infer identity from the immediate participant presentation. Do
        // not climb to a larger tile that may contain multiple roster items.
        foreach (var node in new[] { marker }.Concat(ancestors.Reverse().Take(4)))
        {
            // Checks the marker first, then up to four ancestors from nearest outward. It stops at
            // the first node naming exactly one person. More than one name, or reaching a tile
            // without a single name, gives an empty set.
            var names = Names(node, 8);
            if (names.Count == 1) return names;
            if (names.Count > 1 || node.ClassSet.Contains(ParticipantTileClassMarker))
                return new HashSet<string>();
        }
        return new HashSet<string>();
    }

    /// <summary>
    /// The root is depth 0, so a maximumDepth of 8 covers nine levels.
    /// </summary>
    private static HashSet<string> Names(AccessibilityNode root, int maximumDepth)
    {
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        string? fallback = null;
        var queue = new Queue<(AccessibilityNode Node, int Depth)>();
        queue.Enqueue((root, 0));
        while (queue.TryDequeue(out var item))
        {
            if (item.Node.Role.Equals("StaticText", StringComparison.Ordinal))
            {
                // For StaticText, Value is used when non-blank, otherwise Name.
                var text = NormalizeName(string.IsNullOrWhiteSpace(item.Node.Value) ? item.Node.Name ?? "" : item.Node.Value);
                if (text is not null && IsPlausibleName(text)) candidates.Add(text);
            }
            // The fallback is the first plausible label in breadth-first order among non-ignored
            // roles. It is used only when no StaticText name qualifies.
            if (fallback is null && !IgnoredNameRoles.Contains(item.Node.Role))
            {
                fallback = Values(item.Node).Select(NormalizeName)
                    .FirstOrDefault(candidate => candidate is not null && IsPlausibleName(candidate));
            }
            // Nodes at the depth limit are still examined, but their children are not queued.
            if (item.Depth >= maximumDepth) continue;
            foreach (var child in item.Node.ChildNodes)
                queue.Enqueue((child, item.Depth + 1));
        }
        if (candidates.Count == 0 && fallback is not null) candidates.Add(fallback);
        return candidates;
    }

    /// <summary>
    /// Rejects empty text, text over 80 characters, text with no letters, text of more than eight
    /// whitespace-separated words, bare speaking labels, and anything containing a UI term below.
    /// </summary>
    private static bool IsPlausibleName(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Equals("speaking", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("active speaker", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Length > 80 || trimmed.Length == 0 ||
            !trimmed.Any(char.IsLetter) || trimmed.Split(default(char[]?),
                StringSplitOptions.RemoveEmptyEntries).Length > 8) return false;

        // Terms are matched as case-insensitive substrings, so a real name containing one of them
        // is rejected as well. "pin " keeps its trailing space to avoid matching inside longer
        // words.
        string[] disallowedTerms =
        {
            "google meet", "meeting", "participant", "microphone", "camera",
            "captions", "more options", "present now", "leave call", "call controls",
            "pin ", "unpin ", "click to", "your own", "others might", "turn on",
            "turn off", "share screen", "raise hand", "send a reaction", "meeting tools",
            "chat with everyone", "your presentation", "audio settings", "in call",
            "contributors", "network strength"
        };
        return !disallowedTerms.Any(term =>
            trimmed.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private static string? NormalizeName(string value)
    {
        var result = value.Trim();
        if (result.EndsWith(" is speaking", StringComparison.OrdinalIgnoreCase))
            result = result[..^" is speaking".Length];
        // Stripping can leave nothing, for example "(You)" alone, which returns null.
        result = SelfSuffix.Replace(result, "").Trim();
        return result.Length is 0 ? null : result;
    }

    private static string NormalizeLabel(string value) => value.Trim().ToLowerInvariant();

    /// <summary>
    /// Yields Name, then Description, then Value, skipping blank ones. This order sets which label
    /// wins in FirstOrDefault callers.
    /// </summary>
    private static IEnumerable<string> Values(AccessibilityNode node)
    {
        if (!string.IsNullOrWhiteSpace(node.Name)) yield return node.Name;
        if (!string.IsNullOrWhiteSpace(node.Description)) yield return node.Description;
        if (!string.IsNullOrWhiteSpace(node.Value)) yield return node.Value;
    }

    private static bool Contains(AccessibilityNode root, Func<AccessibilityNode, bool> predicate) =>
        DescendantsAndSelf(root).Any(predicate);

    /// <summary>
    /// Lazy depth-first pre-order walk. Children are pushed in order and therefore popped in
    /// reverse, which is fine for callers that only test or collect.
    /// </summary>
    internal static IEnumerable<AccessibilityNode> DescendantsAndSelf(AccessibilityNode root)
    {
        var stack = new Stack<AccessibilityNode>();
        stack.Push(root);
        while (stack.TryPop(out var node))
        {
            yield return node;
            foreach (var child in node.ChildNodes) stack.Push(child);
        }
    }
}
