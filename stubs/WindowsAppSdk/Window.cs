// Stand-in for the Windows App SDK window types that WindowsPlatformBridge calls (WinUI's Window
// with its content's key-down event, and its AppWindow), doing the work in memory: the AppWindow
// keeps its presenter kind and size and raises Changed when the presenter changes.
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;

namespace Microsoft.UI.Xaml
{
    public class UIElement
    {
        public event KeyEventHandler? KeyDown;

        /// <summary>What the system does when a key goes down while this element has the focus.</summary>
        public void RaiseKeyDown(KeyRoutedEventArgs e) => KeyDown?.Invoke(this, e);
    }

    public class Window
    {
        public UIElement? Content { get; set; } = new UIElement();
        public AppWindow AppWindow { get; } = new AppWindow();
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class TextBox : UIElement
    {
    }
}

namespace Microsoft.UI
{
    public readonly record struct WindowId(ulong Value);
}

namespace Windows.Graphics
{
    public record struct SizeInt32(int Width, int Height);
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Microsoft.UI.Windowing
{
    public enum AppWindowPresenterKind { Default, CompactOverlay, FullScreen, Overlapped }

    public sealed class AppWindowPresenter(AppWindowPresenterKind kind)
    {
        public AppWindowPresenterKind Kind { get; } = kind;
    }

    public sealed class AppWindowChangedEventArgs
    {
        public bool DidPresenterChange { get; init; }
        public bool DidSizeChange { get; init; }
    }

    public sealed class AppWindow
    {
        static ulong _nextId;

        public WindowId Id { get; } = new(++_nextId);
        public AppWindowPresenter Presenter { get; private set; } = new(AppWindowPresenterKind.Overlapped);
        public global::Windows.Graphics.SizeInt32 Size { get; private set; } = new(1100, 720);
        public event global::Windows.Foundation.TypedEventHandler<AppWindow, AppWindowChangedEventArgs>? Changed;

        public void SetPresenter(AppWindowPresenterKind kind)
        {
            // Default is the overlapped window the app starts in.
            if (kind == AppWindowPresenterKind.Default) kind = AppWindowPresenterKind.Overlapped;
            if (Presenter.Kind == kind) return;
            Presenter = new AppWindowPresenter(kind);
            Changed?.Invoke(this, new AppWindowChangedEventArgs { DidPresenterChange = true });
        }

        public void Resize(global::Windows.Graphics.SizeInt32 size)
        {
            Size = size;
            Changed?.Invoke(this, new AppWindowChangedEventArgs { DidSizeChange = true });
        }
    }
}
