using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Cache;
using Ralvadex.Messenger.Core.Logging;

namespace Ralvadex.Messenger.App.Services;

/// <summary>Сохранение фото из чата в «Изображения\Dranelor» пользователя.</summary>
public static class ChatGallerySaver
{
    /// <summary>Скачивает (через <see cref="HttpImageCache"/>) и копирует картинку; путь к копии или null.</summary>
    public static async Task<string?> SaveImageAsync(string url)
    {
        try
        {
            var source = SmileImageLoader.ToLocalPath(url)
                         ?? await HttpImageCache.Shared.EnsureLocalAsync(url).ConfigureAwait(false);
            if (source is null || !File.Exists(source))
                return null;

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), AppIdentity.ProductDisplayName);
            Directory.CreateDirectory(dir);
            var ext = Path.GetExtension(source);
            var stem = Path.Combine(dir, $"{AppIdentity.ProductDisplayName}_{DateTime.Now:yyyyMMdd_HHmmss}");
            var target = stem + ext;
            for (var n = 2; File.Exists(target); n++)
                target = $"{stem}_{n}{ext}";
            File.Copy(source, target);
            return target;
        }
        catch (Exception ex)
        {
            AppLog.Warn("gallery", $"save {url}", ex);
            return null;
        }
    }
}
