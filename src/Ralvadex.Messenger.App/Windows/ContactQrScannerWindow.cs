/*
 * Shows a dialog that reads a contact QR code from a live camera feed, with file and clipboard
 * images offered as fallbacks in the same window. When the window loads it starts a Windows media
 * capture and a colour frame reader. Each arriving frame is copied into a byte array, then shown
 * as the preview and passed to the decoder through the dispatcher, with decoding throttled to one
 * attempt per 350 ms. All three sources end in Accept, which stores the text, sets DialogResult
 * and closes the window. The Closed handler then stops and disposes the capture, and the _closing
 * and _decoded flags make frames still queued at that point do nothing.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Ralvadex.Messenger.App.Services;
using WinMedia = global::Windows.Media;
using WinCapture = global::Windows.Media.Capture;
using WinFrames = global::Windows.Media.Capture.Frames;
using WinGfx = global::Windows.Graphics.Imaging;
using WinStreams = global::Windows.Storage.Streams;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Сканер contact-QR: камера (live), либо файл/буфер в том же диалоге.</summary>
public sealed class ContactQrScannerWindow : Window
{
    private readonly Image _preview;
    private readonly TextBlock _hint;
    private readonly MenuDialogShell.Host _host;

    private WinCapture.MediaCapture? _capture;
    private WinFrames.MediaFrameReader? _reader;
    /// <summary>
    /// Set first thing in StopCameraAsync and checked by both the frame callback and its queued
    /// dispatcher work, so no frame is handled while the reader is being torn down.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Becomes true on the first accepted result; it blocks later frames or button clicks from
    /// setting DialogResult again on a window that is already closing.
    /// </summary>
    private bool _decoded;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first frame that reaches the throttle is always decoded.
    /// </summary>
    private DateTime _lastDecodeUtc;

    /// <summary>Декодированный текст (contact-qr или ralvadex-add).</summary>
    public string? DecodedText { get; private set; }

    public ContactQrScannerWindow()
    {
        _preview = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _hint = new TextBlock
        {
            Text = "Запуск камеры…",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = MenuDialogShell.TextMuted,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(16),
        };

        _host = MenuDialogShell.Attach(this, "Наведите камеру на QR-код контакта", "QrCode.svg", false);
        var camera = new Grid
        {
            Height = 280,
            Background = Brushes.Black,
            ClipToBounds = true,
        };
        camera.Children.Add(_preview);
        camera.Children.Add(_hint);

        var fileBtn = MenuDialogShell.GlassButton("Выбрать из файла", primary: true, width: 108);
        fileBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        fileBtn.Click += (_, _) => PickFromFile();

        var clipBtn = MenuDialogShell.GlassButton("Из буфера обмена", false, 108);
        clipBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        clipBtn.Margin = new Thickness(0, 8, 0, 0);
        clipBtn.Click += (_, _) => PickFromClipboard();

        _host.AddBody(
            new Border
            {
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true,
                Child = camera,
                Margin = new Thickness(0, 0, 0, 12),
            },
            fileBtn,
            clipBtn);

        // A camera that fails to start is not fatal: the hint text points to the file and
        // clipboard buttons, the exception message goes to the status line, and both buttons stay
        // usable.
        Loaded += async (_, _) =>
        {
            try
            {
                await StartCameraAsync();
            }
            catch (Exception ex)
            {
                _hint.Text = "Камера недоступна. Выберите изображение с QR-кодом или вставьте из буфера.";
                _host.SetStatus(ex.Message, isError: true);
            }
        };
        Closed += async (_, _) => await StopCameraAsync();
    }

    private void Accept(string text)
    {
        // Only the first result counts; a second call returns before touching DialogResult or
        // calling Close again.
        if (_decoded)
            return;
        _decoded = true;
        DecodedText = text;
        DialogResult = true;
        Close();
    }

    private void PickFromFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Изображение с QR-кодом",
            Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.webp|Все файлы|*.*",
        };
        // ShowDialog returns a nullable bool, so both a cancel (false) and null leave without a
        // status message.
        if (dlg.ShowDialog(this) != true)
            return;
        var text = ContactQrCodec.DecodeQrTextFromFile(dlg.FileName);
        if (text is null)
        {
            _host.SetStatus("QR-код не найден на изображении", isError: true);
            return;
        }
        Accept(text);
    }

    private void PickFromClipboard()
    {
        try
        {
            // Errors from clipboard access or decoding are caught below and shown as a status
            // message instead of escaping the click handler.
            if (!Clipboard.ContainsImage())
            {
                _host.SetStatus("В буфере нет изображения", isError: true);
                return;
            }
            var text = ContactQrCodec.DecodeQrText(Clipboard.GetImage());
            if (text is null)
                _host.SetStatus("QR-код не найден на изображении", isError: true);
            else
                Accept(text);
        }
        catch (Exception ex)
        {
            _host.SetStatus(ex.Message, isError: true);
        }
    }

    private async Task StartCameraAsync()
    {
        // Video-only mode, so capture initialisation does not ask for a microphone.
        _capture = new WinCapture.MediaCapture();
        await _capture.InitializeAsync(new WinCapture.MediaCaptureInitializationSettings
        {
            StreamingCaptureMode = WinCapture.StreamingCaptureMode.Video,
        });

        WinFrames.MediaFrameSource? source = null;
        // Takes the first colour source and skips other kinds such as depth or infrared; if there
        // is none the exception reaches the Loaded handler.
        foreach (var kv in _capture.FrameSources)
        {
            if (kv.Value.Info.SourceKind == WinFrames.MediaFrameSourceKind.Color)
            {
                source = kv.Value;
                break;
            }
        }

        if (source is null)
            throw new InvalidOperationException("Нет видеоисточника камеры");

        // Asks for Bgra8 frames; OnFrameArrived still converts any frame that arrives in another
        // format.
        _reader = await _capture.CreateFrameReaderAsync(source, WinMedia.MediaProperties.MediaEncodingSubtypes.Bgra8);
        _reader.FrameArrived += OnFrameArrived;
        var start = await _reader.StartAsync();
        if (start != WinFrames.MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException("Не удалось запустить камеру");

        await Dispatcher.InvokeAsync(() => _hint.Visibility = Visibility.Collapsed);
    }

    private async Task StopCameraAsync()
    {
        // Set before anything else so frame callbacks already in flight return early while the
        // reader stops.
        _closing = true;
        try
        {
            if (_reader is not null)
            {
                // Unsubscribing before StopAsync stops new frames from reaching OnFrameArrived
                // during shutdown; any teardown error is swallowed because the window is closing
                // anyway.
                _reader.FrameArrived -= OnFrameArrived;
                await _reader.StopAsync();
                _reader.Dispose();
                _reader = null;
            }
            _capture?.Dispose();
            _capture = null;
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Can run off the UI thread, so it only builds raw bytes here and leaves every WPF object to
    /// the dispatcher callback.
    /// </summary>
    private void OnFrameArrived(WinFrames.MediaFrameReader sender, WinFrames.MediaFrameArrivedEventArgs args)
    {
        if (_closing || _decoded)
            return;

        // TryAcquireLatestFrame can return null, and a frame may have no SoftwareBitmap; the
        // null-conditional chain drops both cases.
        using var frameRef = sender.TryAcquireLatestFrame();
        var video = frameRef?.VideoMediaFrame;
        var bitmap = video?.SoftwareBitmap;
        if (bitmap is null)
            return;

        WinGfx.SoftwareBitmap? work = null;
        // Normalises the frame to 4-byte BGRA premultiplied so the buffer size computed below
        // matches the copied data.
        if (bitmap.BitmapPixelFormat != WinGfx.BitmapPixelFormat.Bgra8 ||
            bitmap.BitmapAlphaMode != WinGfx.BitmapAlphaMode.Premultiplied)
        {
            work = WinGfx.SoftwareBitmap.Convert(
                bitmap,
                WinGfx.BitmapPixelFormat.Bgra8,
                WinGfx.BitmapAlphaMode.Premultiplied);
        }
        else
        {
            work = bitmap;
        }

        try
        {
            var w = work.PixelWidth;
            var h = work.PixelHeight;
            // Four bytes per pixel, so a 640×480 frame needs 1,228,800 bytes; copying out lets the
            // frame be released when this method returns.
            var bytes = new byte[4 * w * h];
            work.CopyToBuffer(bytes.AsBuffer());

            // Background priority lets input and layout run ahead of preview and decoding; the
            // closure captures only w, h and the byte copy.
            _ = Dispatcher.BeginInvoke(() =>
            {
                // Checked again because a result or a close may have happened between queueing and
                // running this callback.
                if (_closing || _decoded)
                    return;
                try
                {
                    var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                    // The stride is w * 4 bytes to match the BGRA copy above.
                    wb.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), bytes, w * 4, 0);
                    // Frozen so the bitmap cannot change after this point; it becomes the preview
                    // source and the decoder input.
                    wb.Freeze();
                    _preview.Source = wb;
                    _hint.Visibility = Visibility.Collapsed;

                    // The preview updates on every frame but decoding runs at most every 350 ms;
                    // at 30 fps that is about one frame in eleven.
                    if ((DateTime.UtcNow - _lastDecodeUtc).TotalMilliseconds < 350)
                        return;
                    _lastDecodeUtc = DateTime.UtcNow;

                    var text = ContactQrCodec.DecodeQrText(wb);
                    // Null, empty or whitespace-only decoder output keeps the camera running.
                    if (!string.IsNullOrWhiteSpace(text))
                        Accept(text);
                }
                catch
                {
                    // skip frame
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        finally
        {
            // Disposes only a converted copy; the original bitmap belongs to the frame reference,
            // which the using declaration releases.
            if (!ReferenceEquals(work, bitmap))
                work.Dispose();
        }
    }
}
