using System.Windows;
using System.Windows.Controls;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Список контактов: профиль, меню, разделы, поиск и строки; DataContext — ContactListViewModel.</summary>
public partial class ContactListView : UserControl
{
    public ContactListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shared by the menu items; after a choice it unchecks MenuToggle.
    /// </summary>
    private void OnMenuItemClick(object sender, RoutedEventArgs e) => MenuToggle.IsChecked = false;
}
