/*
 * Starts and stops a local POS host, exposing whether it is running and the URL it listens on.
 */
namespace RestaurantPosMAUI.Services.LocalPos;

public interface ILocalPosHostService
{
    bool IsRunning { get; }
    string ListeningUrl { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
