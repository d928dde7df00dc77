using System.Text.RegularExpressions;

namespace SynoNia.Core.Drivers;

/// <summary>NVIDIA's driver numbering, read from the version Windows records.</summary>
public static class NvidiaVersion
{
    /// <summary>
    /// Windows' 32.0.15.6636 is NVIDIA's 566.36: the last five digits of the third and fourth
    /// parts, with a dot before the final two. Empty when the text is not such a version.
    /// </summary>
    public static string FromWindows(string windowsVersion)
    {
        var parts = windowsVersion.Trim().Split('.');
        if (parts.Length != 4 || !parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit)) || parts[3].Length > 4)
            return "";
        string digits = parts[2] + parts[3].PadLeft(4, '0');
        if (digits.Length < 5) return "";
        digits = digits[^5..];
        return digits[..3].TrimStart('0') + "." + digits[3..];
    }

    /// <summary>
    /// Cards before Turing (Kepler, Maxwell, Pascal, Volta: GeForce 600 to 10 series, GT cards,
    /// the older Titans, Quadro K/M/P and MX100 to MX300) stay on NVIDIA's older driver branches.
    /// </summary>
    static readonly Regex OlderBranch = new(
        @"\b(GTX?\s?([679]\d{2}|10\d{2})|TITAN\s(X|Xp|V|Black|Z)\b|Quadro\s[KMP]\d|MX\s?[1-3]\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when the card gets the current Game Ready drivers, so versions can be compared.</summary>
    public static bool IsOnCurrentBranch(string gpuName) => !OlderBranch.IsMatch(gpuName);
}
