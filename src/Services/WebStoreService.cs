namespace Tempo.Services;

/// <summary>
/// Build without a Store trial/purchase API. The free version is fully functional; Pro is bought
/// on the web shop, which issues a per-email license key verified fully offline (WebLicense).
/// </summary>
public sealed class WebStoreService : IStoreService
{
    /// <summary>
    /// Besides a valid license key, a stored "bp_cert_unlock" flag of "1" also grants Pro.
    /// </summary>
    public Task<bool> IsProOwnedAsync()
        => Task.FromResult(WebLicense.HasValidKey || Preferences.Default.Get<string>("bp_cert_unlock", "0") == "1");

    /// <summary>
    /// ok is always false, because ownership is only confirmed after a key is activated; if the
    /// browser cannot open, the detail is the bare shop URL.
    /// </summary>
    public async Task<(bool ok, string detail)> PurchaseProAsync()
    {
        // The license key is issued after purchase on the web shop; verification happens offline.
        try
        {
            await Launcher.Default.OpenAsync(new Uri(WebLicense.BuyUrl));
            return (false, L.T("PRO_WEB_OPENED"));
        }
        catch { return (false, WebLicense.BuyUrl); }
    }
}
