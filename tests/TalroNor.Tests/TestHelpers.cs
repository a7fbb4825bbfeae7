namespace KickStreamHub.Tests;

internal static class TestHelpers
{
    public static string NewTempDir()
    {
        // A new GUID per call keeps tests from sharing a directory.
        var dir = Path.Combine(Path.GetTempPath(), "talronor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Checks every 50 ms until timeoutMs, then once more, so a condition that became true during
    /// the last delay still counts.
    /// </summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs = 10000)
    {
        for (var waited = 0; waited < timeoutMs; waited += 50)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        return condition();
    }

    public static string StubPath(string name)
    {
        // Walks up from the output directory to the first ancestor holding a "stubs" folder. If
        // none exists, Parent becomes null at the root and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", name);
    }
}
