/*
 * Wraps a file queued for sending, with a random hex id, its full path and, when the file decodes
 * as an image, a small frozen preview. Temporary copies are removed through DisposeTemp.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace Ralvadex.Messenger.App.ViewModels;

public sealed class PendingAttachVm
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string FilePath { get; init; } = "";
    public bool IsTemp { get; init; }
    public System.Windows.Media.ImageSource? Preview { get; init; }

    /// <summary>
    /// OnLoad caching reads the file fully during EndInit, and decoding at 128 px keeps the preview
    /// small. Freeze makes the image usable across threads. Any failure leaves Preview null.
    /// </summary>
    public static PendingAttachVm FromFile(string path, bool isTemp = false)
    {
        System.Windows.Media.ImageSource? preview = null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(Path.GetFullPath(path));
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.DecodePixelWidth = 128;
            img.EndInit();
            img.Freeze();
            preview = img;
        }
        catch
        {
            // not an image — leave preview null
        }

        return new PendingAttachVm { FilePath = Path.GetFullPath(path), IsTemp = isTemp, Preview = preview };
    }

    /// <summary>
    /// Deletes the file only when it is marked temporary. Errors are swallowed, so repeated calls
    /// are harmless.
    /// </summary>
    public void DisposeTemp()
    {
        if (!IsTemp)
            return;
        try
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch
        {
        }
    }
}
