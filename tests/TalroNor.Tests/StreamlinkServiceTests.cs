using KickStreamHub.Services;

namespace KickStreamHub.Tests;

public class StreamlinkServiceTests : IDisposable
{
    private readonly string _dir = TestHelpers.NewTempDir();
    private readonly string _log;
    private readonly StreamlinkService _service = new();

    public StreamlinkServiceTests()
    {
        _log = Path.Combine(_dir, "args.log");
        // The stub executables write their arguments to the file named by STUB_LOG. The variable
        // is process-wide.
        Environment.SetEnvironmentVariable("STUB_LOG", _log);
    }

    /// <summary>
    /// The log is empty until a stub has written to it.
    /// </summary>
    private string[] LoggedLines() => File.Exists(_log) ? File.ReadAllLines(_log) : [];

    [Fact]
    public async Task Play_StartsStreamlinkAndSecondPlayStopsIt()
    {
        var exited = 0;
        _service.ProcessExited += (_, _) => Interlocked.Increment(ref exited);

        var (ok, _) = _service.Play("xqc", TestHelpers.StubPath("streamlink"), "/opt/vlc", "720p60", "--twitch-low-latency");

        Assert.True(ok);
        // The check with "XQC" shows IsPlaying ignores case.
        Assert.True(_service.IsPlaying("XQC"));
        Assert.True(await TestHelpers.WaitUntilAsync(() => LoggedLines().Length == 1));
        // Expected order: --player and its path, the extra arguments, the channel URL, then the
        // quality.
        Assert.Equal("--player /opt/vlc --twitch-low-latency https://kick.com/xqc 720p60", LoggedLines()[0]);

        (ok, _) = _service.Play("xqc", TestHelpers.StubPath("streamlink"), "/opt/vlc", "720p60", "");

        // A second Play for the playing channel stops it and reports success without starting
        // anything, so the log keeps a single line.
        Assert.True(ok);
        Assert.False(_service.IsPlaying("xqc"));
        Assert.True(await TestHelpers.WaitUntilAsync(() => exited == 1));
        Assert.Single(LoggedLines());
    }

    [Fact]
    public async Task PlayEmbeddedVlc_WithoutStreamlinkPlaysThePlaybackUrl_AndWithNeitherFails()
    {
        // With a null streamlink path, VLC plays the given playback URL into window handle 4242.
        var (ok, _) = _service.PlayEmbeddedVlc("xqc", 4242, null, TestHelpers.StubPath("vlc"), "best",
            "https://stream.kick.com/xqc.m3u8", "");

        Assert.True(ok);
        Assert.True(_service.IsPlaying("xqc"));
        Assert.True(await TestHelpers.WaitUntilAsync(() => LoggedLines().Length == 1));
        Assert.Contains("--drawable-hwnd=4242", LoggedLines()[0]);
        Assert.EndsWith("https://stream.kick.com/xqc.m3u8", LoggedLines()[0]);

        (ok, _) = _service.PlayEmbeddedVlc("other", 4242, null, TestHelpers.StubPath("vlc"), "best", null, "");

        // Without streamlink and without a playback URL, the start fails, and afterwards "xqc" is
        // no longer playing.
        Assert.False(ok);
        Assert.False(_service.IsPlaying("xqc"));
    }

    [Fact]
    public async Task Play_StartsStreamlinkWhileTheSameChannelPlaysInEmbeddedVlc()
    {
        _service.PlayEmbeddedVlc("talro", 4242, null, TestHelpers.StubPath("vlc"), "best", "https://stream.kick.com/talro.m3u8", "");
        Assert.True(await TestHelpers.WaitUntilAsync(() => LoggedLines().Length == 1));

        // An embedded VLC session for the same channel does not count as a toggle, so Play still
        // starts streamlink and adds a second log line.
        var (ok, _) = _service.Play("talro", TestHelpers.StubPath("streamlink"), "/opt/vlc", "best", "");

        Assert.True(ok);
        Assert.True(await TestHelpers.WaitUntilAsync(() => LoggedLines().Length == 2));
        Assert.Equal("--player /opt/vlc https://kick.com/talro best", LoggedLines()[1]);
    }

    public void Dispose()
    {
        // Leftover stub processes are stopped before the directory holding their log is deleted.
        _service.StopAll();
        Directory.Delete(_dir, true);
    }
}
