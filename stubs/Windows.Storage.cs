// Stand-in for Windows' storage API (Windows.Storage, Windows.Storage.FileProperties), compiled only
// off Windows: files and folders are plain paths, and music properties are read with Debian's ffprobe.
namespace Windows.Storage
{
    using Windows.Storage.FileProperties;

    public enum CreationCollisionOption
    {
        FailIfExists = 2,
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            FilePath = path;
            Properties = new StorageItemContentProperties(path);
        }

        internal string FilePath { get; }

        public StorageItemContentProperties Properties { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path) => File.Exists(path)
            ? Task.FromResult(new StorageFile(path))
            : Task.FromException<StorageFile>(new FileNotFoundException($"The system cannot find the file specified: {path}", path));
    }

    public sealed class StorageFolder
    {
        private readonly string _path;

        private StorageFolder(string path) => _path = path;

        public static Task<StorageFolder> GetFolderFromPathAsync(string path) => Directory.Exists(path)
            ? Task.FromResult(new StorageFolder(path))
            : Task.FromException<StorageFolder>(new DirectoryNotFoundException($"The system cannot find the path specified: {path}"));

        /// <summary>Only <see cref="CreationCollisionOption.FailIfExists"/> is stood in for: an existing file fails.</summary>
        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            var path = Path.Combine(_path, desiredName);
            // The options argument is ignored. An existing file throws IOException from this call
            // itself rather than failing the returned task, whereas Windows honours each
            // CreationCollisionOption.
            new FileStream(path, FileMode.CreateNew).Dispose();
            return Task.FromResult(new StorageFile(path));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    using Windows.Media;

    public sealed class StorageItemContentProperties
    {
        private readonly string _path;

        internal StorageItemContentProperties(string path) => _path = path;

        public async Task<MusicProperties> GetMusicPropertiesAsync()
        {
            var probe = await FFmpeg.ProbeAsync(_path);
            return new MusicProperties(probe.Duration ?? TimeSpan.Zero, probe.Bitrate);
        }
    }

    public sealed class MusicProperties
    {
        internal MusicProperties(TimeSpan duration, uint bitrate)
        {
            Duration = duration;
            Bitrate = bitrate;
        }

        public TimeSpan Duration { get; }

        public uint Bitrate { get; }
    }
}
