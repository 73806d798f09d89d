using PrintSpooler;
using RestaurantPosMAUI.Models.Settings;
using RestaurantPosMAUI.Models.Tickets;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Lays out test prints and sale tickets as text and hands each copy to the machine's print
/// spooler. A null result means the document was sent; otherwise it is the error to show.
/// </summary>
public sealed class PrinterService : IPrinterService
{
    private const int TicketWidth = 42;
    private static readonly string Rule = new('-', TicketWidth);

    // Built per call: the spooler's printers live under the current app data folder.
    private static Spooler Spooler => new(FileSystem.AppDataDirectory);

    public IReadOnlyList<string> GetInstalledPrinters() => Spooler.GetPrinters();

    public Task<string?> PrintTestAsync(PrinterKind kind, string printerName, int copies, string companyName)
    {
        string[] lines =
        [
            Center("PRUEBA DE IMPRESIÓN"),
            Center(companyName),
            Rule,
            $"Formato: {(kind == PrinterKind.A4 ? "A4" : "Ticket 80 mm")}",
            $"Impresora: {printerName}",
            $"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}",
            Rule
        ];

        // The document name only labels the spooler job. A copies value of zero or less submits
        // nothing and still reports success.
        return SendAsync(printerName, $"Prueba {kind}", lines, copies);
    }

    public Task<string?> PrintSaleTicketAsync(SaleTicket ticket, ConfiguredPrinter printer) =>
        SendAsync(printer.SystemPrinterName, $"Ticket {ticket.OrderId}", FormatTicketPreviewLines(ticket), 1);

    public string[] FormatTicketPreviewLines(SaleTicket ticket)
    {
        var lines = new List<string> { Center(ticket.CompanyName.ToUpperInvariant()) };
        // A blank phone becomes an empty string first, so the Tel: prefix is dropped with it, and
        // every blank heading is skipped.
        foreach (var heading in new[] { ticket.BranchName, ticket.Address, string.IsNullOrWhiteSpace(ticket.Phone) ? "" : $"Tel: {ticket.Phone}" })
        {
            if (!string.IsNullOrWhiteSpace(heading))
            {
                lines.Add(Center(heading));
            }
        }

        lines.Add(Rule);
        lines.Add(Columns($"Ticket #{ticket.OrderId}", $"{ticket.Date:dd/MM/yyyy HH:mm}"));
        // The 00 format pads the table number to two digits, so table 5 prints as Mesa 05.
        lines.Add(ticket.TableId is not null ? $"Mesa {ticket.TableId:00}" : "Mostrador");
        lines.Add($"Atendió: {ticket.Cashier}");
        lines.Add(Rule);

        foreach (var line in ticket.Lines)
        {
            lines.Add(Columns($"{line.Quantity} x {line.Name}", Money(line.LineTotal)));
            if (!string.IsNullOrWhiteSpace(line.Notes))
            {
                lines.Add($"   * {line.Notes}");
            }
        }

        lines.Add(Rule);
        lines.Add(Columns("Subtotal", Money(ticket.Subtotal)));
        lines.Add(Columns($"IVA {ticket.TaxPercentage}%", Money(ticket.TaxAmount)));
        lines.Add(Columns("TOTAL", Money(ticket.Total)));
        lines.Add($"Pago: {ticket.PaymentMode}");
        // The cash lines appear only for orders that recorded a cash amount; a missing change then
        // prints as zero.
        if (ticket.CashReceived is decimal received)
        {
            lines.Add(Columns("Efectivo", Money(received)));
            lines.Add(Columns("Vuelto", Money(ticket.CashChange ?? 0)));
        }

        lines.Add(Rule);
        lines.Add(Center("¡Gracias por su compra!"));
        return lines.ToArray();
    }

    private static async Task<string?> SendAsync(string printerName, string documentName, string[] lines, int copies)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return "Seleccioná una impresora.";
        }

        try
        {
            var spooler = Spooler;
            var text = string.Join(Environment.NewLine, lines);
            // One spooler serves every copy. If a copy fails, earlier copies are not undone and
            // the rest are not tried.
            for (var copy = 0; copy < copies; copy++)
            {
                await spooler.SubmitAsync(printerName.Trim(), documentName, text);
            }

            return null;
        }
        catch (Exception ex)
        {
            return $"No se pudo imprimir en {printerName}: {ex.Message}";
        }
    }

    private static string Money(decimal value) => $"$ {value:N2}";

    private static string Center(string text) =>
        text.Length >= TicketWidth ? text : text.PadLeft((TicketWidth + text.Length) / 2);

    private static string Columns(string left, string right)
    {
        // Leaves at least one space between the columns. With a 10-character amount, room is 31: a
        // 40-character left side is cut to 31 and padded to 32, so the amount ends at column 42.
        var room = Math.Max(1, TicketWidth - right.Length - 1);
        if (left.Length > room)
        {
            left = left[..room];
        }

        return left.PadRight(TicketWidth - right.Length) + right;
    }
}
