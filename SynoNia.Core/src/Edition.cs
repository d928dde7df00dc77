using System.Reflection;
using System.Text.RegularExpressions;

namespace SynoNia.Core;

/// <summary>
/// Which edition this build is: a release, or beta N. A beta carries "-betaN" after its
/// version in the program's informational version (for example "2.1.0-beta3").
/// </summary>
public static class Edition
{
    /// <summary>The beta number of the running program; 0 for a release.</summary>
    public static int BetaNumber { get; } = ParseBeta(
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "");

    /// <summary>N from a version text ending "-betaN" (or "-beta.N"); 0 for anything else.</summary>
    public static int ParseBeta(string version)
    {
        var m = Regex.Match(version, @"-beta\.?(\d+)", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    /// <summary>The version as people read it: "2.0", "2.0.1", with " beta N" on a beta.</summary>
    public static string DisplayVersion(Version version) => Update.UpdateDecision.Short(version, BetaNumber);
}
