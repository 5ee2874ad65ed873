/*
 * Opens the Windows share sheet from a WPF window, sharing text and, optionally, an image written
 * to a temporary PNG file. A DataTransferManager is obtained for the window's handle through the
 * COM interop interface, and a one-shot DataRequested handler fills the share package before the
 * sheet is shown. Any exception on that path removes the handler and copies the text and image to
 * the clipboard instead. Show returns true when the sheet was requested and false when it fell
 * back to the clipboard.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using WinRT;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// WPF needs an explicit window handle for the WinRT share UI.
/// Falls back to the clipboard when the share UI cannot be shown.
/// </summary>
internal static class WindowsShareUi
{
    /// <summary>
    /// This interface id is passed to GetForWindow so that it returns a DataTransferManager
    /// pointer.
    /// </summary>
    private static readonly Guid DataTransferManagerIid = new("a5caee9b-8708-49d1-8d36-67d25a8da00c");

    /// <param name="owner">Main shell window that owns the share UI.</param>
    public static bool Show(Window owner, string? text, BitmapSource? image = null)
    {
        string? tmpPng = null;
        DataTransferManager? manager = null;
        TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
        try
        {
            if (image is not null)
            {
                // The GUID in the name keeps concurrent shares from overwriting each other's file.
                tmpPng = Path.Combine(Path.GetTempPath(), $"dranelor-share-{Guid.NewGuid():N}.png");
                ContactQrCodec.SavePng(image, tmpPng);
            }

            // EnsureHandle creates the window handle if the window does not have one yet.
            var hwnd = new WindowInteropHelper(owner).EnsureHandle();
            manager = ManagerForWindow(hwnd);
            handler = (_, args) =>
            {
                // The handler detaches itself on its first request, so a later share from the same
                // window does not reuse this package.
                manager!.DataRequested -= handler;
                var data = args.Request.Data;
                data.Properties.Title = "Dranelor";
                data.SetText(text ?? "");
                if (tmpPng is not null && File.Exists(tmpPng))
                {
                    // The file lookup is waited on synchronously, so the package holds the storage
                    // item before the handler returns.
                    var file = StorageFile.GetFileFromPathAsync(tmpPng).AsTask().GetAwaiter().GetResult();
                    data.SetStorageItems(new[] { file });
                }
            };
            manager.DataRequested += handler;
            ShowShareUiForWindow(hwnd);
            return true;
        }
        catch
        {
            // Removing the handler stops a later share request from picking up this text.
            if (manager is not null)
                manager.DataRequested -= handler;
            try
            {
                var dataObject = new DataObject();
                dataObject.SetText(text ?? "");
                if (image is not null)
                {
                    dataObject.SetImage(image);
                }

                // Passing true keeps the data on the clipboard after the application exits.
                System.Windows.Clipboard.SetDataObject(dataObject, true);
                // The temporary PNG is not needed once the image is on the clipboard.
                if (tmpPng is not null)
                    File.Delete(tmpPng);
            }
            catch
            {
                // best effort
            }

            return false;
        }
    }

    private static DataTransferManager ManagerForWindow(IntPtr hwnd)
    {
        // Gets the interop interface from the DataTransferManager class, since WPF has no
        // CoreWindow to bind it to.
        var interop = DataTransferManager.As<IDataTransferManagerInterop>();
        var iid = DataTransferManagerIid;
        // FromAbi wraps the returned raw pointer as a projected DataTransferManager.
        return MarshalInterface<DataTransferManager>.FromAbi(interop.GetForWindow(hwnd, ref iid));
    }

    private static void ShowShareUiForWindow(IntPtr hwnd)
    {
        var interop = DataTransferManager.As<IDataTransferManagerInterop>();
        interop.ShowShareUIForWindow(hwnd);
    }

    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        /// <summary>
        /// For an IUnknown-based COM interface, the methods map to vtable slots in declaration
        /// order, so this order must not change.
        /// </summary>
        IntPtr GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow([In] IntPtr appWindow);
    }
}
