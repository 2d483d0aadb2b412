/*
 * Test plumbing that runs the built helper as a separate dotnet process and makes audio inputs
 * with ffmpeg. Run feeds stdin, closes it, and collects the exit code, the non-empty stdout lines
 * and stderr.
 */
using System.Diagnostics;

namespace Echo.PlatformBridge.Windows.Tests;

internal static class Helper
{
    /// <summary>
    /// Resolved relative to the test binaries' directory; the tests read their .jsonl window
    /// fixtures from here.
    /// </summary>
    public static readonly string Stubs = Path.Combine(AppContext.BaseDirectory, "../../../../stubs");

    /// <summary>Starts the helper as its launcher would: the built program in its own process.</summary>
    public static Process Start(IEnumerable<string> args, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(RecordingTranscoder).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    public static (int Exit, string[] Lines, string Error) Run(string[] args, string input = "",
        IDictionary<string, string>? environment = null)
    {
        using var process = Start(args, environment);
        process.StandardInput.Write(input);
        // Closing stdin ends the meet and teams read loops; without it, Run would wait forever.
        process.StandardInput.Close();
        // Stderr is drained concurrently, so a full error pipe cannot block the child while stdout
        // is read to the end.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries), error.Result);
    }

    public static string Wav(string directory, string name, double seconds)
    {
        var path = Path.Combine(directory, name);
        // Generates a sine tone of the given length at 48 kHz mono.
        using var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", $"sine=duration={seconds}", "-ar", "48000", "-ac", "1", path]);
        ffmpeg.WaitForExit();
        return path;
    }

    public static string TempDirectory() => Directory.CreateTempSubdirectory("echo-bridge-test-").FullName;
}
