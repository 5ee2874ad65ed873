/*
 * WPF binding converters. One maps a boolean online flag to one of two shared, frozen brushes. The
 * other negates a boolean in both directions.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvadex.Messenger.App.Converters;

public sealed class OnlineStripBrushConverter : IValueConverter
{
    private static readonly Brush Offline = new SolidColorBrush(Color.FromRgb(107, 107, 107));
    private static readonly Brush Online = new SolidColorBrush(Color.FromArgb(122, 34, 197, 94));

    /// <summary>
    /// Freezing makes the shared brushes read-only and usable from any thread, so one instance can
    /// serve every binding.
    /// </summary>
    static OnlineStripBrushConverter()
    {
        Offline.Freeze();
        Online.Freeze();
    }

    public static readonly OnlineStripBrushConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Online : Offline;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class InvertBoolConverter : IValueConverter
{
    public static readonly InvertBoolConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : false;
}
