using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Tempo.Services;

public static class ProManager
{
    private const string Key = "is_pro";

    public static event Action? Changed;

    /// <summary>
    /// Screenshot mode can force Pro without touching the stored flag.
    /// </summary>
    public static bool IsPro => ShotMode.Pro || Preferences.Default.Get(Key, false);

    private static void Set(bool value)
    {
        // Raises Changed only on a real change, posted to the main thread because callers may be
        // on a pool thread.
        if (Preferences.Default.Get(Key, false) == value) return;
        Preferences.Default.Set(Key, value);
        MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
    }

    // Asks the store whether the add-on is owned; no answer leaves the stored value as it is.
    public static async Task RefreshAtLaunchAsync()
    {
        if (ShotMode.Active) return;
        var verdict = await LicenseProbe.HasActiveAddOnAsync().ConfigureAwait(false);
        if (verdict != null) Set(verdict.Value);
        var price = await LicenseProbe.GetProPriceAsync().ConfigureAwait(false);
        if (!string.IsNullOrEmpty(price))
        {
            PriceText = price;
            MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
        }
    }

    public static async Task<(bool ok, string message)> PurchaseAsync()
    {
        try
        {
            var (ok, message) = await Store.Service.PurchaseProAsync();
            if (ok) Set(true);
            return (ok, message);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    // Returns true when the current receipts grant Pro (the caller reports no-found otherwise).
    public static async Task<bool> RestoreAsync()
    {
        bool onRecord;
        try { onRecord = await Store.Service.IsProOwnedAsync(); }
        catch { onRecord = false; }
        if (onRecord) { Set(true); return true; }
        // The store's owned check came back negative or failed; the licence probe may still grant
        // or revoke.
        var verdict = await LicenseProbe.HasActiveAddOnAsync();
        if (verdict != null) Set(verdict.Value);
        return IsPro;
    }

    // After a workout with at least half its work done, checks once whether Pro is owned.
    private static bool _happyDone;
    public static void OnHappyMoment()
    {
        // Runs at most once per process, whatever its outcome.
        if (_happyDone || ShotMode.Active) return;
        _happyDone = true;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1500); // let the completion sheet land first
                // The store call is made on the main thread.
                if (await MainThread.InvokeOnMainThreadAsync(() => Store.Service.IsProOwnedAsync())) Set(true);
            }
            catch { }
        });
    }

    // Activates a licence key. True when this device is now Pro.
    public static bool ActivateKey(string key)
    {
        if (!WebLicense.Activate(key)) return false;
        Set(true);
        return true;
    }

    public static string PriceText { get; private set; } = "";
}
