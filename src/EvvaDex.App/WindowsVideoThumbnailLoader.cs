/*
 * Turns a video file path into a frozen 256-pixel shell thumbnail, or null when none can be had.
 * LoadAsync queues one closure per request. The single STA thread that the constructor starts runs
 * those closures in queue order and completes each returned task with Load's result. Dispose stops
 * new requests, but requests already queued still run.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace EvvaDex.App;

/// <summary>
/// Loads the Windows shell thumbnail of a video file (the one Explorer shows), one file at a time
/// on its own STA thread, because shell thumbnail handlers expect one.
/// </summary>
public sealed class WindowsVideoThumbnailLoader : IDisposable
{
    private const int ThumbnailSize = 256;
    private const int BiggerSizeOk = 0x1;
    private const int ThumbnailOnly = 0x8;

    private readonly BlockingCollection<Action> _work = new();

    public WindowsVideoThumbnailLoader()
    {
        var thread = new Thread(() =>
        {
            // The loop ends once CompleteAdding has been called and the queue is empty, and that
            // ends the thread.
            foreach (var work in _work.GetConsumingEnumerable())
                work();
        })
        {
            IsBackground = true,
            Name = "Video thumbnails"
        };
        // The apartment state must be set before Start; setting it afterwards throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Task<BitmapSource?> LoadAsync(string path, CancellationToken token)
    {
        // Continuations run elsewhere, so an awaiting caller never runs its own code on this
        // thread and never holds up the queue.
        var result = new TaskCompletionSource<BitmapSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _work.Add(() =>
            {
                // Cancellation is only seen when the request reaches the front of the queue; a
                // Load already running finishes and sets its result.
                if (token.IsCancellationRequested)
                    result.TrySetCanceled(token);
                else
                    result.TrySetResult(Load(path));
            });
        }
        catch (InvalidOperationException)
        {
            // Disposed: no more thumbnails.
            result.TrySetResult(null);
        }
        return result.Task;
    }

    public void Dispose() => _work.CompleteAdding();

    private static BitmapSource? Load(string path)
    {
        IShellItemImageFactory? factory = null;
        var bitmap = IntPtr.Zero;
        var factoryId = typeof(IShellItemImageFactory).GUID;
        try
        {
            // With PreserveSig false, a failing HRESULT becomes an exception, which is caught
            // below while factory is still null.
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref factoryId, out factory);
            factory.GetImage(new NativeSize(ThumbnailSize, ThumbnailSize), BiggerSizeOk | ThumbnailOnly, out bitmap);
            var image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing lets the image be used from threads other than this one, such as the UI
            // thread.
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            // No thumbnail handler, no cached frame or no file: the card keeps its own artwork. Nothing may escape: this is the loader's own thread.
            return null;
        }
        finally
        {
            if (bitmap != IntPtr.Zero)
                DeleteObject(bitmap);
            if (factory is not null)
                Marshal.ReleaseComObject(factory);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path,
        IntPtr bindContext,
        ref Guid interfaceId,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct NativeSize(int Width, int Height);

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// In an IUnknown-based interface the declared order gives the vtable slot, so GetImage
        /// takes the first slot after IUnknown's methods.
        /// </summary>
        void GetImage(NativeSize size, int flags, out IntPtr bitmap);
    }
}
