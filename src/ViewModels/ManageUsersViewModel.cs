/*
 * Backs a screen that lists company users and lets the user create them, edit them and switch them
 * active or inactive through IPosApiClient. InitializeAsync loads the data once, and ReloadAsync
 * fetches branches and users together to fill two observable collections. NewUser and EditUser
 * fill the shared Edit* fields and open the editor. SaveAsync validates those fields, then creates
 * or updates depending on _editingId. After a successful save or toggle, _isInitialized is cleared
 * so that InitializeAsync reloads both lists.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class ManageUsersViewModel : ObservableObject
{
    private readonly IPosApiClient _posApiClient;
    /// <summary>
    /// Zero means the editor is creating a user, and any other value is the id of the user being
    /// updated. NewUser resets it and EditUser sets it.
    /// </summary>
    private int _editingId;
    /// <summary>
    /// Makes repeated InitializeAsync calls skip the load. SaveAsync and ToggleActiveAsync clear it
    /// to force a fresh reload.
    /// </summary>
    private bool _isInitialized;

    public bool HasLoadError => !string.IsNullOrWhiteSpace(LoadError);
    public bool ShowPlaceholder => !IsEditing;
    public bool CanToggleActive => IsEditMode;
    /// <summary>
    /// In create mode the password box is always shown. In edit mode it shows only while
    /// EditPassword holds non-blank text, and EditUser clears that text.
    /// </summary>
    public bool ShowPasswordField => !IsEditMode || !string.IsNullOrWhiteSpace(EditPassword);
    public bool ShowUsernameField => !IsEditMode;

    public ObservableCollection<UserItemModel> Users { get; } = [];
    public ObservableCollection<AuthBranch> BranchOptions { get; } = [];
    /// <summary>
    /// These two roles are the only ones the editor offers.
    /// </summary>
    public IReadOnlyList<string> RoleOptions { get; } = [UserRoles.Mozo, UserRoles.Cajero];

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string? _loadError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder))]
    private bool _isEditing;

    [ObservableProperty]
    private string _editorTitle = "Nuevo empleado";

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editUsername = string.Empty;

    [ObservableProperty]
    private string _editPassword = string.Empty;

    [ObservableProperty]
    private string _editRole = UserRoles.Mozo;

    [ObservableProperty]
    private AuthBranch? _editBranch;

    [ObservableProperty]
    private bool _editActive = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggleActive))]
    [NotifyPropertyChangedFor(nameof(ShowPasswordField))]
    [NotifyPropertyChangedFor(nameof(ShowUsernameField))]
    private bool _isEditMode;

    /// <summary>
    /// The computed properties have no backing fields, so these handlers raise their change
    /// notifications whenever a source property changes.
    /// </summary>
    partial void OnLoadErrorChanged(string? value) => OnPropertyChanged(nameof(HasLoadError));
    partial void OnEditPasswordChanged(string value) => OnPropertyChanged(nameof(ShowPasswordField));
    partial void OnIsEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPasswordField));
        OnPropertyChanged(nameof(ShowUsernameField));
    }

    public ManageUsersViewModel(IPosApiClient posApiClient)
    {
        _posApiClient = posApiClient;
    }

    public async ValueTask InitializeAsync()
    {
        if (_isInitialized)
            return;

        // The flag is set before awaiting, so a second call made during the load returns at once
        // instead of starting another load.
        _isInitialized = true;
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        IsLoading = true;
        LoadError = null;

        try
        {
            // Both requests start before either is awaited, so they run concurrently. The later
            // awaits only read results that have already completed.
            var branchesTask = _posApiClient.GetBranchesAsync();
            var usersTask = _posApiClient.GetUsersAsync();

            await Task.WhenAll(branchesTask, usersTask);

            var (branchOk, branchList, branchError) = await branchesTask;
            BranchOptions.Clear();
            // Only active branches become options. A successful call that returns a null list
            // leaves the options empty without setting an error.
            if (branchOk && branchList is not null)
            {
                foreach (var b in branchList.Where(b => b.Active))
                    BranchOptions.Add(b);
            }
            else if (!branchOk)
            {
                LoadError = branchError;
            }

            var (ok, users, error) = await usersTask;
            Users.Clear();

            if (!ok || users is null)
            {
                // ??= keeps the branch error when both calls fail, so the user error shows only if
                // branches loaded fine. Returning here leaves Users empty, and the finally block
                // still clears IsLoading.
                LoadError ??= error;
                return;
            }

            foreach (var user in users)
                Users.Add(UserItemModel.FromCompanyUser(user));
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewUser()
    {
        // A new user needs a default branch. With no active branch the alert is fired without
        // awaiting, and the editor stays closed.
        if (BranchOptions.Count == 0)
        {
            _ = Shell.Current.DisplayAlert(
                "Sin sucursales",
                "Creá al menos una sucursal activa antes de agregar empleados.",
                "Ok");
            return;
        }

        _editingId = 0;
        IsEditMode = false;
        EditorTitle = "Nuevo empleado";
        EditName = string.Empty;
        EditUsername = string.Empty;
        EditPassword = string.Empty;
        EditRole = UserRoles.Mozo;
        // The main branch is preferred, otherwise the first option. First cannot throw here
        // because the count was checked above.
        EditBranch = BranchOptions.FirstOrDefault(b => b.IsMain) ?? BranchOptions.First();
        EditActive = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditUser(UserItemModel? user)
    {
        if (user is null)
            return;

        _editingId = user.Id;
        IsEditMode = true;
        EditorTitle = "Editar empleado";
        EditName = user.Name;
        EditUsername = user.Username;
        EditPassword = string.Empty;
        EditRole = user.Role;
        // If the user's branch is not among the active options, the first option is used instead.
        // If there are no options it is null, which SaveAsync rejects.
        EditBranch = BranchOptions.FirstOrDefault(b => b.Id == user.BranchId)
                     ?? BranchOptions.FirstOrDefault();
        EditActive = user.Active;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        IsEditMode = false;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var name = EditName.Trim();
        // The name is trimmed, and the username is trimmed and lowercased, so " Ana.P " becomes
        // "ana.p". The password is left exactly as typed.
        var username = EditUsername.Trim().ToLowerInvariant();
        var password = EditPassword;
        var branch = EditBranch;

        // Name and branch are checked before IsSaving is set. Returns inside the try block below
        // still reach finally, which resets IsSaving.
        if (name.Length < 2)
        {
            await Shell.Current.DisplayAlert("Validación", "El nombre debe tener al menos 2 caracteres.", "Ok");
            return;
        }

        if (branch is null)
        {
            await Shell.Current.DisplayAlert("Validación", "Seleccioná una sucursal.", "Ok");
            return;
        }

        IsSaving = true;

        try
        {
            // The create path requires a username of at least 3 characters and a password of at
            // least 8 characters.
            if (_editingId == 0)
            {
                if (username.Length < 3)
                {
                    await Shell.Current.DisplayAlert("Validación", "El usuario debe tener al menos 3 caracteres.", "Ok");
                    return;
                }

                if (password.Length < 8)
                {
                    await Shell.Current.DisplayAlert("Validación", "La contraseña debe tener al menos 8 caracteres.", "Ok");
                    return;
                }

                var (ok, _, message) = await _posApiClient.CreateUserAsync(new CreateCompanyUserRequest
                {
                    Name = name,
                    Username = username,
                    Password = password,
                    Role = EditRole,
                    BranchId = branch.Id
                });

                if (!ok)
                {
                    await Shell.Current.DisplayAlert("Error", message, "Ok");
                    return;
                }

                await ShowToastAsync(message);
            }
            else
            {
                // Updates never send the username. The password is added only when one was typed.
                var updateRequest = new UpdateCompanyUserRequest
                {
                    Name = name,
                    Role = EditRole,
                    BranchId = branch.Id,
                    Active = EditActive
                };

                // A blank or whitespace-only password leaves the current one unchanged. Any other
                // value must still reach 8 characters.
                if (!string.IsNullOrWhiteSpace(password))
                {
                    if (password.Length < 8)
                    {
                        await Shell.Current.DisplayAlert("Validación", "La contraseña debe tener al menos 8 caracteres.", "Ok");
                        return;
                    }

                    updateRequest.Password = password;
                }

                var (ok, _, message) = await _posApiClient.UpdateUserAsync(_editingId, updateRequest);

                if (!ok)
                {
                    await Shell.Current.DisplayAlert("Error", message, "Ok");
                    return;
                }

                await ShowToastAsync(message);
            }

            // The editor closes and both lists reload only after the API reports success. A
            // failure keeps the editor open with the entered values.
            IsEditing = false;
            IsEditMode = false;
            _isInitialized = false;
            await InitializeAsync();
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(UserItemModel? user)
    {
        if (user is null)
            return;

        // The verb fills both the title and the prompt, with its first letter capitalised. For
        // example, "desactivar" with name Ana gives ¿Desactivar "Ana"?.
        var action = user.Active ? "desactivar" : "activar";
        var confirm = await Shell.Current.DisplayAlert(
            user.Active ? "Desactivar empleado" : "Activar empleado",
            $"¿{char.ToUpper(action[0])}{action[1..]} \"{user.Name}\"?",
            "Sí",
            "No");

        if (!confirm)
            return;

        // The update request needs a branch id, so a user without a branch cannot be toggled.
        if (user.BranchId is null)
        {
            await Shell.Current.DisplayAlert("Error", "El empleado no tiene sucursal asignada.", "Ok");
            return;
        }

        IsSaving = true;

        try
        {
            // The user's current name, role and branch are sent unchanged, and only Active is
            // flipped.
            var (ok, _, message) = await _posApiClient.UpdateUserAsync(user.Id, new UpdateCompanyUserRequest
            {
                Name = user.Name,
                Role = user.Role,
                BranchId = user.BranchId.Value,
                Active = !user.Active
            });

            if (!ok)
            {
                await Shell.Current.DisplayAlert("Error", message, "Ok");
                return;
            }

            // This method does not change the user item, so user.Active still holds the old value.
            // The toast therefore names the new state.
            await ShowToastAsync(user.Active ? "Empleado desactivado." : "Empleado activado.");
            _isInitialized = false;
            await InitializeAsync();
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Known role constants map to display labels, and any other role string is shown as it is.
    /// </summary>
    public static string RoleLabel(string role) => role switch
    {
        UserRoles.Cajero => "Cajero",
        UserRoles.Mozo => "Mozo",
        _ => role
    };

    /// <summary>
    /// The toast is built and shown on the main thread. Any exception is swallowed, so a failed
    /// toast never turns a completed save into an error.
    /// </summary>
    private static async Task ShowToastAsync(string message)
    {
        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var toast = Toast.Make(message, CommunityToolkit.Maui.Core.ToastDuration.Short, 14);
                await toast.Show();
            });
        }
        catch
        {
        }
    }
}
