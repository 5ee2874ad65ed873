/*
 * Hides header rows and action tiles in the group picker so that only contact rows stay visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Ralvadex.Messenger.App.ViewModels;

namespace Ralvadex.Messenger.App.Converters;

/// <summary>В пикере группы шапки и плитки-действия скрыты, остаются только контакты.</summary>
public sealed class ContactRowVisibilityConverter : IValueConverter
{
    /// <summary>
    /// A shared instance, because the converter keeps no state.
    /// </summary>
    public static readonly ContactRowVisibilityConverter Instance = new();

    /// <summary>
    /// Null and any non-ListItemVm value collapse as well.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is ListItemVm row && !row.IsHeader && !row.IsActionTile ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// One-way only; two-way bindings fail.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
