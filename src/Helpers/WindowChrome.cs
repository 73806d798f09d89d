using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls;
using RestaurantPosMAUI.Pages;
using System.Runtime.InteropServices;
#if WINDOWS
using Windows.Graphics;
using Microsoft.UI.Windowing;
using WinRT.Interop;
#endif

namespace RestaurantPosMAUI.Helpers;

/// <summary>
/// Switches the native window between a fixed 920×620 borderless sign-in look and a 1280×760
/// resizable POS layout, based on the page in the window.
/// </summary>
public static class WindowChrome
{
    /// <summary>
    /// Device-independent units: TryResize scales them to AppWindow pixels, and CenterMauiWindow uses
    /// them as they are.
    /// </summary>
    public const double LoginWidth  = 920;
    public const double LoginHeight = 620;
    public const double PosWidth    = 1280;
    public const double PosHeight   = 760;

#if WINDOWS
    private static readonly Windows.UI.Color LoginBg = Windows.UI.Color.FromArgb(255, 255, 255, 255); // #FFFFFF
    private static readonly Windows.UI.Color PosBg   = Windows.UI.Color.FromArgb(255, 245, 246, 247); // #F5F6F7 PageBg
    private static readonly Windows.UI.Color PosFg   = Windows.UI.Color.FromArgb(255, 31, 41, 55);      // #1F2937 TextPrim
#endif

    /// <summary>
    /// Registra los handlers globales que adaptan el chrome de la ventana nativa
    /// (title bar, tamaño y color) al tipo de página actual — Login vs POS.
    /// </summary>
    public static void ConfigureHandlers()
    {
        // Runs on every handler mapping of the window, including the first connect.
        WindowHandler.Mapper.AppendToMapping("RestaurantPosChrome", (handler, _) =>
        {
            if (handler.VirtualView is not Window mauiWindow) return;

            // Evita suscripciones duplicadas si el handler se reconecta varias veces.
            mauiWindow.PropertyChanged -= OnWindowPropertyChanged;
            // The static handler makes -= then += leave exactly one subscription.
            mauiWindow.PropertyChanged += OnWindowPropertyChanged;
            ApplyForCurrentPage(mauiWindow);
        });
    }

    private static void OnWindowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not Window w) return;
        // Only replacing Window.Page restyles. Pushes inside a NavigationPage keep the same Page,
        // so they do not switch the look.
        if (e.PropertyName == nameof(Window.Page))
            ApplyForCurrentPage(w);
    }

    private static void ApplyForCurrentPage(Window window)
    {
        if (IsAuthFlowWindow(window))
        {
            ApplyLoginStyle(window);
            return;
        }

        ApplyPosStyle(window);
    }

    private static bool IsAuthFlowWindow(Window window)
    {
        if (IsAuthPage(window.Page))
            return true;

        // One auth page at either the root or the top keeps the whole NavigationPage in the
        // sign-in look.
        if (window.Page is NavigationPage nav &&
            (IsAuthPage(nav.RootPage) || IsAuthPage(nav.CurrentPage)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A new sign-in page must be listed here or it gets the POS layout.
    /// </summary>
    private static bool IsAuthPage(Page? page) =>
        page is LoginPage or SubscriptionPage or RegisterPage or OtpPage
            or TrustDevicePage or ForgotPasswordPage or ResetPasswordPage;

    public static void ApplyLoginStyle(Window window)
    {
        // Drops the MAUI title bar so nothing of the POS header shows over the borderless sign-in
        // window.
        window.TitleBar = null;

#if WINDOWS
        // The native window exists only once the handler is attached.
        RunWhenHandlerReady(window, () =>
        {
            try
            {
                var native = GetNativeWindow(window);
                var appWindow = GetAppWindow(window);
                if (native is null || appWindow is null) return;

                native.ExtendsContentIntoTitleBar = true;
                native.SetTitleBar(CreateZeroHeightTitleBar(LoginBg));

                TryResize(appWindow, (int)LoginWidth, (int)LoginHeight);
                ApplyAppIcon(appWindow);
                // Caption text and buttons painted in the background color are invisible.
                ApplyTitleBarColors(appWindow, background: LoginBg, foreground: LoginBg, hideButtons: true);

                if (appWindow.Presenter is OverlappedPresenter p)
                {
                    p.IsResizable = false;
                    p.IsMaximizable = false;
                    p.IsMinimizable = false;
                    p.SetBorderAndTitleBar(false, false);
                }

                // Centering reads AppWindow.Size, so it must come after the resize.
                CenterOnScreen(appWindow);
            }
            catch
            {
                // Fallback only moves the MAUI window; the size is left unchanged.
                CenterMauiWindow(window, LoginWidth, LoginHeight);
            }
        });
#endif
    }

    public static void ApplyPosStyle(Window window)
    {
        // The zero-size, hidden LeadingContent leaves the label as the only visible title bar
        // content.
        window.TitleBar = new TitleBar
        {
            BackgroundColor = Color.FromArgb("#F5F6F7"), // PageBg
            ForegroundColor = Color.FromArgb("#1F2937"), // text primary (navy)
            HeightRequest = 40,
            LeadingContent = new BoxView
            {
                Color = Colors.Transparent,
                WidthRequest = 0,
                HeightRequest = 0,
                IsVisible = false
            },
            Content = new Label
            {
                Text = "NormeRio SISTEMAS",
                FontFamily = "PoppinsBold",
                FontSize = 14,
                TextColor = Color.FromArgb("#1F2937"),
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(12, 0, 0, 0)
            }
        };

#if WINDOWS
        RunWhenHandlerReady(window, () =>
        {
            var native = GetNativeWindow(window);
            var appWindow = GetAppWindow(window);
            if (native is null || appWindow is null) return;

            native.ExtendsContentIntoTitleBar = true;
            TryResize(appWindow, (int)PosWidth, (int)PosHeight);
            ApplyAppIcon(appWindow);
            ApplyTitleBarColors(appWindow, background: PosBg, foreground: PosFg, hideButtons: false);

            if (appWindow.Presenter is OverlappedPresenter p)
            {
                // Undoes every presenter setting made by the sign-in style.
                p.SetBorderAndTitleBar(true, true);
                p.IsResizable = true;
                p.IsMaximizable = true;
                p.IsMinimizable = true;
            }

            CenterOnScreen(appWindow);
        });
#endif
    }

    public static void CenterMauiWindow(Window window, double width, double height)
    {
        try
        {
            var info = DeviceDisplay.Current.MainDisplayInfo;
            // MainDisplayInfo is in physical pixels; dividing by Density gives device-independent
            // units. A 1920 px display at density 1.5 is 1280 wide, so a 920-wide window gets X =
            // 180.
            var screenWidth = info.Width / info.Density;
            var screenHeight = info.Height / info.Density;

            // A window wider or taller than the display is pinned to 0 instead of a negative
            // position.
            window.X = Math.Max(0, (screenWidth - width) / 2);
            window.Y = Math.Max(0, (screenHeight - height) / 2);
        }
        catch
        {
            // best-effort
        }
    }

#if WINDOWS
    private static Microsoft.UI.Xaml.Controls.Grid CreateZeroHeightTitleBar(Windows.UI.Color bg)
    {
        // Grilla vacía de altura 0 usada como title bar nativo.
        var grid = new Microsoft.UI.Xaml.Controls.Grid
        {
            Height = 0
        };
        grid.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(bg);
        return grid;
    }

    private static void ApplyAppIcon(AppWindow appWindow)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "normerio_logo.ico");
            if (File.Exists(path))
                appWindow.SetIcon(path);
        }
        catch
        {
            // Icono opcional.
        }
    }

    /// <summary>
    /// Pinta la barra de título nativa de Windows con los colores indicados.
    /// Como el client area extiende al title bar, esto unifica visualmente todo el header.
    /// </summary>
    private static void ApplyTitleBarColors(AppWindow appWindow, Windows.UI.Color background, Windows.UI.Color foreground,
                                            bool hideButtons, bool showIcon = true)
    {
        var tb = appWindow.TitleBar;
        tb.ExtendsContentIntoTitleBar = true;
        tb.BackgroundColor            = background;
        tb.InactiveBackgroundColor    = background;
        tb.ForegroundColor            = foreground;
        tb.InactiveForegroundColor    = foreground;

        tb.ButtonBackgroundColor            = background;
        tb.ButtonInactiveBackgroundColor    = background;
        tb.ButtonForegroundColor            = hideButtons ? background : foreground;
        tb.ButtonInactiveForegroundColor    = hideButtons ? background : foreground;
        tb.ButtonHoverBackgroundColor       = hideButtons
            ? background
            : Windows.UI.Color.FromArgb(255, 229, 231, 235); // #E5E7EB
        tb.ButtonHoverForegroundColor       = foreground;
        tb.ButtonPressedBackgroundColor     = Windows.UI.Color.FromArgb(255, 209, 213, 219); // #D1D5DB
        tb.ButtonPressedForegroundColor     = foreground;
        tb.IconShowOptions = showIcon ? IconShowOptions.ShowIconAndSystemMenu : IconShowOptions.HideIconAndSystemMenu;
    }

#endif
    private static void RunWhenHandlerReady(Window window, Action apply)
    {
        // Even with a handler present, the change is dispatched so it runs after the current
        // mapping pass.
        if (window.Handler is not null)
        {
            window.Dispatcher.Dispatch(apply);
            return;
        }

        // Waits for the first non-null handler. The local function then unsubscribes itself, so
        // apply runs only once from this path.
        window.HandlerChanged += OnHandlerChanged;

        void OnHandlerChanged(object? sender, EventArgs e)
        {
            if (window.Handler is null) return;
            window.HandlerChanged -= OnHandlerChanged;
            window.Dispatcher.Dispatch(apply);
        }
    }

#if WINDOWS
    private static void TryResize(AppWindow appWindow, int width, int height)
    {
        try
        {
            // AppWindow sizes are physical pixels; the layout sizes are scaled by the display's density.
            var density = DeviceDisplay.Current.MainDisplayInfo.Density;
            appWindow.Resize(new SizeInt32((int)(width * density), (int)(height * density)));
        }
        catch
        {
            // best-effort
        }
    }

    private static void CenterOnScreen(AppWindow appWindow)
    {
        // Nearest fallback still yields a display when the window sits off every monitor.
        var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
        var workArea = display.WorkArea;
        // WorkArea excludes the taskbar, and integer division is used. A 1920-wide area with a
        // 1280-wide window gives x = 320.
        var x = workArea.X + (workArea.Width - appWindow.Size.Width) / 2;
        var y = workArea.Y + (workArea.Height - appWindow.Size.Height) / 2;
        appWindow.Move(new PointInt32(x, y));
    }

    private static Microsoft.UI.Xaml.Window? GetNativeWindow(Window window) =>
        window.Handler?.PlatformView as Microsoft.UI.Xaml.Window;

    private static AppWindow? GetAppWindow(Window window)
    {
        var native = GetNativeWindow(window);
        if (native is null) return null;

        // AppWindow is reached through the HWND and its WindowId.
        var handle = WindowNative.GetWindowHandle(native);
        var winId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(handle);
        return AppWindow.GetFromWindowId(winId);
    }
#endif
}
