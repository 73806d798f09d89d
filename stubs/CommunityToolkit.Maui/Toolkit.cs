// Stand-in for the CommunityToolkit.Maui package, which is not served here. It holds only the
// members that the app calls. A toast is drawn by the platform, so its text is handed to the host
// through ToastPresenter.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration
    {
        Short,
        Long
    }

    public interface IToast
    {
        string Text { get; }

        ToastDuration Duration { get; }

        Task Show(CancellationToken token = default);
    }

    /// <summary>The platform's part: the host sets Present to show (print, record) a toast's text.</summary>
    public static class ToastPresenter
    {
        public static Action<IToast>? Present { get; set; }
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    public sealed class Toast : IToast
    {
        private Toast(string text, ToastDuration duration, double textSize)
        {
            Text = text;
            Duration = duration;
            TextSize = textSize;
        }

        public string Text { get; }

        public ToastDuration Duration { get; }

        public double TextSize { get; }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
            => new Toast(message, duration, textSize);

        public Task Show(CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            ToastPresenter.Present?.Invoke(this);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    using System.Globalization;

    public sealed class InvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is not true;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is not true;
    }
}
