/*
 * Declares one native entry point, WindowsAppRuntime_EnsureIsLoaded in
 * Microsoft.WindowsAppRuntime.dll, bound by its exact name, returning its int result as is.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    [global::System.Runtime.InteropServices.DllImportAttribute("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
