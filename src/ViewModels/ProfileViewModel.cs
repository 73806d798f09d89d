/*
 * Backs a profile and settings screen: it shows the signed-in user's company and role, edits
 * business contact data, configures an A4 printer and a list of ticket printers, and chooses
 * between local-network and on-device POS modes. InitializeAsync must run first, since it reads
 * the session and every store into the bindable properties. Each save command then writes one
 * group of properties back to its own store. The three save commands share the IsSaving flag, so
 * only one save runs at a time. Every outcome, success or failure, is reported to the user through
 * a short toast.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using RestaurantPosMAUI.Models.Settings;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class ProfileViewModel : ObservableObject
{
    private readonly ISessionService _sessionService;
    private readonly IPrinterSettingsStore _printerSettingsStore;
    private readonly IConfiguredPrinterStore _configuredPrinterStore;
    private readonly IBusinessProfileStore _businessProfileStore;
    private readonly IPrinterService _printerService;
    private readonly INetworkSettingsStore _networkSettingsStore;
    private readonly IAppConfigurationService _appConfiguration;

    /// <summary>
    /// Computed from UseLocalPosApi rather than stored, so it depends on OnUseLocalPosApiChanged to
    /// raise its change notification.
    /// </summary>
    public string NetworkModeDescription => UseLocalPosApi
        ? "Mesas, pedidos e impresión por red local. Login y suscripción siguen validándose en la nube."
        : "POS en este equipo (SQLite). Login y suscripción en la nube.";

    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private string? _companyLogo;
    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _userDisplayName = string.Empty;
    [ObservableProperty] private string _roleDisplay = string.Empty;
    [ObservableProperty] private bool _isAdmin;

    /// <summary>
    /// Starts empty and is filled only by InitializeAsync from the printer service;
    /// ResolveSelection and the new-printer form both pick their defaults from it.
    /// </summary>
    [ObservableProperty] private string[] _availablePrinters = System.Array.Empty<string>();
    [ObservableProperty] private string? _selectedPrinterA4;
    [ObservableProperty] private string _copiesA4Text = "1";
    [ObservableProperty] private string _businessAddress = string.Empty;
    [ObservableProperty] private string _businessPhone = string.Empty;

    /// <summary>
    /// Form state for AddTicketPrinterAsync; the entered name and the chosen system device together
    /// become one ConfiguredPrinter.
    /// </summary>
    [ObservableProperty] private string _newPrinterName = string.Empty;
    [ObservableProperty] private string? _newPrinterSystemName;
    [ObservableProperty] private bool _newPrinterIsDefault;

    /// <summary>
    /// Add, remove, default and active toggles change this list only in memory; nothing reaches the
    /// store until SavePrintersAsync runs.
    /// </summary>
    public ObservableCollection<ConfiguredPrinter> TicketPrinters { get; } = new();

    /// <summary>
    /// Shared re-entry guard for the business, network and printer save commands; the test-print
    /// commands ignore it.
    /// </summary>
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string _cloudAuthApiUrl = string.Empty;
    [ObservableProperty] private bool _useLocalPosApi;
    [ObservableProperty] private string _localPosApiBaseUrl = "http://192.168.1.50:5050";
    [ObservableProperty] private bool _cloudSyncEnabled;

    public ProfileViewModel(
        ISessionService sessionService,
        IPrinterSettingsStore printerSettingsStore,
        IConfiguredPrinterStore configuredPrinterStore,
        IBusinessProfileStore businessProfileStore,
        IPrinterService printerService,
        INetworkSettingsStore networkSettingsStore,
        IAppConfigurationService appConfiguration)
    {
        _sessionService = sessionService;
        _printerSettingsStore = printerSettingsStore;
        _configuredPrinterStore = configuredPrinterStore;
        _businessProfileStore = businessProfileStore;
        _printerService = printerService;
        _networkSettingsStore = networkSettingsStore;
        _appConfiguration = appConfiguration;
    }

    /// <summary>
    /// Partial hook generated for UseLocalPosApi; without it the bound mode description would keep
    /// showing the previous mode's text.
    /// </summary>
    partial void OnUseLocalPosApiChanged(bool value)
    {
        OnPropertyChanged(nameof(NetworkModeDescription));
    }

    /// <summary>
    /// Returns with the defaults untouched when there is no session; any exception during loading
    /// is logged and reported as a single toast, leaving the properties partly filled.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var session = await _sessionService.GetSessionAsync();
            if (session is null)
            {
                return;
            }

            CompanyName = session.Company.Name;
            CompanyLogo = string.IsNullOrWhiteSpace(session.Company.Logo) ? "normerio_brand.png" : session.Company.Logo;
            Username = session.User.Username;
            UserDisplayName = session.User.Name;
            RoleDisplay = session.User.RoleDisplay;
            IsAdmin = session.User.IsAdmin;

            var business = _businessProfileStore.Load();
            // Stored business values win; a blank stored value falls back to the session branch's
            // data, then to an empty string.
            BusinessAddress = string.IsNullOrWhiteSpace(business.Address)
                ? session.User.Branch?.Address ?? string.Empty
                : business.Address;
            BusinessPhone = string.IsNullOrWhiteSpace(business.Phone)
                ? session.User.Branch?.Phone ?? string.Empty
                : business.Phone;

            // Runs before either printer store is read below.
            _configuredPrinterStore.EnsureLegacyMigration(_printerSettingsStore);

            // Enumerates installed printers on a worker thread so the caller's thread is not held
            // while the list is built.
            AvailablePrinters = await Task.Run(() => _printerService.GetInstalledPrinters().ToArray());

            var settings = _printerSettingsStore.Load();
            SelectedPrinterA4 = ResolveSelection(settings.PrinterA4, AvailablePrinters);
            // A stored count of zero or less is shown as "1".
            CopiesA4Text = settings.CopiesA4 <= 0 ? "1" : settings.CopiesA4.ToString();

            TicketPrinters.Clear();
            foreach (var printer in _configuredPrinterStore.Load())
            {
                TicketPrinters.Add(printer);
            }

            // With no configured printers yet, the first device is preselected and the default box
            // is ticked, so the first printer added becomes the default.
            if (TicketPrinters.Count == 0 && AvailablePrinters.Length > 0)
            {
                NewPrinterSystemName = AvailablePrinters[0];
                NewPrinterIsDefault = true;
            }
            else
            {
                NewPrinterSystemName = AvailablePrinters.FirstOrDefault();
            }

            CloudAuthApiUrl = _appConfiguration.AuthApiBaseUrl;
            var network = _networkSettingsStore.Load();
            UseLocalPosApi = network.UseLocalPosApi;
            LocalPosApiBaseUrl = network.LocalPosApiBaseUrl;
            CloudSyncEnabled = network.CloudSyncEnabled;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
            await ShowToastAsync("No se pudo cargar la configuración de perfil.");
        }
    }

    /// <summary>
    /// Keeps the saved name only if it matches an installed printer, ignoring case; otherwise
    /// returns the first printer, or null when none exist. Example: saved "hp" with printers ["HP",
    /// "Epson"] returns "hp"; saved "Canon" returns "HP".
    /// </summary>
    private static string? ResolveSelection(string? saved, string[] printers)
    {
        if (printers.Length == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(saved) &&
            printers.Contains(saved, StringComparer.OrdinalIgnoreCase))
        {
            return saved;
        }

        return printers[0];
    }

    [RelayCommand]
    private async Task SaveBusinessProfileAsync()
    {
        // Drops the command while another save is in progress instead of queuing it.
        if (IsSaving)
        {
            return;
        }

        IsSaving = true;
        try
        {
            _businessProfileStore.Save(new BusinessProfileSettings
            {
                Address = BusinessAddress?.Trim() ?? string.Empty,
                Phone = BusinessPhone?.Trim() ?? string.Empty
            });

            await ShowToastAsync("Datos del negocio guardados.");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
            await ShowToastAsync("No se pudieron guardar los datos del negocio.");
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task SaveNetworkSettingsAsync()
    {
        if (IsSaving)
        {
            return;
        }

        IsSaving = true;
        try
        {
            await _networkSettingsStore.SaveAsync(new NetworkSettings
            {
                UseLocalPosApi = UseLocalPosApi,
                LocalPosApiBaseUrl = LocalPosApiBaseUrl,
                CloudSyncEnabled = CloudSyncEnabled
            });

            // Called after the save completes, so the app configuration is re-read with the new
            // network values.
            _appConfiguration.Reload();
            await ShowToastAsync("Configuración de red guardada.");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
            await ShowToastAsync("No se pudo guardar la configuración de red.");
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task AddTicketPrinterAsync()
    {
        if (string.IsNullOrWhiteSpace(NewPrinterName))
        {
            await ShowToastAsync("Ingresá un nombre para la impresora.");
            return;
        }

        if (string.IsNullOrWhiteSpace(NewPrinterSystemName))
        {
            await ShowToastAsync("Seleccioná el dispositivo del sistema.");
            return;
        }

        // The code is derived from the printers currently in the list, including unsaved ones.
        var code = ConfiguredPrinterStore.GenerateNextCode(TicketPrinters.ToArray());
        // Clears every other default first so that at most one printer stays default when the new
        // one claims it.
        if (NewPrinterIsDefault)
        {
            foreach (var existing in TicketPrinters)
            {
                existing.IsDefault = false;
            }
        }

        // The initializer runs before Add, so TicketPrinters.Count is the count before insertion;
        // an empty list therefore makes the first printer default even if the box is unticked.
        TicketPrinters.Add(new ConfiguredPrinter
        {
            Code = code,
            Name = NewPrinterName.Trim(),
            SystemPrinterName = NewPrinterSystemName.Trim(),
            Type = "Térmica",
            Width = "80 mm",
            IsActive = true,
            IsDefault = NewPrinterIsDefault || TicketPrinters.Count == 0
        });

        // The chosen system device is kept, so several printers can be added on the same device in
        // a row.
        NewPrinterName = string.Empty;
        NewPrinterIsDefault = false;
    }

    [RelayCommand]
    private void SetDefaultPrinter(ConfiguredPrinter printer)
    {
        foreach (var existing in TicketPrinters)
        {
            // Compares by Code rather than by reference, so any entry sharing that code is marked
            // default.
            existing.IsDefault = existing.Code == printer.Code;
        }
    }

    [RelayCommand]
    private void TogglePrinterActive(ConfiguredPrinter printer)
    {
        printer.IsActive = !printer.IsActive;
    }

    [RelayCommand]
    private void RemovePrinter(ConfiguredPrinter printer)
    {
        TicketPrinters.Remove(printer);
    }

    [RelayCommand]
    private async Task SavePrintersAsync()
    {
        if (IsSaving)
        {
            return;
        }

        IsSaving = true;
        try
        {
            var copies = ParseCopies(CopiesA4Text);
            // Prefers an active default printer, then the first active one; inactive printers are
            // never chosen, and the result is null when none are active.
            var defaultTicket = TicketPrinters.FirstOrDefault(p => p.IsActive && p.IsDefault)
                                ?? TicketPrinters.FirstOrDefault(p => p.IsActive);

            // The whole list, inactive entries included, is written before the summary printer
            // settings.
            _configuredPrinterStore.Save(TicketPrinters.ToArray());

            // The summary stores only the chosen ticket printer's system name, with an empty
            // string when none is found, and always one ticket copy.
            _printerSettingsStore.Save(new PrinterSettings
            {
                PrinterA4 = SelectedPrinterA4 ?? string.Empty,
                CopiesA4 = copies,
                PrinterTicket80mm = defaultTicket?.SystemPrinterName ?? string.Empty,
                CopiesTicket80mm = 1
            });

            // Writes the parsed value back, so invalid input such as "abc" or "-2" shows as "1"
            // after saving.
            CopiesA4Text = copies.ToString();
            await ShowToastAsync("Configuración de impresoras guardada.");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
            await ShowToastAsync("No se pudo guardar la configuración de impresoras.");
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task TestPrintA4Async()
    {
        var copies = ParseCopies(CopiesA4Text);
        // The service signals success with a null result and failure with a message that is shown
        // as is. This call is not wrapped in a try block, unlike the save commands.
        var error = await _printerService.PrintTestAsync(
            PrinterKind.A4,
            SelectedPrinterA4 ?? string.Empty,
            copies,
            CompanyName);

        await ShowToastAsync(error is null ? "Prueba A4 enviada a la impresora." : error);
    }

    [RelayCommand]
    private async Task TestPrintTicketAsync(ConfiguredPrinter printer)
    {
        // Uses the row's system device with one copy, whether or not that printer is active or
        // saved.
        var error = await _printerService.PrintTestAsync(
            PrinterKind.Ticket80mm,
            printer.SystemPrinterName,
            1,
            CompanyName);

        await ShowToastAsync(error is null
            ? $"Prueba enviada a {printer.Code}."
            : error);
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Does nothing unless the current application is this app's App type.
        if (Application.Current is not App app)
        {
            return;
        }

        await app.LogoutAsync();
    }

    /// <summary>
    /// Trims before parsing, so " 3 " gives 3. Zero, negative or non-numeric input gives 1.
    /// </summary>
    private static int ParseCopies(string? text)
    {
        if (int.TryParse(text?.Trim(), out var value) && value > 0)
        {
            return value;
        }

        return 1;
    }

    /// <summary>
    /// Shows the toast on the main thread so it can be called after awaits on any thread. Any
    /// failure to show it is swallowed, so the error paths of callers can never throw from here.
    /// </summary>
    private static async Task ShowToastAsync(string message)
    {
        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var toast = Toast.Make(message, ToastDuration.Short, 14);
                await toast.Show();
            });
        }
        catch (Exception)
        {
        }
    }
}
