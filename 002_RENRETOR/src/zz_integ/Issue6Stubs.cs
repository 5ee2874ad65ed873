// THROWAWAY integration stub: issue 6 writes ChatSessionWindow.xaml and deletes this file.
using System.Windows;
using Ralvadex.Messenger.App.Controls;
namespace Ralvadex.Messenger.App.Windows;
public partial class ChatSessionWindow : Window { private void InitializeComponent() { } internal ChatSessionView ChatView = null!; }
