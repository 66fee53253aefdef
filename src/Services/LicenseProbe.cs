/*
 * Answers license queries through async signatures that finish at once: the add-on counts as
 * active with a valid web key or a stored flag.
 */
using System.Threading.Tasks;

namespace Tempo.Services;

public static class LicenseProbe
{
    public static async Task<bool?> HasActiveAddOnAsync()
    {
        await Task.CompletedTask;
        return WebLicense.HasValidKey || Preferences.Default.Get("bp_cert_unlock", "0") == "1";
    }

    public static async Task<string> GetProPriceAsync()
    {
        await Task.CompletedTask;
        return string.Empty;
    }
}
