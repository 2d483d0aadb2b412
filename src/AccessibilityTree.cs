/*
 * Immutable records describe an accessibility tree node and its screen bounds; the JsonIgnore
 * properties give null-safe views of the optional collections and a text-role check without adding
 * them to serialized output.
 */
using System.Text.Json.Serialization;

namespace Echo.PlatformBridge.Windows;

internal sealed record AccessibilityNode(
    string Role = "Group",
    string? Name = null,
    string? Description = null,
    string? Value = null,
    IReadOnlySet<string>? Classes = null,
    string? Identifier = null,
    AccessibilityBounds? Bounds = null,
    IReadOnlyList<AccessibilityNode>? Children = null,
    bool IsComplete = true
)
{
    [JsonIgnore]
    public IReadOnlySet<string> ClassSet { get; } = Classes ?? new HashSet<string>();

    [JsonIgnore]
    public IReadOnlyList<AccessibilityNode> ChildNodes => Children ?? [];

    [JsonIgnore]
    public bool IsTextContent => Role is "StaticText" or "TextField" or "Link";
}

internal sealed record AccessibilityBounds(int X, int Y, int Width, int Height);
