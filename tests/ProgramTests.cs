/*
 * End-to-end tests that run the built helper through Helper.Run and check stdout JSON, stderr and
 * the exit code for each command, plus the launcher binding. The audio tests need ffmpeg and
 * ffprobe on PATH.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;

namespace Echo.PlatformBridge.Windows.Tests;

public class ProgramTests
{
    /// <summary>
    /// The tab title names abc-defg-hij while the address names xyz-wxyz-xyz, so meet must report a
    /// conflict for this window.
    /// </summary>
    private const string ConflictingWindow = """{"process_id":1,"window_handle":2,"title":"Chrome","root":{"role":"Window","children":[{"role":"Document","name":"Meet - abc-defg-hij","value":"https://meet.google.com/xyz-wxyz-xyz","children":[{"role":"Button","name":"Leave call"}]}]}}""";

    [Fact]
    public void MeetReportsEachWindowAndHandsOnTheIdentityConflict()
    {
        var input = File.ReadAllText(Path.Combine(Helper.Stubs, "meet-window.jsonl"));
        // Sends the fixture windows, then a non-JSON line, then the conflicting window.
        var (exit, lines, error) = Helper.Run(["meet"], input + "\nnot a window\n" + ConflictingWindow + "\n");

        Assert.Equal(0, exit);
        Assert.Contains("not a window snapshot", error);
        // Two lines come from the fixture windows and one is the conflict; the junk line only
        // reaches stderr.
        Assert.Equal(3, lines.Length);
        var first = JsonNode.Parse(lines[0])!;
        Assert.Equal("gmeet", (string?)first["platform"]);
        Assert.Equal("https://meet.google.com/abc-defg-hij", (string?)first["meeting_url"]);
        Assert.Equal(["Ana Lima", "Bruno Costa", "Carla Dias"], first["participants"]!.AsArray().Select(p => (string?)p!["name"]));
        Assert.Equal("Bruno Costa", (string?)first["speakers"]![0]);
        Assert.False((bool)first["local_microphone_muted"]!);
        // In this fixture, the local user's tile is the first participant.
        Assert.Equal((string?)first["participants"]![0]!["tile_id"], (string?)first["self_tile_id"]);
        Assert.False((bool)first["is_picture_in_picture"]!);
        Assert.True((bool)JsonNode.Parse(lines[1])!["local_microphone_muted"]!);
        Assert.Equal("""{"identity_conflict":true}""", lines[2]);
        // With an expected URL that neither fixture window shows, each window yields the literal
        // null rather than a conflict.
        Assert.Equal(["null", "null"], Helper.Run(["meet", "https://meet.google.com/xyz-wxyz-xyz"], input).Lines);
    }

    [Fact]
    public void TeamsReportsEachWindow()
    {
        var (exit, lines, _) = Helper.Run(["teams"], File.ReadAllText(Path.Combine(Helper.Stubs, "teams-window.jsonl")));

        Assert.Equal(0, exit);
        var ticks = lines.Select(line => JsonNode.Parse(line)!).ToArray();
        Assert.Equal(2, ticks.Length);
        Assert.Equal("teams", (string?)ticks[0]["platform"]);
        // Teams has no address, so meeting_url is built from the fixture's process id and window
        // handle.
        Assert.Equal("teams:9120:657930", (string?)ticks[0]["meeting_url"]);
        Assert.Equal("Weekly sync", (string?)ticks[0]["meeting_title"]);
        Assert.Equal(TeamsSnapshotFactory.TeamsTileId("Bruno Costa"), (string?)ticks[0]["self_tile_id"]);
        Assert.Equal(["Carla Dias"], ticks[0]["speakers"]!.AsArray().Select(s => (string?)s));
        Assert.Equal(["Bruno Costa"], ticks[1]["speakers"]!.AsArray().Select(s => (string?)s));
        Assert.True((bool)ticks[1]["local_microphone_muted"]!);
    }

    [Fact]
    public void TranscodesAndValidatesARecording()
    {
        var directory = Helper.TempDirectory();
        var source = Helper.Wav(directory, "call.wav", 3);
        var output = Path.Combine(directory, "call.m4a");

        // The requested bitrate is read back from the written file, and the 48 kHz mono source
        // keeps its rate and channel count.
        var (exit, lines, error) = Helper.Run(["transcode", source, output, "96000"]);
        Assert.True(exit == 0, error);
        var report = JsonNode.Parse(Assert.Single(lines))!;
        Assert.True((bool)report["accepted"]!);
        Assert.Equal(96000u, (uint)report["actual_bitrate_bps"]!);
        Assert.Equal(48000u, (uint)report["sample_rate_hz"]!);
        Assert.Equal(1u, (uint)report["channels"]!);

        (exit, lines, error) = Helper.Run(["validate-duration", source, output]);
        Assert.True(exit == 0, error);
        var check = JsonNode.Parse(Assert.Single(lines))!;
        Assert.True((bool)check["accepted"]!);
        // The 3-second tone is reported as 3000 ms.
        Assert.Equal(3000, (double)check["source_duration_ms"]!);
    }

    [Fact]
    public void ProbesTheEncoderBitrates()
    {
        var (exit, lines, error) = Helper.Run(["probe-bitrates"]);

        Assert.True(exit == 0, error);
        // Without an evidence directory, one report line is printed per probed bitrate, in this
        // order.
        Assert.Equal([48000u, 96000u], lines.Select(line => (uint)JsonNode.Parse(line)!["actual_bitrate_bps"]!));
    }

    [Fact]
    [UnsupportedOSPlatform("windows")]
    public void AFailedProbeKeepsItsEvidence()
    {
        // An ffmpeg without an AAC encoder: every bitrate fails.
        var bin = Helper.TempDirectory();
        // A shell script named ffmpeg that prints nothing and exits 0 is put first on PATH, so the
        // encoder list never shows aac.
        File.WriteAllText(Path.Combine(bin, "ffmpeg"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(bin, "ffmpeg"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var evidence = Helper.TempDirectory();

        var (exit, lines, _) = Helper.Run(["probe-bitrates", evidence],
            environment: new Dictionary<string, string> { ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH") });

        Assert.Equal(1, exit);
        var reports = lines.Select(line => JsonNode.Parse(line)!).ToArray();
        // The first two lines are rejections. The third names the kept-evidence directory, created
        // under the one passed in and holding the synthetic.wav input.
        Assert.Equal(3, reports.Length);
        Assert.False((bool)reports[0]["accepted"]!);
        Assert.Contains("CodecNotFound", (string?)reports[1]["reason"]);
        var kept = (string)reports[2]["failed_artifact_directory"]!;
        Assert.StartsWith(evidence, kept);
        Assert.True(File.Exists(Path.Combine(kept, "synthetic.wav")));
    }

    [Fact]
    public void ExitsWithItsLauncher()
    {
        // The helper's stdin stays open, so only the launcher's exit after two seconds can end it,
        // through Environment.Exit(0).
        using var launcher = Process.Start("sleep", "2");
        using var helper = Helper.Start(["meet"],
            new Dictionary<string, string> { ["ECHO_BRIDGE_LAUNCHER_PID"] = launcher.Id.ToString() });

        Assert.True(helper.WaitForExit(20_000), "the helper outlived its launcher");
        Assert.True(launcher.HasExited);
        Assert.Equal(0, helper.ExitCode);
    }

    [Fact]
    public void RefusesBadCommandsAndLaunchers()
    {
        Assert.Equal(2, Helper.Run(["bogus"]).Exit);
        // Two operands do not match the four-element transcode pattern, so this is a usage error,
        // not a failure.
        Assert.Equal(2, Helper.Run(["transcode", "a.wav", "a.m4a"]).Exit);
        // PID 0 is rejected before any command runs; the exception becomes exit code 1 with its
        // message on stderr.
        var (exit, _, error) = Helper.Run(["teams"], environment: new Dictionary<string, string> { ["ECHO_BRIDGE_LAUNCHER_PID"] = "0" });
        Assert.Equal(1, exit);
        Assert.Contains("Invalid native helper launcher process", error);
    }
}
