/*
 * Configures and builds the MAUI app. It registers the root App, the community toolkit and two
 * fonts, and applies two handler setups. It then fills the dependency container with services, an
 * HTTP handler and client chain, view models and pages. Last, it sets the default thread culture
 * to es-AR and returns the built app. Singletons share one instance for the app's lifetime, while
 * transients are created anew on every resolution.
 */
using System.Globalization;
using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Helpers;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.Services.LocalPos;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that styles and XAML use to refer to the
                    // font file.
                    fonts.AddFont("Poppins-Regular.ttf", "PoppinsRegular");
                    fonts.AddFont("Poppins-Bold.ttf", "PoppinsBold");
                });

            // These run before Build, so they execute before any page or handler instance exists.
            WindowChrome.ConfigureHandlers();
            InputChrome.ConfigureHandlers();

            // --- Services ---
            builder.Services.AddSingleton<INetworkSettingsStore, NetworkSettingsStore>();
            // Every service in this block is a singleton, so all consumers share the one instance
            // and whatever state it holds.
            builder.Services.AddSingleton<IAppConfigurationService, AppConfigurationService>();
            builder.Services.AddSingleton<ISessionService, SessionService>();
            builder.Services.AddSingleton<ILoginCredentialsStore, LoginCredentialsStore>();
            builder.Services.AddSingleton<ISubscriptionStateService, SubscriptionStateService>();
            // The two context classes are registered by concrete type, so anything injecting them
            // receives the same shared object rather than a copy.
            builder.Services.AddSingleton<AuthFlowContext>();
            builder.Services.AddSingleton<CheckoutContext>();
            builder.Services.AddSingleton<IAuthFlowCoordinator, AuthFlowCoordinator>();
            builder.Services.AddSingleton<IDeviceIdService, DeviceIdService>();
            builder.Services.AddSingleton<IPrinterSettingsStore, PrinterSettingsStore>();
            builder.Services.AddSingleton<IConfiguredPrinterStore, ConfiguredPrinterStore>();
            builder.Services.AddSingleton<IBusinessProfileStore, BusinessProfileStore>();
            builder.Services.AddSingleton<IPrinterService, PrinterService>();
            builder.Services.AddSingleton<ITicketService, TicketService>();

            // The factory runs lazily on first resolution. It takes only the host part of
            // AuthApiBaseUrl and passes it with AuthApiHostIp to the factory. If the base URL is
            // not an absolute URI, the Uri constructor throws at that first resolution, not at
            // startup.
            builder.Services.AddSingleton<System.Net.Http.HttpMessageHandler>(sp =>
            {
                var cfg = sp.GetRequiredService<IAppConfigurationService>();
                var host = new Uri(cfg.AuthApiBaseUrl).Host;
                return AuthApiHttpHandlerFactory.Create(host, cfg.AuthApiHostIp, allowInvalidCertificates: false);
            });
            // The HttpClient is a singleton built on the shared handler. disposeHandler is false
            // because the container owns the handler, so disposing the client leaves the handler
            // usable. Requests running past 30 seconds are cancelled by the client.
            builder.Services.AddSingleton(sp =>
            {
                var handler = sp.GetRequiredService<System.Net.Http.HttpMessageHandler>();
                var client = new System.Net.Http.HttpClient(handler, disposeHandler: false)
                {
                    Timeout = TimeSpan.FromSeconds(30),
                };
                client.DefaultRequestHeaders.UserAgent.ParseAdd("RestaurantPosMAUI/1.0");
                return client;
            });
            builder.Services.AddSingleton<IAuthApiClient, AuthApiClient>();
            builder.Services.AddSingleton<IPosApiClient, PosApiClient>();
            builder.Services.AddSingleton<IUpdateService, UpdateService>();
            builder.Services.AddSingleton<ProductImageCache>();
            builder.Services.AddSingleton<DataBaseService>();
            builder.Services.AddSingleton<ILocalPosHostService, LocalPosHostService>();

            // --- Default ViewModels (Singletons) ---
            builder.Services.AddSingleton<OrderViewModel>();
            builder.Services.AddSingleton<HomeViewModel>();

            // --- Transient ViewModels (Factory created - New instance every time) ---
            builder.Services.AddTransient<ManageMenuItemViewModel>();
            builder.Services.AddTransient<ManageCategoryViewModel>();
            builder.Services.AddTransient<ManageBranchesViewModel>();
            builder.Services.AddTransient<ManageUsersViewModel>();
            builder.Services.AddTransient<LoginViewModel>();
            builder.Services.AddTransient<RegisterViewModel>();
            builder.Services.AddTransient<OtpViewModel>();
            builder.Services.AddTransient<TrustDeviceViewModel>();
            builder.Services.AddTransient<SubscriptionViewModel>();
            builder.Services.AddTransient<ForgotPasswordViewModel>();
            builder.Services.AddTransient<ResetPasswordViewModel>();
            builder.Services.AddTransient<DevicesViewModel>();
            builder.Services.AddTransient<ProfileViewModel>();
            builder.Services.AddTransient<CashierViewModel>();
            builder.Services.AddTransient<CashCloseHistoryViewModel>();
            builder.Services.AddTransient<CheckoutViewModel>();
            builder.Services.AddTransient<TablesViewModel>();

            //---pages--
            builder.Services.AddTransient<TablesPage>();
            builder.Services.AddTransient<CheckoutPage>();
            builder.Services.AddTransient<CashierPage>();
            builder.Services.AddTransient<CashCloseHistoryPage>();
            builder.Services.AddTransient<LoginPage>();
            builder.Services.AddTransient<RegisterPage>();
            builder.Services.AddTransient<OtpPage>();
            builder.Services.AddTransient<TrustDevicePage>();
            builder.Services.AddTransient<SubscriptionPage>();
            builder.Services.AddTransient<ForgotPasswordPage>();
            builder.Services.AddTransient<ResetPasswordPage>();
            builder.Services.AddTransient<DevicesPage>();
            builder.Services.AddTransient<ProfilePage>();
            builder.Services.AddTransient<MainPage>();
            builder.Services.AddTransient<OrdersPage>();
            builder.Services.AddTransient<ManageMenuItemPage>();
            builder.Services.AddTransient<ManageCategoryPage>();
            builder.Services.AddTransient<ManageBranchesPage>();
            builder.Services.AddTransient<ManageUsersPage>();
            builder.Services.AddTransient<AppShell>();

            // es-AR formats numbers with a comma decimal separator and a period group separator.
            // For example, 1234.5 formatted with "N1" becomes "1.234,5". The setting applies to
            // threads that have no culture set explicitly.
            var culture = new CultureInfo("es-AR");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            // Registrations must all be made before this call; the container is fixed once the app
            // is built.
            return builder.Build();
        }
    }
}
