/*
 * Drives a screen for listing, creating, editing and activating or deactivating branches through
 * IPosApiClient. ReloadAsync fetches the list into Branches, or sets LoadError when the call
 * fails. NewBranch and EditBranch fill the shared Edit* fields and _editingId, which SaveAsync
 * then reads to choose between a create and an update request. After a successful save or toggle,
 * _isInitialized is cleared and InitializeAsync is called again, so the list is reloaded from the
 * API. IsLoading and IsSaving are reset in finally blocks, even when an awaited call throws.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class ManageBranchesViewModel : ObservableObject
{
    private readonly IPosApiClient _posApiClient;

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
    private bool _editIsMain;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggleActive))]
    private bool _isEditMode;

    /// <summary>
    /// A value of 0 means the editor is creating a new branch; any other value is the id that
    /// SaveAsync passes to UpdateBranchAsync. NewBranch sets it to 0 and EditBranch sets it to the
    /// selected branch's id.
    /// </summary>
    private int _editingId;
    /// <summary>
    /// Makes the first InitializeAsync call load once; SaveAsync and ToggleActiveAsync clear it to
    /// force a reload.
    /// </summary>
    private bool _isInitialized;

    public ManageBranchesViewModel(IPosApiClient posApiClient)
    {
        _posApiClient = posApiClient;
    }

    public bool HasLoadError => !string.IsNullOrWhiteSpace(LoadError);
    public bool ShowPlaceholder => !IsEditing;
    public bool CanToggleActive => IsEditMode;

    public ObservableCollection<BranchItemModel> Branches { get; } = [];

    [ObservableProperty]
    private string _editorTitle = "Nueva sucursal";

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editAddress = string.Empty;

    [ObservableProperty]
    private string _editPhone = string.Empty;

    [ObservableProperty]
    private bool _editActive = true;

    public async ValueTask InitializeAsync()
    {
        if (_isInitialized) return;
        _isInitialized = true;
        await ReloadAsync();
    }

    /// <summary>
    /// HasLoadError is computed, so its change is raised by hand whenever LoadError changes.
    /// </summary>
    partial void OnLoadErrorChanged(string? value) => OnPropertyChanged(nameof(HasLoadError));

    [RelayCommand]
    private async Task ReloadAsync()
    {
        IsLoading = true;
        LoadError = null;
        try
        {
            var (ok, branches, errorMessage) = await _posApiClient.GetBranchesAsync();
            // The list is cleared before the result is checked, so a failed reload leaves Branches
            // empty instead of showing stale rows.
            Branches.Clear();

            if (!ok || branches is null)
            {
                LoadError = errorMessage;
                return;
            }

            foreach (var branch in branches)
            {
                Branches.Add(BranchItemModel.FromAuthBranch(branch));
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewBranch()
    {
        _editingId = 0;
        IsEditMode = false;
        EditorTitle = "Nueva sucursal";
        EditName = string.Empty;
        EditAddress = string.Empty;
        EditPhone = string.Empty;
        // The first branch defaults to main: with an empty list EditIsMain starts true, otherwise
        // it starts false.
        EditIsMain = Branches.Count == 0;
        EditActive = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditBranch(BranchItemModel? branch)
    {
        if (branch is null) return;

        _editingId = branch.Id;
        IsEditMode = true;
        EditorTitle = "Editar sucursal";
        EditName = branch.Name;
        EditAddress = branch.Address;
        EditPhone = branch.Phone;
        EditIsMain = branch.IsMain;
        EditActive = branch.Active;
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
        // Values are trimmed before validation, so a name of " A " counts as length 1 and is
        // rejected.
        var name = EditName.Trim();
        var address = EditAddress.Trim();
        var phone = EditPhone.Trim();

        if (name.Length < 2)
        {
            await Shell.Current.DisplayAlert("Validación", "El nombre debe tener al menos 2 caracteres.", "Ok");
            return;
        }

        if (address.Length < 3)
        {
            await Shell.Current.DisplayAlert("Validación", "La dirección es obligatoria.", "Ok");
            return;
        }

        IsSaving = true;
        try
        {
            // The create request carries no Active flag; only updates send EditActive.
            if (_editingId == 0)
            {
                var request = new CreateBranchRequest
                {
                    Name = name,
                    Address = address,
                    Phone = phone,
                    IsMain = EditIsMain,
                };

                var (ok, _, message) = await _posApiClient.CreateBranchAsync(request);
                if (!ok)
                {
                    await Shell.Current.DisplayAlert("Error", message, "Ok");
                    return;
                }

                await ShowToastAsync(message);
            }
            else
            {
                var request = new UpdateBranchRequest
                {
                    Name = name,
                    Address = address,
                    Phone = phone,
                    IsMain = EditIsMain,
                    Active = EditActive,
                };

                var (ok, _, message) = await _posApiClient.UpdateBranchAsync(_editingId, request);
                if (!ok)
                {
                    await Shell.Current.DisplayAlert("Error", message, "Ok");
                    return;
                }

                await ShowToastAsync(message);
            }

            // This is reached only after the API call succeeded. Failures return early and keep
            // the editor open with the user's input.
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
    private async Task ToggleActiveAsync(BranchItemModel? branch)
    {
        if (branch is null) return;

        // An active main branch cannot be deactivated, but an inactive main branch may still be
        // activated.
        if (branch.IsMain && branch.Active)
        {
            await Shell.Current.DisplayAlert("No permitido", "No podés desactivar la sucursal principal. Asigná otra como principal antes.", "Ok");
            return;
        }

        // For an active branch named Centro, the action is "desactivar" and the message becomes
        // ¿Desactivar "Centro"? after its first letter is uppercased.
        var action = branch.Active ? "desactivar" : "activar";
        var confirm = await Shell.Current.DisplayAlert(
            branch.Active ? "Desactivar sucursal" : "Activar sucursal",
            $"¿{char.ToUpper(action[0])}{action[1..]} \"{branch.Name}\"?",
            "Sí", "No");

        if (!confirm) return;

        IsSaving = true;
        try
        {
            // Copies the branch's current fields and flips only Active, using the same update call
            // as the editor.
            var request = new UpdateBranchRequest
            {
                Name = branch.Name,
                Address = branch.Address,
                Phone = branch.Phone,
                IsMain = branch.IsMain,
                Active = !branch.Active,
            };

            var (ok, _, errorMessage) = await _posApiClient.UpdateBranchAsync(branch.Id, request);
            if (!ok)
            {
                await Shell.Current.DisplayAlert("Error", errorMessage, "Ok");
                return;
            }

            // branch.Active still holds the old state because the list has not been reloaded yet,
            // so true here means the branch was just deactivated.
            await ShowToastAsync(branch.Active ? "Sucursal desactivada." : "Sucursal activada.");
            _isInitialized = false;
            await InitializeAsync();
        }
        finally
        {
            IsSaving = false;
        }
    }

    private static async Task ShowToastAsync(string message)
    {
        try
        {
            // The toast is shown on the main thread, and any exception from it is swallowed. A
            // failed toast therefore never stops the reload that follows it in SaveAsync and
            // ToggleActiveAsync.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await Toast.Make(message, ToastDuration.Short, 14).Show();
            });
        }
        catch (Exception)
        {
            // Ignore toast errors.
        }
    }
}
