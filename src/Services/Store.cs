/*
 * Holds one app-wide store service, created once as the web implementation.
 */
namespace Tempo.Services;

public static class Store
{
    public static IStoreService Service { get; } = new WebStoreService();
}
