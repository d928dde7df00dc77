using System.Text.RegularExpressions;

namespace SynoNia.Core.Drivers;

/// <summary>What a memory module is sold as, read from the part number its maker writes into it.</summary>
public static class SmbiosMemory
{
    // Kingston FURY and HyperX: KF560C36, HX432C16 (DDR generation, then hundreds of MT/s).
    static readonly Regex Kingston = new(@"^(KF|HX)[45](\d{2})[A-Z]", RegexOptions.IgnoreCase);
    // Crucial and Ballistix: CT2K16G48C40U5, BL16G32C16U4B (hundreds of MT/s after the size).
    static readonly Regex Crucial = new(@"^(CT|CP|BL)(\d+K)?\d+G(\d{2})C", RegexOptions.IgnoreCase);
    // Most other makers write the speed out: F5-6000J3038F16G, CMK32GX5M2B6000C36, TF10D416G3200HC16F.
    static readonly Regex Spelled = new(@"(?<!\d)([1-9]\d{3})(?!\d)");

    /// <summary>
    /// The rated speed in MT/s, or 0 when the part number does not say (plain modules run at
    /// their standard speed and name none).
    /// </summary>
    public static int RatedFromPartNumber(string partNumber)
    {
        var p = partNumber.Trim();
        if (Kingston.Match(p) is { Success: true } k) return Hundreds(k.Groups[2].Value);
        if (Crucial.Match(p) is { Success: true } c) return Hundreds(c.Groups[3].Value);
        foreach (Match m in Spelled.Matches(p))
            if (int.Parse(m.Value) is >= 1600 and <= 12000 and var mts)
                return mts;
        return 0;
    }

    // Two-digit codes in hundreds; 21, 26 and 29 stand for the DDR4 speeds 2133, 2666 and 2933.
    static int Hundreds(string code) => int.Parse(code) switch
    {
        21 => 2133,
        26 => 2666,
        29 => 2933,
        var n => n * 100,
    };
}
