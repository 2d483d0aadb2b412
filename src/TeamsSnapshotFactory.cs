/*
 * Builds a TeamsSnapshot from one window read. The scraper finds the live meeting root, and
 * participant names are sorted ordinally. Each name, and the local user's name, gets a tile id
 * hashed from its lowercase form, so a name gives the same id in any window or run. The meeting
 * address is built from the process id and window handle, as in teams:9120:657930.
 */
namespace Echo.PlatformBridge.Windows;

/// <summary>
/// Combines one confirmed Teams window with the active-speaker evidence scraped
/// from it. Returns null when the window's accessibility tree is incomplete or
/// no live meeting root can be found.
/// </summary>
internal sealed class TeamsSnapshotFactory
{
    private readonly TeamsScraper _scraper = new();
    public TeamsSnapshot? Create(BrowserWindowSnapshot window)
    {
        if (!window.Root.IsComplete) return null;
        var liveRoot = _scraper.LiveRoot(window.Root);
        if (liveRoot is null) return null;
        var scraped = _scraper.Scrape(liveRoot);
        var names = scraped.ParticipantNames.Order(StringComparer.Ordinal).ToArray();
        var participants = names.Select(name => new BridgeParticipant(TeamsTileId(name), name)).ToArray();
        return new TeamsSnapshot($"teams:{window.ProcessId}:{window.WindowHandle}", window.ProcessId,
            _scraper.MeetingTitle(liveRoot),
            participants, scraped.ActiveSpeakerNames, scraped.LocalMicrophoneMuted,
            scraped.SelfName is null ? null : TeamsTileId(scraped.SelfName), scraped.IdentityAmbiguous);
    }

    internal static string TeamsTileId(string name)
    {
        return "teams-ia2-" + Base36(StableHash(name.ToLowerInvariant()));
    }

    private static ulong StableHash(string value)
    {
        ulong hash = 5381;
        // The hash multiplies by 33 and adds each UTF-16 char, wrapping at 2^64. For example, "ab"
        // gives 5381·33+97 = 177670, then 177670·33+98 = 5863208.
        foreach (var character in value) hash = unchecked(hash * 33 + character);
        return hash;
    }

    private static string Base36(ulong value)
    {
        if (value == 0) return "0";
        var digits = new Stack<char>();
        const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        while (value > 0) { digits.Push(alphabet[(int)(value % 36)]); value /= 36; }
        return new string(digits.ToArray());
    }
}
