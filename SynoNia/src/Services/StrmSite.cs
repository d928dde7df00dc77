namespace SynoNia.Services;

/// <summary>
/// The stream site (StrmSite) the viewers open. The address comes from the
/// stream profile's server setting; a page opens at the address plus the hash
/// in the default browser.
/// </summary>
public static class StrmSite
{
    /// The configured site address, without a trailing slash.
    public static string Address => App.Services.Stream.Profile.Server.TrimEnd('/');

    /// <summary>
    /// Opens the site page for a hash in the default browser. An address that isn't https,
    /// including an unset one, opens nothing.
    /// </summary>
    public static void Open(string hash)
    {
        // Only the https address opens. An unset address stops here.
        if (!Address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // A missing browser or a refused shell open throws here; the catch keeps that from
        // reaching the caller.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Address + "/" + hash,
                UseShellExecute = true,
            });
        }
        catch
        {
            // A failed open just does nothing.
        }
    }
}
