/*
 * Holds the active platform bridge; it starts as the do-nothing implementation.
 */
namespace Tempo.Services;

public static class PlatformBridge
{
    public static IPlatformBridge Current { get; set; } = new NullPlatformBridge();
}
