using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPosMAUI.Helpers;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class ProfilePage : ContentPage
{
    public ProfilePage()
    {
        InitializeComponent();
        PrimaryPrinterEntry.SelectedIndexChanged += OnPrimaryPrinterSelectedIndexChanged;
        DevicesButton.Clicked += OnDevicesClicked;
        TicketPrintersView.ItemTemplate = new DataTemplate(new PrinterBindings { root = this }.LoadDataTemplate);
        TicketPrintersEditView.ItemTemplate = CreatePrinterTemplate();
        VersionLabel.Text = $"Versión {AppVersionInfo.Current} ({AppVersionInfo.Build})";

        BindingContext = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<ProfileViewModel>();

        if (BindingContext is not ProfileViewModel)
        {
            System.Diagnostics.Debug.WriteLine(
                "[ProfilePage] BindingContext could not be resolved via DI; " +
                "falling back to empty profile");
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is ProfileViewModel viewModel)
            await viewModel.InitializeAsync();
    }

    private void OnToggleMenuClicked(object? sender, EventArgs e)
    {
        if (Shell.Current is AppShell shell)
            shell.ToggleFlyout();
    }

    private async void OnDevicesClicked(object? sender, EventArgs e)
    {
        var page = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<DevicesPage>();
        if (page is null)
            return;

        await Navigation.PushAsync(page);
    }

    private void OnPrimaryPrinterSelectedIndexChanged(object? sender, EventArgs e)
    {
        // An index of -1 means nothing is selected, which leaves the primary flags and saved
        // printers unchanged.
        if (PrimaryPrinterEntry.SelectedIndex < 0)
            return;

        if (BindingContext is not ProfileViewModel viewModel)
            return;

        // The picker's index is used to look up TicketPrinters, so the picker must list the
        // printers in the same order.
        var selectedPrinter = viewModel.TicketPrinters[PrimaryPrinterEntry.SelectedIndex];
        foreach (var printer in viewModel.TicketPrinters)
        {
            // Comparing by reference keeps exactly one printer primary, even if two printers
            // compare equal.
            printer.IsDefault = ReferenceEquals(printer, selectedPrinter);
        }

        viewModel.SavePrintersCommand.Execute(null);
    }
}
