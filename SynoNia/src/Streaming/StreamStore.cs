using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

/// <summary>
/// The stream profile in the "stream" document. Keys and tokens go in protected (DPAPI, this
/// Windows account only) through <see cref="Protect"/>; loading and saving never see them in the
/// clear. With <c>readOnly</c> set the document is only read, never written.
/// </summary>
public sealed class StreamStore(IDocs docs, bool readOnly)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The saved profile; a missing or unreadable one gives the defaults.</summary>
    public StreamProfile Load()
    {
        var json = docs.Read(DocNames.Stream);
        if (string.IsNullOrWhiteSpace(json)) return new StreamProfile();
        try { return JsonSerializer.Deserialize<StreamProfile>(json, Options) ?? new StreamProfile(); }
        catch (JsonException) { return new StreamProfile(); }
    }

    public void Save(StreamProfile profile)
    {
        if (readOnly) return;
        docs.Write(DocNames.Stream, JsonSerializer.Serialize(profile, Options));
    }

    /// <summary>The text protected for this Windows account, as base64; "" for "" or when it cannot be protected.</summary>
    public static string Protect(string plain)
    {
        if (plain.Length == 0) return "";
        try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException) { return ""; }
    }

    /// <summary>The text back; "" when there is none or it was protected elsewhere (another account or PC).</summary>
    public static string Unprotect(string protectedText)
    {
        if (protectedText.Length == 0) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is CryptographicException or FormatException or PlatformNotSupportedException) { return ""; }
    }
}
