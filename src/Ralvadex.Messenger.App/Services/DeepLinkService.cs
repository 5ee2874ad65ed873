/*
 * Handles an incoming deep link. It pulls a UIN from the link, adds that contact through the API
 * client, and then opens or focuses the private chat. A toast is shown instead if no chat comes
 * back. Links with no UIN are ignored without any message. Any error is shown to the user in a
 * warning box.
 */
using System.Windows;
using Ralvadex.Messenger.Api;
namespace Ralvadex.Messenger.App.Services;
public sealed class DeepLinkService
{
    private readonly BffClient _api;
    private readonly WindowManager _windows;
    private readonly ToastService _toasts;
    public DeepLinkService(BffClient api, WindowManager windows, ToastService toasts)
    {
        _api = api;
        _windows = windows;
        _toasts = toasts;
    }
    public async Task HandleAsync(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return;
        try
        {
            long? uin = null;
            if (uri.StartsWith("dranelor://", StringComparison.OrdinalIgnoreCase) ||
                uri.StartsWith("ralvadex://", StringComparison.OrdinalIgnoreCase))
            {
                // Every uin= pair is checked and the last valid one wins, because the loop does
                // not stop at a match.
                foreach (var part in (uri.Split('?', 2).ElementAtOrDefault(1) ?? "").Split('&'))
                {
                    var kv = part.Split('=', 2);
                    if (kv.Length == 2 && kv[0].Equals("uin", StringComparison.OrdinalIgnoreCase) &&
                        long.TryParse(kv[1], out var u)) uin = u;
                }
            }
            else if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
                     (parsed.Host.Contains("dranelor", StringComparison.OrdinalIgnoreCase) ||
                      parsed.Host.Contains("ralvadex", StringComparison.OrdinalIgnoreCase)))
            {
                if (long.TryParse(parsed.AbsolutePath.Trim('/'), out var u)) uin = u;
            }
            if (uin is null)
                return;
            // The contact is added before the chat is opened.
            await _api.AddContactAsync(uin.Value);
            var chat = await _api.OpenPrivateChatAsync(uin.Value);
            if (chat is not null)
                _windows.OpenOrFocusChat(chat);
            else
                _toasts.ShowMessageToast("Контакт", $"Добавлен UIN {uin}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Deep link", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
