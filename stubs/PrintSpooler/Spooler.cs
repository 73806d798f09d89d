// Stand-in for the operating system's print spooler (the printers installed on the machine and
// their job queues). Each printer is a folder under <app data>/printers; each job is a text file
// in it, numbered in order. Installing a printer means creating its folder.
namespace PrintSpooler;

public sealed class Spooler
{
    public Spooler(string appDataDirectory)
    {
        Root = Path.Combine(appDataDirectory, "printers");
    }

    public string Root { get; }

    public IReadOnlyList<string> GetPrinters() =>
        Directory.Exists(Root)
            ? Directory.GetDirectories(Root).Select(d => Path.GetFileName(d)).Order(StringComparer.OrdinalIgnoreCase).ToArray()
            : [];

    public string Install(string printerName) => Directory.CreateDirectory(Path.Combine(Root, printerName)).FullName;

    public IReadOnlyList<string> GetJobs(string printerName) =>
        Directory.GetFiles(Path.Combine(Root, printerName), "*.txt").Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Queues one document; fails like a spooler does when the printer is not installed.
    /// </summary>
    public async Task<string> SubmitAsync(string printerName, string documentName, string text)
    {
        var folder = Path.Combine(Root, printerName);
        if (string.IsNullOrWhiteSpace(printerName) || !Directory.Exists(folder))
        {
            throw new InvalidOperationException($"La impresora '{printerName}' no está instalada.");
        }

        var number = Directory.GetFiles(folder, "*.txt").Length + 1;
        var path = Path.Combine(folder, $"{number:0000}.txt");
        await File.WriteAllTextAsync(path, $"[{documentName}]{Environment.NewLine}{text}");
        return path;
    }
}
