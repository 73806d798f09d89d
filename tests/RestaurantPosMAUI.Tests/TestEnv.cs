using HeadlessHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestaurantPosMAUI.Tests;

/// <summary>A temporary app data folder with the host's platform stand-ins installed on it.</summary>
public sealed class TestEnv : IDisposable
{
    public TestEnv()
    {
        AppData = Path.Combine(Path.GetTempPath(), "pos-test-" + Guid.NewGuid().ToString("N"));
        PlatformHost.Install(AppData);
    }

    public string AppData { get; }

    public void Dispose()
    {
        try { Directory.Delete(AppData, recursive: true); } catch (IOException) { }
    }
}
