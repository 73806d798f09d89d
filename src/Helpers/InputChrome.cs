using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace RestaurantPosMAUI.Helpers;

/// <summary>
/// Sets fixed dark text and gray placeholder colors on the native WinUI inputs, overriding the
/// theme values.
/// </summary>
public static class InputChrome
{
    public static void ConfigureHandlers()
    {
#if WINDOWS
        ConfigureEntryHandler();
        ConfigureEditorHandler();
        ConfigureSearchBarHandler();
#endif
    }

#if WINDOWS
    private static void ConfigureEntryHandler()
    {
        // AppendToMapping runs after the default mapping, so these colors win each time the
        // mapping is applied. The shared key is fine because each mapper keeps its own keys.
        EntryHandler.Mapper.AppendToMapping(
            "NormeRioInputText",
            (handler, _) =>
            {
                if (handler.PlatformView is Microsoft.UI.Xaml.Controls.TextBox textBox)
                    ApplyTextBoxColors(textBox);
            });
    }

    private static void ConfigureEditorHandler()
    {
        EditorHandler.Mapper.AppendToMapping(
            "NormeRioInputText",
            (handler, _) =>
            {
                if (handler.PlatformView is Microsoft.UI.Xaml.Controls.TextBox textBox)
                    ApplyTextBoxColors(textBox);
            });
    }

    private static void ApplyTextBoxColors(Microsoft.UI.Xaml.Controls.TextBox textBox)
    {
        textBox.Foreground = CreateBrush(31, 41, 55);
        textBox.PlaceholderForeground = CreateBrush(107, 114, 128);
    }

    private static void ConfigureSearchBarHandler()
    {
        SearchBarHandler.Mapper.AppendToMapping(
            "NormeRioInputText",
            (handler, _) =>
            {
                // On Windows a SearchBar is an AutoSuggestBox rather than a TextBox, so only its
                // foreground is set here.
                if (handler.PlatformView is not Microsoft.UI.Xaml.Controls.AutoSuggestBox autoSuggestBox)
                    return;

                autoSuggestBox.Foreground = CreateBrush(31, 41, 55);
            });
    }

    private static Microsoft.UI.Xaml.Media.SolidColorBrush CreateBrush(byte r, byte g, byte b) =>
        new(Windows.UI.Color.FromArgb(255, r, g, b));
#endif
}
