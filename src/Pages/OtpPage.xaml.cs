using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class OtpPage : ContentPage
{
    private readonly OtpViewModel _viewModel;

    public OtpPage(OtpViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The flow that pushed this page (new device, register, password reset) left its
        // challenge in the shared context.
        _viewModel.LoadFromContext();
        CodeInput.FocusFirst();
    }
}
