/*
 * Builds the main window. The constructor applies the loaded theme to the root frame and stores
 * the native handle in a static property. It then sets a 1280×820 size, sets the icon if its file
 * exists, and starts BootAsync without awaiting it. BootAsync initialises the shared app state,
 * then navigates to MainPage if InitializeAsync reports that it restored state, or to LoginPage
 * otherwise. EnableFileDrop needs Handle to be set by the constructor first. It wires two drop
 * routes: the OLE target in FileDropTarget, and a subclassed window procedure that turns
 * WM_DROPFILES into the static FilesDropped event.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Jalderia.App.Pages;
using WinRT.Interop;

namespace Jalderia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Top-level window handle (HWND), for APIs that need a native window.</summary>
    public static nint Handle { get; private set; }

    /// <summary>Raised with the dropped OS file paths, window-wide.</summary>
    public static event Action<IReadOnlyList<string>>? FilesDropped;

    public MainWindow()
    {
        InitializeComponent();
        Title = "Jalderia";
        Theme.Load();
        Theme.Apply(RootFrame);
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            Handle = hwnd;
            var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
            appWindow.Resize(new Windows.Graphics.SizeInt32(1280, 820));
            var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "icon.ico");
            if (File.Exists(ico))
            {
                appWindow.SetIcon(ico);
            }
        }
        catch
        {
            // Window sizing / icon not available in this host context.
        }
        // Discarding the task lets the constructor return while startup continues; BootAsync
        // catches its own initialisation failure.
        _ = BootAsync();
    }

    // File drops land on the main window's drag-drop message pump: a native
    // WndProc subclass combined with the window-wide OLE drop target
    // (FileDropTarget) so file drag anywhere in the app, not only over the
    // RichEdit composer.
    private static WndProcDelegate? _wndProc;
    private static nint _previousWndProc;
    private const int GWLP_WNDPROC = -4;
    private const uint WM_DROPFILES = 0x0233;

    public static void EnableFileDrop()
    {
        // Returns early when no handle was captured or the hook is already installed, so repeated
        // calls do nothing.
        if (Handle == 0 || _wndProc != null) return;
        DragAcceptFiles(Handle, true);
        FileDropTarget.Register(Handle);
        // The delegate is kept in a static field so it is not garbage-collected while native code
        // still holds its function pointer.
        _wndProc = WndProc;
        // The previous window procedure is saved so that every message this hook does not handle
        // can be passed on to it.
        _previousWndProc = SetWindowLongPtr(Handle, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_wndProc));
    }

    private static nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_DROPFILES)
        {
            try
            {
                // Index 0xFFFFFFFF with a zero buffer returns the number of dropped files.
                var count = DragQueryFile(wParam, 0xFFFFFFFF, nint.Zero, 0);
                var paths = new List<string>();
                for (uint i = 0; i < count; i++)
                {
                    var buffer = new StringBuilder((int)DragQueryFile(wParam, i, null, 0) + 1);
                    if (DragQueryFile(wParam, i, buffer, (uint)buffer.Capacity) > 0)
                    {
                        paths.Add(buffer.ToString());
                    }
                }
                // DragFinish frees the drop handle once all names are copied, before the event is
                // raised.
                DragFinish(wParam);
                if (paths.Count > 0)
                {
                    FilesDropped?.Invoke(paths);
                }
                // Returning 0 marks the message as handled. If reading the drop throws, the
                // message falls through to the previous procedure instead.
                return 0; // handled
            }
            catch
            {
                // fall through to the default proc
            }
        }
        return CallWindowProc(_previousWndProc, hWnd, msg, wParam, lParam);
    }

    [DllImport("shell32.dll")] private static extern void DragAcceptFiles(nint hWnd, bool accept);
    [DllImport("shell32.dll", EntryPoint = "DragQueryFileW", CharSet = CharSet.Unicode)] private static extern uint DragQueryFile(nint hDrop, uint fileIndex, StringBuilder? fileName, uint cch);
    [DllImport("shell32.dll", EntryPoint = "DragQueryFileW")] private static extern uint DragQueryFile(nint hDrop, uint fileIndex, nint fileName, uint cch);
    [DllImport("shell32.dll")] private static extern void DragFinish(nint hDrop);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint newProc);
    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")] private static extern nint CallWindowProc(nint prevWndProc, nint hWnd, uint msg, nint wParam, nint lParam);

    private delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

    private async Task BootAsync()
    {
        bool restored;
        try
        {
            restored = await AppState.Current.InitializeAsync();
        }
        catch
        {
            restored = false;
        }

        // Navigation is queued on the window's dispatcher so that RootFrame is changed on its UI
        // thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (restored)
            {
                RootFrame.Navigate(typeof(MainPage));
            }
            else
            {
                RootFrame.Navigate(typeof(LoginPage));
            }
        });
    }
}
