// THROWAWAY integration stub: issue 10 replaces these with the real windows and deletes this file.
using System.Windows;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.Core.Models;
namespace Ralvadex.Messenger.App.Windows;
public class LoginWindow : Window { }
public class MainShellWindow : Window { public long? ActiveChatId => null; public ChatSessionViewModel? ActiveViewModel => null; public void OpenChat(ChatDto chat) { } public void ClearChat() { } public void ForceClose() { } }
public partial class ContactListWindow : Window { private void InitializeComponent() { } }
