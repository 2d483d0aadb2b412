// Stand-in for Windows' media stack (Windows.Media.Core, Windows.Media.MediaProperties,
// Windows.Media.Transcoding), compiled only off Windows. It hands the work on to Debian's ffmpeg and
// ffprobe. Like Windows' MP4 writer, it keeps the encoder's configured AAC bitrate in the file's esds
// descriptor (a fragmented MP4), and reads the bitrate back from there.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Windows.Storage;

namespace Windows.Media
{
    /// <summary>Runs ffmpeg and ffprobe from PATH.</summary>
    internal static class FFmpeg
    {
        internal sealed record Probe(TimeSpan? Duration, uint Bitrate, uint SampleRate, uint ChannelCount);

        internal static async Task<string> RunAsync(string tool, params string[] arguments)
        {
            var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{tool} failed: {(await error).Trim()}");
            return await output;
        }

        internal static async Task<Probe> ProbeAsync(string path)
        {
            using var json = JsonDocument.Parse(await RunAsync("ffprobe", "-v", "error", "-select_streams", "a:0",
                "-show_entries", "stream=sample_rate,channels,bit_rate:format=duration", "-of", "json", path));
            var streams = json.RootElement.GetProperty("streams");
            if (streams.GetArrayLength() == 0) throw new InvalidDataException($"No audio stream in {path}");
            var audio = streams[0];
            uint Number(JsonElement element, string name) => element.TryGetProperty(name, out var value)
                ? value.ValueKind == JsonValueKind.Number ? value.GetUInt32() : uint.Parse(value.GetString()!, CultureInfo.InvariantCulture)
                : 0;
            TimeSpan? duration = json.RootElement.GetProperty("format").TryGetProperty("duration", out var seconds)
                ? TimeSpan.FromSeconds(double.Parse(seconds.GetString()!, CultureInfo.InvariantCulture))
                : null;
            return new Probe(duration, Number(audio, "bit_rate"), Number(audio, "sample_rate"), Number(audio, "channels"));
        }
    }
}

namespace Windows.Media.Core
{
    public sealed class MediaSource : IDisposable
    {
        private readonly string _path;

        private MediaSource(string path) => _path = path;

        public TimeSpan? Duration { get; private set; }

        public static MediaSource CreateFromStorageFile(StorageFile file) => new(file.FilePath);

        public async Task OpenAsync() => Duration = (await FFmpeg.ProbeAsync(_path)).Duration;

        /// <summary>
        /// Does nothing in this stub, whereas Windows' MediaSource releases the opened media on
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.MediaProperties
{
    public enum AudioEncodingQuality
    {
        High = 1,
    }

    public sealed class AudioEncodingProperties
    {
        public uint Bitrate { get; set; }

        public uint SampleRate { get; set; }

        public uint ChannelCount { get; set; }

        public static AudioEncodingProperties CreateAac(uint sampleRate, uint channelCount, uint bitrate) =>
            new() { SampleRate = sampleRate, ChannelCount = channelCount, Bitrate = bitrate };
    }

    public sealed class MediaEncodingProfile
    {
        public AudioEncodingProperties Audio { get; set; } = null!;

        /// <summary>
        /// The quality argument is ignored, and every profile is 48 kHz stereo AAC at 192 kbps,
        /// which is what Windows gives for High. Windows also offers Auto, Medium and Low, which
        /// use other settings.
        /// </summary>
        public static MediaEncodingProfile CreateM4a(AudioEncodingQuality quality) =>
            new() { Audio = AudioEncodingProperties.CreateAac(48_000, 2, 192_000) };

        /// <summary>Sample rate and channels from ffprobe; the bitrate is the esds descriptor's avgBitrate.</summary>
        public static async Task<MediaEncodingProfile> CreateFromFileAsync(StorageFile file)
        {
            var probe = await FFmpeg.ProbeAsync(file.FilePath);
            return new MediaEncodingProfile
            {
                Audio = AudioEncodingProperties.CreateAac(probe.SampleRate, probe.ChannelCount,
                    AverageBitrate(MovieBox(file.FilePath))),
            };
        }

        private static uint AverageBitrate(ReadOnlySpan<byte> moov)
        {
            var esds = moov.IndexOf("esds"u8);
            if (esds < 4) return 0;
            var descriptors = moov[(esds + 8)..];
            // ES_Descriptor (tag 3): ES_ID, flags, then the optional fields the flags announce.
            if (!Descriptor(ref descriptors, 3)) return 0;
            var flags = descriptors[2];
            var dependsOnLength = (flags & 0x80) != 0 ? 2 : 0;
            var skip = 3 + dependsOnLength + ((flags & 0x20) != 0 ? 2 : 0);
            if ((flags & 0x40) != 0) skip += 1 + descriptors[3 + dependsOnLength];
            descriptors = descriptors[skip..];
            // DecoderConfigDescriptor (tag 4): objectType, streamType, bufferSizeDB(3), maxBitrate, avgBitrate.
            if (!Descriptor(ref descriptors, 4)) return 0;
            return BinaryPrimitives.ReadUInt32BigEndian(descriptors[9..13]);
        }

        private static bool Descriptor(ref ReadOnlySpan<byte> data, byte tag)
        {
            if (data.IsEmpty || data[0] != tag) return false;
            var index = 1;
            while (index < 5 && (data[index++] & 0x80) != 0)
            {
            }
            data = data[index..];
            return true;
        }

        /// <summary>The file's top-level moov box, read without the media data around it.</summary>
        private static byte[] MovieBox(string path)
        {
            using var file = File.OpenRead(path);
            Span<byte> header = stackalloc byte[16];
            while (file.Position + 8 <= file.Length)
            {
                var start = file.Position;
                file.ReadExactly(header[..8]);
                long size = BinaryPrimitives.ReadUInt32BigEndian(header);
                var headerLength = 8;
                if (size == 1)
                {
                    file.ReadExactly(header[8..]);
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
                    headerLength = 16;
                }
                if (size == 0) size = file.Length - start;
                if (size < headerLength || start + size > file.Length) break;
                if (header[4..8].SequenceEqual("moov"u8))
                {
                    var box = new byte[size];
                    file.Position = start;
                    file.ReadExactly(box);
                    return box;
                }
                file.Position = start + size;
            }
            return [];
        }
    }
}

namespace Windows.Media.Transcoding
{
    using Windows.Media.MediaProperties;

    public enum TranscodeFailureReason
    {
        None = 0,
        InvalidProfile = 2,
        CodecNotFound = 3,
    }

    public sealed class MediaTranscoder
    {
        public async Task<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination, MediaEncodingProfile profile)
        {
            if (profile.Audio is null) return new PrepareTranscodeResult(TranscodeFailureReason.InvalidProfile, null);
            var encoders = await FFmpeg.RunAsync("ffmpeg", "-hide_banner", "-encoders");
            if (!encoders.Split('\n').Any(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [_, "aac", ..]))
                return new PrepareTranscodeResult(TranscodeFailureReason.CodecNotFound, null);
            return new PrepareTranscodeResult(TranscodeFailureReason.None, () => FFmpeg.RunAsync("ffmpeg", "-v", "error", "-y",
                "-i", source.FilePath, "-vn", "-c:a", "aac",
                "-b:a", profile.Audio.Bitrate.ToString(CultureInfo.InvariantCulture),
                "-ar", profile.Audio.SampleRate.ToString(CultureInfo.InvariantCulture),
                "-ac", profile.Audio.ChannelCount.ToString(CultureInfo.InvariantCulture),
                "-movflags", "+frag_keyframe+empty_moov", "-f", "mp4", destination.FilePath));
        }
    }

    public sealed class PrepareTranscodeResult
    {
        private readonly Func<Task>? _transcode;

        internal PrepareTranscodeResult(TranscodeFailureReason failureReason, Func<Task>? transcode)
        {
            FailureReason = failureReason;
            _transcode = transcode;
        }

        public bool CanTranscode => _transcode is not null;

        public TranscodeFailureReason FailureReason { get; }

        public Task TranscodeAsync() => _transcode?.Invoke() ?? throw new InvalidOperationException("Cannot transcode");
    }
}
