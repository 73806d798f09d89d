/*
 * Validates and submits a new password for the reset flow, taking the challenge token and OTP
 * state from the shared flow context. ResetAsync reads the fields, runs local checks in a fixed
 * order, and sends one request. On success it clears the flow context and pops to the root page,
 * using the navigation given to BindNavigation if one was set and otherwise the first window's
 * NavigationPage.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Controls;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class ResetPasswordViewModel : ObservableObject
{
    private readonly IAuthApiClient _authApiClient;
    private readonly AuthFlowContext _flowContext;
    private INavigation? _navigation;

    public string MaskedEmailHint => string.IsNullOrWhiteSpace(_flowContext.MaskedEmail)
        ? "Elegí una contraseña segura (mínimo 8 caracteres)."
        : $"Código verificado para {_flowContext.MaskedEmail}";

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    public ResetPasswordViewModel(IAuthApiClient authApiClient, AuthFlowContext flowContext)
    {
        _authApiClient = authApiClient;
        _flowContext = flowContext;
    }

    /// <summary>
    /// When set, this supplies the field values at submit time and overwrites the bound NewPassword
    /// and ConfirmPassword. When it is null, the bound values are kept.
    /// </summary>
    public System.Func<(string NewPassword, string ConfirmPassword)>? ReadPasswords { get; set; }

    public void BindNavigation(INavigation navigation) => _navigation = navigation;

    [RelayCommand]
    private async Task ResetAsync()
    {
        // Ignores re-entry while a request is in flight.
        if (IsBusy)
        {
            return;
        }

        HasError = false;
        (NewPassword, ConfirmPassword) = ReadPasswords?.Invoke() ?? (NewPassword, ConfirmPassword);

        if (string.IsNullOrWhiteSpace(NewPassword) || string.IsNullOrWhiteSpace(ConfirmPassword))
        {
            ErrorMessage = "Completá ambos campos de contraseña.";
            HasError = true;
            return;
        }

        if (NewPassword.Length < 8)
        {
            ErrorMessage = "La contraseña debe tener al menos 8 caracteres.";
            HasError = true;
            return;
        }

        if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
        {
            ErrorMessage = "Las contraseñas no coinciden.";
            HasError = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(_flowContext.ChallengeToken))
        {
            ErrorMessage = "La sesión expiró. Volvé a solicitar el código.";
            HasError = true;
            return;
        }

        // If the OTP is not already verified, a pending code is required and must have at least
        // OtpInputView.DigitCount characters. Because && binds tighter than ||, each branch
        // applies only when the OTP is not verified.
        if (!_flowContext.PasswordResetOtpVerified && string.IsNullOrWhiteSpace(_flowContext.PendingOtpCode) ||
            (!_flowContext.PasswordResetOtpVerified && _flowContext.PendingOtpCode.Length < OtpInputView.DigitCount))
        {
            ErrorMessage = "Primero ingresá el código de verificación.";
            HasError = true;
            return;
        }

        IsBusy = true;
        try
        {
            var reset = new ResetPasswordRequest
            {
                ChallengeToken = _flowContext.ChallengeToken,
                Code = _flowContext.PasswordResetOtpVerified ? string.Empty : _flowContext.PendingOtpCode,
                NewPassword = NewPassword,
                ConfirmPassword = ConfirmPassword
            };

            var (success, message) = await _authApiClient.ResetPasswordAsync(reset);
            if (!success)
            {
                ErrorMessage = string.IsNullOrWhiteSpace(message)
                    ? "No se pudo actualizar la contraseña."
                    : message;
                HasError = true;
                return;
            }

            // After the token is cleared here, a repeated submit stops at the challenge-token
            // check instead of resending the spent challenge.
            _flowContext.PendingOtpCode = string.Empty;
            _flowContext.PasswordResetOtpVerified = false;
            _flowContext.ChallengeToken = string.Empty;

            try
            {
                // Toast failures are swallowed so navigation still runs after a successful reset.
                await Toast.Make(string.IsNullOrWhiteSpace(message) ? "Contraseña actualizada." : message).Show();
            }
            catch
            {
                // ignored
            }

            if (_navigation != null)
            {
                await _navigation.PopToRootAsync();
            }
            else if (Application.Current?.Windows.FirstOrDefault()?.Page is NavigationPage navPage)
            {
                await navPage.PopToRootAsync();
            }
        }
        catch (Exception)
        {
            // Any exception from the request or from navigation ends here, even if the flow
            // context was already cleared.
            ErrorMessage = "Ocurrió un error al actualizar la contraseña. Intentá nuevamente.";
            HasError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
