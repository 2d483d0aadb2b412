/*
 * Binds to the launcher first, then dispatches on the command line. The meet and teams commands
 * read one JSON window snapshot per stdin line and write one JSON line per usable input until
 * stdin ends. The transcode, validate-duration and probe-bitrates commands print the result of a
 * RecordingTranscoder call. Exit codes are 0 on success, 1 on any exception or a failed probe, and
 * 2 for an unmatched command line.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Echo.PlatformBridge.Windows;

try
{
    using var owner = LauncherLifetime.WatchOwner();
    // The list patterns let meet take at most one expected URL and transcode exactly three
    // operands. A non-numeric bitrate such as "96k" makes uint.Parse throw FormatException, which
    // exits with 1, not the usage code 2.
    return args switch
    {
        ["meet", .. var expected] when expected.Length <= 1 => Meet(expected.FirstOrDefault()),
        ["teams"] => Snapshots(new TeamsSnapshotFactory().Create, () => false),
        ["transcode", var source, var destination, var bitrate] =>
            Report(await RecordingTranscoder.TranscodeAsync(source, destination, uint.Parse(bitrate))),
        ["validate-duration", var source, var output] => Report(await RecordingTranscoder.ValidateFilesDurationAsync(source, output)),
        ["probe-bitrates", .. var evidence] when evidence.Length <= 1 =>
            await RecordingTranscoder.ProbeBitratesAsync(evidence.FirstOrDefault()) ? 0 : 1,
        _ => Usage(),
    };
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

static int Meet(string? expectedMeetingUrl)
{
    var factory = new MeetSnapshotFactory();
    // The conflict flag is read right after Create for the same window, so it describes that call.
    return Snapshots(window => factory.Create(window, expectedMeetingUrl), () => factory.HasIdentityConflict);
}

static int Snapshots(Func<BrowserWindowSnapshot, IPlatformSnapshot?> create, Func<bool> hasIdentityConflict)
{
    var json = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        RespectRequiredConstructorParameters = true,
        Converters = { new StringSetConverter(), new HandleConverter() },
    };
    while (Console.ReadLine() is { } line)
    {
        if (string.IsNullOrWhiteSpace(line)) continue;
        BrowserWindowSnapshot? window = null;
        var reason = "no accessibility tree";
        // A missing "root" property fails deserialization because of
        // RespectRequiredConstructorParameters. A "root": null value, or a bare null line, passes
        // deserialization and is caught by the Root check below.
        try { window = JsonSerializer.Deserialize<BrowserWindowSnapshot>(line, json); }
        catch (JsonException exception) { reason = exception.Message; }
        if (window?.Root is null)
        {
            Console.Error.WriteLine($"Skipped a line that is not a window snapshot: {reason}");
            continue;
        }
        var snapshot = create(window);
        // A null snapshot without a conflict is written as the JSON literal null, so every usable
        // input line still yields exactly one output line.
        Console.WriteLine(snapshot is null && hasIdentityConflict()
            ? """{"identity_conflict":true}"""
            : JsonSerializer.Serialize(snapshot, json));
    }
    return 0;
}

static int Report(object result)
{
    Console.WriteLine(JsonSerializer.Serialize(result));
    return 0;
}

static int Usage()
{
    Console.Error.WriteLine("usage: meet [EXPECTED_MEETING_URL] | teams | transcode SOURCE DESTINATION BITRATE | validate-duration SOURCE OUTPUT | probe-bitrates [EVIDENCE_DIRECTORY]");
    return 2;
}

sealed class StringSetConverter : JsonConverter<IReadOnlySet<string>>
{
    public override IReadOnlySet<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        JsonSerializer.Deserialize<HashSet<string>>(ref reader, options)!;

    public override void Write(Utf8JsonWriter writer, IReadOnlySet<string> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize<IEnumerable<string>>(writer, value, options);
}

sealed class HandleConverter : JsonConverter<nint>
{
    public override nint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => (nint)reader.GetInt64();

    public override void Write(Utf8JsonWriter writer, nint value, JsonSerializerOptions options) => writer.WriteNumberValue((long)value);
}
