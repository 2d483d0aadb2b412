/*
 * Converts a recording into mono 48 kHz AAC in an M4A container through the Windows media APIs,
 * then checks the result before reporting on it. TranscodeAsync admits only a fixed set of
 * bitrates and hands off to TranscodeCoreAsync. That method reads the source duration, creates a
 * new output file and transcodes. It then requires the output duration to stay within 100 ms of
 * the source and the encoder-reported bitrate to equal the request, and returns an anonymous
 * object of measurements. ValidateFilesDurationAsync runs the same duration check on two existing
 * files. ProbeBitratesAsync builds a synthetic WAV in a fresh temporary folder, transcodes it at
 * two bitrates and prints one JSON line per attempt.
 */
using System.Text.Json;
using Windows.Storage;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;

namespace Echo.PlatformBridge.Windows;

internal static class RecordingTranscoder
{
    public static async Task<object> TranscodeAsync(string sourcePath, string destinationPath, uint bitrate)
    {
        // Any other rate, for example 64_000, throws before any file is opened. The probe calls
        // TranscodeCoreAsync directly, so this list does not apply there.
        if (bitrate is not (48_000 or 96_000 or 128_000 or 160_000 or 192_000))
            throw new ArgumentException("Unsupported Windows AAC bitrate", nameof(bitrate));
        return await TranscodeCoreAsync(sourcePath, destinationPath, bitrate);
    }

    private static async Task<object> TranscodeCoreAsync(string sourcePath, string destinationPath, uint bitrate)
    {
        var source = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(sourcePath));
        // ReadAudioDurationAsync turns a missing duration into zero, so this check rejects both
        // unknown and empty sources.
        var sourceDuration = await ReadAudioDurationAsync(source);
        if (sourceDuration <= TimeSpan.Zero)
            throw new InvalidDataException("Recording source has no audio duration");
        var destinationFullPath = Path.GetFullPath(destinationPath);
        var directory = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(destinationFullPath)!);
        // FailIfExists makes creation throw when the output file already exists, instead of
        // overwriting it.
        var destination = await directory.CreateFileAsync(Path.GetFileName(destinationFullPath), CreationCollisionOption.FailIfExists);
        var profile = MediaEncodingProfile.CreateM4a(AudioEncodingQuality.High);
        // Replaces the preset's audio settings with 48 kHz, one channel and the requested bitrate.
        profile.Audio = AudioEncodingProperties.CreateAac(48_000, 1, bitrate);
        var prepared = await new MediaTranscoder().PrepareFileTranscodeAsync(source, destination, profile);
        if (!prepared.CanTranscode)
        {
            // A missing codec or an invalid profile becomes RecordingProfileUnsupportedException,
            // so callers can tell an unusable bitrate apart from other transcode failures.
            if (prepared.FailureReason is TranscodeFailureReason.CodecNotFound or TranscodeFailureReason.InvalidProfile)
                throw new RecordingProfileUnsupportedException($"Recording encoder cannot use {bitrate}bps: {prepared.FailureReason}");
            throw new InvalidOperationException($"Recording encoder cannot transcode: {prepared.FailureReason}");
        }
        await prepared.TranscodeAsync();
        // The metadata duration is only reported, as requested_output_duration_ms. It is never
        // validated.
        var metadataProperties = await destination.Properties.GetMusicPropertiesAsync();
        var metadataDuration = metadataProperties.Duration;
        var outputDuration = await ReadAudioDurationAsync(destination);
        // Duration is checked before bitrate, so a duration mismatch throws even when the bitrate
        // is right.
        ValidateDuration(sourceDuration, outputDuration, new FileInfo(destinationFullPath).Length);
        var outputProfile = await MediaEncodingProfile.CreateFromFileAsync(destination);
        if (outputProfile.Audio.Bitrate == 0)
            throw new InvalidDataException("Recording encoder did not report the output bitrate");
        if (outputProfile.Audio.Bitrate != bitrate)
            throw new RecordingProfileUnsupportedException($"Recording encoder selected {outputProfile.Audio.Bitrate}bps for a {bitrate}bps request");
        var bytes = new FileInfo(destinationFullPath).Length;
        // The average covers the whole file, container bytes included: 720,000 bytes over 60 s
        // gives 720000 * 8 / 60 = 96,000 bps.
        var averageBitsPerSecond = bytes * 8 / outputDuration.TotalSeconds;
        // actual_bitrate_near_request only flags an average under 1.2 times the request, such as
        // below 115,200 for 96,000. It never causes a throw.
        return new
        {
            requested = bitrate,
            accepted = true,
            actual_bitrate_bps = outputProfile.Audio.Bitrate,
            metadata_bitrate_bps = metadataProperties.Bitrate,
            average_bits_per_second = Math.Round(averageBitsPerSecond),
            file_bytes = bytes,
            output_duration_ms = outputDuration.TotalMilliseconds,
            requested_output_duration_ms = metadataDuration.TotalMilliseconds,
            sample_rate_hz = outputProfile.Audio.SampleRate,
            channels = outputProfile.Audio.ChannelCount,
            actual_bitrate_near_request = averageBitsPerSecond < bitrate * 1.2,
        };
    }

    private static async Task<TimeSpan> ReadAudioDurationAsync(StorageFile file)
    {
        var source = MediaSource.CreateFromStorageFile(file);
        // The media source is disposed in finally even if OpenAsync throws.
        try { await source.OpenAsync(); return source.Duration ?? TimeSpan.Zero; }
        finally { source.Dispose(); }
    }

    private static void ValidateDuration(TimeSpan source, TimeSpan output, long bytes)
    {
        // The tolerance works in both directions: for a 60,000 ms source, 60,080 ms passes and
        // 59,850 ms fails. The byte count appears only in the message.
        if (source <= TimeSpan.Zero || output <= TimeSpan.Zero || Math.Abs((output - source).TotalMilliseconds) > 100)
            throw new InvalidDataException($"Recording encoder changed the audio duration: source={source.TotalMilliseconds:F4}ms output={output.TotalMilliseconds:F4}ms bytes={bytes}");
    }

    public static async Task<object> ValidateFilesDurationAsync(string sourcePath, string outputPath)
    {
        var source = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(sourcePath));
        var output = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(outputPath));
        var sourceDuration = await ReadAudioDurationAsync(source);
        var outputDuration = await ReadAudioDurationAsync(output);
        // Either returns accepted = true or throws, so a duration mismatch is never reported as a
        // false result.
        ValidateDuration(sourceDuration, outputDuration, new FileInfo(outputPath).Length);
        return new
        {
            accepted = true,
            source_duration_ms = sourceDuration.TotalMilliseconds,
            output_duration_ms = outputDuration.TotalMilliseconds
        };
    }

    public static async Task<bool> ProbeBitratesAsync(string? evidenceDirectory = null)
    {
        // The GUID in the name keeps concurrent probes from sharing a folder.
        var directory = Path.Combine(Path.GetTempPath(), $"echo-recording-bitrate-probe-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        var baselineSucceeded = false;
        var probeFailed = false;
        try
        {
            var sourcePath = Path.Combine(directory, "synthetic.wav");
            using (var writer = new BinaryWriter(File.Create(sourcePath)))
            {
                // Sixty seconds of 16-bit mono at 48 kHz is 2,880,000 samples, or 5,760,000 data
                // bytes.
                var sampleRate = 48_000;
                var frequency = 2 * Math.PI * 440;
                var seconds = 60;
                var samples = sampleRate * seconds;
                // A standard PCM WAV header. The RIFF size is 36 plus the data size, and the fmt
                // chunk is 16 bytes. It declares format 1, one channel, the sample rate, a byte
                // rate of rate times 2, a block align of 2 and 16 bits per sample, followed by the
                // data chunk length.
                writer.Write("RIFF"u8);
                writer.Write(36 + samples * sizeof(short));
                writer.Write("WAVEfmt "u8);
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * sizeof(short));
                writer.Write((short)sizeof(short));
                writer.Write((short)16);
                writer.Write("data"u8);
                writer.Write(samples * sizeof(short));
                // The fixed seed makes the noise identical on every run. The sine's amplitude of
                // 6000 plus noise of up to ±3000 peaks at 9000, well within the range of a short.
                var random = new Random(1);
                for (var i = 0; i < samples; i++)
                    writer.Write((short)(6000 * Math.Sin(frequency * i / sampleRate) + random.Next(-3000, 3001)));
            }
            foreach (var requestedBitrate in new uint[] { 48_000, 96_000 })
            {
                var outputPath = Path.Combine(directory, $"probe-{requestedBitrate}.m4a");
                try
                {
                    Console.WriteLine(JsonSerializer.Serialize(await TranscodeCoreAsync(sourcePath, outputPath, requestedBitrate)));
                    // Only the 96 kbps attempt counts as the baseline. A 48 kbps failure still
                    // sets probeFailed.
                    if (requestedBitrate == 96_000) baselineSucceeded = true;
                }
                catch (Exception exception)
                {
                    probeFailed = true;
                    Console.WriteLine(JsonSerializer.Serialize(new { requested = requestedBitrate, accepted = false, reason = exception.Message, hresult = exception.HResult }));
                }
            }
            // Returns true only when both bitrates transcode and validate.
            return baselineSucceeded && !probeFailed;
        }
        finally
        {
            // Files are copied only after a failure and only when an evidence directory is given.
            // The copy happens before the delete below, so the temporary folder is removed in
            // every case.
            if (probeFailed && evidenceDirectory is not null)
            {
                var destination = Path.Combine(Path.GetFullPath(evidenceDirectory), Path.GetFileName(directory));
                Directory.CreateDirectory(destination);
                foreach (var file in Directory.EnumerateFiles(directory))
                    File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
                Console.WriteLine(JsonSerializer.Serialize(new { failed_artifact_directory = destination }));
            }
            Directory.Delete(directory, true);
        }
    }
}
