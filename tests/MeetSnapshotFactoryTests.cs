/*
 * Builds accessibility trees by hand: a Window holds Document nodes whose name is the tab title
 * and whose Value is the address. Each Document has a Leave call button and one participant tile.
 * The tests check how MeetSnapshotFactory picks a meeting, flags identity conflicts, and reads
 * picture-in-picture and microphone state.
 */
namespace Echo.PlatformBridge.Windows.Tests;

public class MeetSnapshotFactoryTests
{
    private static AccessibilityNode Node(string role, string? name = null, params AccessibilityNode[] children) =>
        new(role, name, Children: children);

    private static AccessibilityNode Call(string title, string url, params AccessibilityNode[] controls) =>
        new("Document", title, Value: url, Children:
        [
            Node("Button", "Leave call"),
            new AccessibilityNode(Classes: new HashSet<string> { MeetScraper.ParticipantTileClassMarker },
                Children: [Node("StaticText", "Ana Lima")]),
            .. controls,
        ]);

    private static BrowserWindowSnapshot Window(params AccessibilityNode[] documents) =>
        new(7, 11, "Google Chrome", Node("Window", "Google Chrome", documents));

    [Fact]
    public void TwoMeetingsConflictUnlessTheExpectedOneIsNamed()
    {
        var factory = new MeetSnapshotFactory();
        var window = Window(Call("Meet - abc-defg-hij", "https://meet.google.com/abc-defg-hij"),
            Call("Meet - xyz-wxyz-xyz", "https://meet.google.com/xyz-wxyz-xyz"));

        // With two meetings in one window and no expected URL, there is no snapshot and the
        // conflict flag is set.
        Assert.Null(factory.Create(window));
        Assert.True(factory.HasIdentityConflict);

        Assert.Equal("https://meet.google.com/xyz-wxyz-xyz", factory.Create(window, "https://meet.google.com/xyz-wxyz-xyz")?.MeetingUrl);
        // The flag is recomputed on each Create, so naming one of the meetings clears it.
        Assert.False(factory.HasIdentityConflict);

        // An expected URL that matches neither meeting gives null without a conflict.
        Assert.Null(factory.Create(window, "https://meet.google.com/aaa-bbbb-ccc"));
        Assert.False(factory.HasIdentityConflict);

        // A title and an address that name different meetings.
        Assert.Null(factory.Create(Window(Call("Meet - abc-defg-hij", "https://meet.google.com/xyz-wxyz-xyz"))));
        Assert.True(factory.HasIdentityConflict);

        // An address on another host also conflicts with the title.
        Assert.Null(factory.Create(Window(Call("Meet - abc-defg-hij", "https://evil.example/abc-defg-hij"))));
        Assert.True(factory.HasIdentityConflict);
    }

    [Fact]
    public void ReportsPictureInPicture()
    {
        var factory = new MeetSnapshotFactory();
        const string url = "https://meet.google.com/abc-defg-hij";

        Assert.False(factory.Create(Window(Call("Meet - abc-defg-hij", url)))!.IsPictureInPicture);
        Assert.True(factory.Create(Window(Call("Meet - abc-defg-hij", url, Node("Button", "Bring the call back here"))))!.IsPictureInPicture);
    }

    [Theory]
    [InlineData(new[] { "Turn off microphone (ctrl + d)" }, false)]
    [InlineData(new[] { "Unmute microphone" }, true)]
    [InlineData(new[] { "Turn on microphone", "Mute microphone" }, null)]
    [InlineData(new string[0], null)]
    public void ReadsTheOwnMicrophoneFromItsButtons(string[] buttons, bool? muted)
    {
        var controls = buttons.Select(label => Node("Button", label)).ToArray();
        var snapshot = new MeetSnapshotFactory().Create(Window(Call("Meet - abc-defg-hij", "https://meet.google.com/abc-defg-hij", controls)));

        Assert.Equal(muted, snapshot!.LocalMicrophoneMuted);
    }
}
