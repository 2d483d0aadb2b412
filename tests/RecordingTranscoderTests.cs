/*
 * Calls RecordingTranscoder directly on generated tones and checks that bad requests are refused
 * without writing or overwriting files.
 */
namespace Echo.PlatformBridge.Windows.Tests;

public class RecordingTranscoderTests
{
    [Fact]
    public async Task RefusesABitrateThatIsNotAllowed()
    {
        var directory = Helper.TempDirectory();
        var source = Helper.Wav(directory, "call.wav", 1);

        // A 64 kbps request throws ArgumentException before any output file appears.
        await Assert.ThrowsAsync<ArgumentException>(() => RecordingTranscoder.TranscodeAsync(source, Path.Combine(directory, "call.m4a"), 64_000));
        Assert.False(File.Exists(Path.Combine(directory, "call.m4a")));
    }

    [Fact]
    public async Task KeepsADestinationThatIsAlreadyThere()
    {
        var directory = Helper.TempDirectory();
        var source = Helper.Wav(directory, "call.wav", 1);
        var destination = Path.Combine(directory, "call.m4a");
        File.WriteAllText(destination, "earlier recording");

        // An existing destination makes transcode fail with IOException and leaves its contents as
        // they were.
        await Assert.ThrowsAsync<IOException>(() => RecordingTranscoder.TranscodeAsync(source, destination, 96_000));
        Assert.Equal("earlier recording", File.ReadAllText(destination));
    }

    [Fact]
    public async Task RefusesAChangedDuration()
    {
        var directory = Helper.TempDirectory();
        // A 0.5 s output measured against a 1 s source counts as a changed duration.
        var exception = await Assert.ThrowsAsync<InvalidDataException>(() => RecordingTranscoder.ValidateFilesDurationAsync(
            Helper.Wav(directory, "call.wav", 1), Helper.Wav(directory, "cut.wav", 0.5)));

        Assert.Contains("changed the audio duration", exception.Message);
    }
}
