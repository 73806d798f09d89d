/*
 * Stores a login username and password with a remember flag, loaded as one tuple and cleared
 * together.
 */
namespace RestaurantPosMAUI.Services;

public interface ILoginCredentialsStore
{
    Task<(string Username, string Password, bool Remember)> LoadAsync();
    Task SaveAsync(string username, string password, bool remember);
    Task ClearAsync();
}
