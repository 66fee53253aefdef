using System.Threading.Tasks;

namespace Tempo.Services;

/// <summary>Pro delivered as a Store add-on.</summary>
public static class ProAddOn
{
    // Store identifier of the add-on, from Partner Center
    public const string StoreId = "PRO_ADDON_STOREID";
}

/// <summary>The Lifetime purchase, delivered as a Store add-on.</summary>
public static class LifetimeAddOn
{
    public const string StoreId = "LIFETIME_ADDON_STOREID";
}

/// <summary>Purchases through the Store.</summary>
public interface IStoreService
{
    /// <summary>Whether the Store already gave this account Pro. No UI involved.</summary>
    Task<bool> IsProOwnedAsync();

    /// <summary>
    /// Opens the Store purchase page. true when Pro ends up active, otherwise
    /// what happened: cancelled, failure, sideloaded build and so on.
    /// </summary>
    Task<(bool ok, string detail)> PurchaseProAsync();
}
