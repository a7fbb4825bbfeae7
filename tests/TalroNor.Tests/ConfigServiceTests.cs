using KickStreamHub.Models;
using KickStreamHub.Services;

namespace KickStreamHub.Tests;

public class ConfigServiceTests : IDisposable
{
    private readonly string _dir = TestHelpers.NewTempDir();

    [Fact]
    public void SavedConfig_LoadsBack()
    {
        // The nested directory does not exist yet, so Save must create it.
        var service = new ConfigService(Path.Combine(_dir, "nested"));
        var config = new AppConfig { PlayerChoice = "mpv", RefreshIntervalSeconds = 90, WindowLeft = 120 };
        config.Favorites.Add("xqc");
        config.ChannelGroups["xqc"] = "Sohbet";

        service.Save(config);
        var loaded = service.Load();

        Assert.Equal(["xqc"], loaded.Favorites);
        Assert.Equal("Sohbet", loaded.ChannelGroups["xqc"]);
        Assert.Equal("mpv", loaded.PlayerChoice);
        Assert.Equal(90, loaded.RefreshIntervalSeconds);
        Assert.Equal(120, loaded.WindowLeft);
    }

    [Fact]
    public void CorruptFile_LoadsTheDefaults()
    {
        // An unparseable file must not throw: Load falls back to a fresh default config.
        File.WriteAllText(Path.Combine(_dir, "config.json"), "{ bu json değil");

        var loaded = new ConfigService(_dir).Load();

        // These are the AppConfig defaults, so changing a default there breaks this test.
        Assert.Empty(loaded.Favorites);
        Assert.Equal("embedded", loaded.PlayerChoice);
        Assert.Equal(60, loaded.RefreshIntervalSeconds);
        Assert.Equal(-1, loaded.WindowLeft);
        Assert.True(loaded.MinimizeToTray);
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
