/*
 * Builds Teams windows whose Document holds a hangup-button Leave control plus the given content,
 * then checks speakers, participants and identity ambiguity. Tiles and overlays are 320 by 180
 * boxes at the given x.
 */
namespace Echo.PlatformBridge.Windows.Tests;

public class TeamsSnapshotFactoryTests
{
    private static AccessibilityNode Tile(string label, int x) =>
        new("Group", label, Bounds: new AccessibilityBounds(x, 0, 320, 180));

    private static AccessibilityNode Overlay(int x) =>
        new(Classes: new HashSet<string> { TeamsScraper.ActiveSpeakerClassMarker }, Bounds: new AccessibilityBounds(x, 0, 320, 180));

    private static TeamsSnapshot? Create(params AccessibilityNode[] content) =>
        new TeamsSnapshotFactory().Create(new BrowserWindowSnapshot(5, 42, "Microsoft Teams",
            new AccessibilityNode("Window", "Microsoft Teams", Children:
            [
                new AccessibilityNode("Document", "Standup", Children:
                    [new AccessibilityNode("Button", "Leave", Identifier: "hangup-button"), .. content]),
            ])));

    [Fact]
    public void TakesTheSpeakerFromAnOverlayOnItsTile()
    {
        AccessibilityNode[] tiles = [Tile("Ana Lima, muted", 0), Tile("Bruno Costa, unmuted", 330)];

        // An overlay 6 px right of Bruno's tile at 330 marks him as the speaker; one 15 px off
        // matches no tile.
        Assert.Equal(["Bruno Costa"], Create([.. tiles, Overlay(336)])!.Speakers);
        Assert.Empty(Create([.. tiles, Overlay(345)])!.Speakers);
        // Without that Document and its Leave button, the factory returns null.
        Assert.Null(new TeamsSnapshotFactory().Create(new BrowserWindowSnapshot(5, 42, "Microsoft Teams",
            new AccessibilityNode("Window", Children: tiles))));
    }

    [Fact]
    public void TakesTheSpeakerFromATextLabel()
    {
        var snapshot = Create(Tile("Ana Lima, muted", 0), new AccessibilityNode("Group", "Bruno Costa is active speaker"),
            new AccessibilityNode("StaticText", "Carla Dias is speaking"));

        // Only the "is active speaker" label names a speaker, and the "is speaking" text adds no
        // participant.
        Assert.Equal(["Bruno Costa"], snapshot!.Speakers);
        Assert.Equal(["Ana Lima", "Bruno Costa"], snapshot.Participants.Select(p => p.Name));
    }

    [Fact]
    public void ANameOnTwoFramesIsAmbiguous()
    {
        Assert.True(Create(Tile("Ana Lima, muted", 0), Tile("Ana Lima, muted", 330))!.IdentityAmbiguous);
        // One name on tiles at different places is ambiguous; two tiles with identical bounds are
        // not.
        Assert.False(Create(Tile("Ana Lima, muted", 0), Tile("Ana Lima, muted", 0))!.IdentityAmbiguous);
    }
}
