/*
 * Validates the sign-up form locally, sends it to the auth API and, on success, loads the returned
 * challenge into the shared AuthFlowContext with purpose REGISTER before pushing OtpPage. Every
 * field except the two passwords is trimmed before sending; the passwords go exactly as typed.
 * IsBusy blocks a second submit and is cleared in the finally block, while exceptions from the API
 * call propagate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

/// <summary>
/// Registers a company and its admin, then hands the one-time code of its e-mail to OtpPage.
/// </summary>
public partial class RegisterViewModel : ObservableObject
{
    private readonly IAuthApiClient _authApiClient;
    private readonly AuthFlowContext _flowContext;

    [ObservableProperty]
    private string _companyName = string.Empty;

    [ObservableProperty]
    private string _adminName = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isBusy;

    public RegisterViewModel(IAuthApiClient authApiClient, AuthFlowContext flowContext)
    {
        _authApiClient = authApiClient;
        _flowContext = flowContext;
    }

    [RelayCommand]
    private async Task RegisterAsync()
    {
        if (IsBusy)
        {
            return;
        }

        HasError = false;
        // Local validation stops the request before the server is contacted, and the first failing
        // rule's message is shown.
        var error = Validate();
        if (error is not null)
        {
            ErrorMessage = error;
            HasError = true;
            return;
        }

        IsBusy = true;
        try
        {
            var (success, data, message) = await _authApiClient.RegisterAsync(new RegisterRequest
            {
                CompanyName = CompanyName.Trim(),
                AdminName = AdminName.Trim(),
                Email = Email.Trim(),
                Password = Password,
                ConfirmPassword = ConfirmPassword
            });

            if (!success || data is null)
            {
                // The server's own message is shown on failure.
                ErrorMessage = message;
                HasError = true;
                return;
            }

            // The shared context is a singleton: every field the code step reads is overwritten,
            // so nothing of an earlier reset or new-device flow is left behind.
            _flowContext.ChallengeToken = data.ChallengeToken;
            _flowContext.MaskedEmail = data.MaskedEmail;
            _flowContext.Purpose = "REGISTER";
            _flowContext.Title = "Verificá tu correo";
            _flowContext.Subtitle = message;
            _flowContext.PendingOtpCode = string.Empty;
            _flowContext.PasswordResetOtpVerified = false;

            var current = GetCurrentPage();
            if (current is not null)
            {
                // Nothing is pushed when no current page is found, and the form keeps its values.
                await current.Navigation.PushAsync(GetService<OtpPage>());
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task GoBackAsync()
    {
        var current = GetCurrentPage();
        if (current is not null)
        {
            await current.Navigation.PopAsync();
        }
    }

    private string? Validate()
    {
        // The rules run in order and the first failure wins, so an empty field is reported before
        // a malformed e-mail.
        if (string.IsNullOrWhiteSpace(CompanyName) || string.IsNullOrWhiteSpace(AdminName) ||
            string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(ConfirmPassword))
        {
            return "Completá todos los campos.";
        }

        // Only an @ anywhere in the text is required, so a@ passes.
        if (!Email.Contains('@'))
        {
            return "Ingresá un correo válido.";
        }

        // Length counts characters as typed, so exactly 8 passes and 7 is rejected.
        if (Password.Length < 8)
        {
            return "La contraseña debe tener al menos 8 caracteres.";
        }

        // Ordinal comparison is exact in case and culture: Clave123 and clave123 do not match.
        return string.Equals(Password, ConfirmPassword, StringComparison.Ordinal)
            ? null
            : "Las contraseñas no coinciden.";
    }

    private static Page? GetCurrentPage()
    {
        var root = Application.Current?.Windows.FirstOrDefault()?.Page;
        // Same lookup as in ForgotPasswordViewModel: the visible page of a NavigationPage root,
        // else the root itself.
        return root is NavigationPage nav ? nav.CurrentPage : root;
    }

    private static T GetService<T>() where T : class
    {
        // Throws InvalidOperationException when no handler or service provider exists yet.
        return Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<T>()
            ?? throw new InvalidOperationException();
    }
}
