// Stand-in for the Windows App SDK input types that WindowsPlatformBridge calls: key events carry
// the key, the source and the repeat flag; modifier keys are up unless the host holds them.
namespace Windows.System
{
    public enum VirtualKey
    {
        None = 0, Shift = 16, Control = 17, Menu = 18, Escape = 27, Space = 32,
        Left = 37, Up = 38, Right = 39, Down = 40,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F11 = 122,
    }
}

namespace Windows.UI.Core
{
    [Flags]
    public enum CoreVirtualKeyStates { None = 0, Down = 1, Locked = 2 }

    public struct CorePhysicalKeyStatus
    {
        public bool WasKeyDown { get; set; }
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public sealed class KeyRoutedEventArgs(global::Windows.System.VirtualKey key, object? originalSource, bool wasKeyDown = false)
    {
        public global::Windows.System.VirtualKey Key { get; } = key;
        public object? OriginalSource { get; } = originalSource;
        public global::Windows.UI.Core.CorePhysicalKeyStatus KeyStatus { get; } = new() { WasKeyDown = wasKeyDown };
        public bool Handled { get; set; }
    }
}

namespace Microsoft.UI.Input
{
    public static class InputKeyboardSource
    {
        /// <summary>The modifier keys held down, as the host sets them.</summary>
        public static readonly HashSet<global::Windows.System.VirtualKey> Held = new();

        public static global::Windows.UI.Core.CoreVirtualKeyStates GetKeyStateForCurrentThread(global::Windows.System.VirtualKey key)
            => Held.Contains(key) ? global::Windows.UI.Core.CoreVirtualKeyStates.Down : global::Windows.UI.Core.CoreVirtualKeyStates.None;
    }
}
