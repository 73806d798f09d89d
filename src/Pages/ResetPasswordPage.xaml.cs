/*
 * Uses the injected view model as binding context and, on each appearance, gives it the page's
 * navigation and a reader for both password entries, then focuses the first entry.
 */
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class ResetPasswordPage : ContentPage
{
    private readonly ResetPasswordViewModel _viewModel;

    public ResetPasswordPage(ResetPasswordViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.BindNavigation(Navigation);
        // Null entry text becomes an empty string, so the callback always returns two non-null
        // strings.
        _viewModel.ReadPasswords = () => (NewPasswordEntry.Text ?? string.Empty, ConfirmPasswordEntry.Text ?? string.Empty);
        MainThread.BeginInvokeOnMainThread(() => NewPasswordEntry.Focus());
    }
}
