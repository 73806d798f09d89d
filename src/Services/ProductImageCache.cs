namespace RestaurantPosMAUI.Services;

/// <summary>
/// Keeps product images on disk under the app data folder, one file per barcode, so the catalog
/// shows them without a connection.
/// </summary>
public class ProductImageCache
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Downloads the image once and returns its local path; a file already cached is returned as
    /// it is. Download errors are left to the caller.
    /// </summary>
    public async Task<string?> EnsureCachedAsync(string barcode, string imageUrl)
    {
        var folder = Path.Combine(FileSystem.AppDataDirectory, "product_images");
        Directory.CreateDirectory(folder);

        var extension = Path.GetExtension(new Uri(imageUrl).AbsolutePath);
        var path = Path.Combine(folder, barcode + (string.IsNullOrEmpty(extension) ? ".jpg" : extension));
        if (File.Exists(path))
            return path;

        var bytes = await _httpClient.GetByteArrayAsync(imageUrl);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }
}
