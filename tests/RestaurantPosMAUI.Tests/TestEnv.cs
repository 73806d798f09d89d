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

    /// <summary>
    /// The folder stays: a page's work that outlives the test (an async OnAppearing) may still
    /// write to it, and the system's temp folder is cleaned by the system.
    /// </summary>
    public void Dispose()
    {
    }
}
