/*
 * Tests the text update manifest parser, and the Edition helpers that read a beta number from a
 * version string and format a version for display.
 */
using Xunit;
using SynoNia.Core;
using SynoNia.Core.Update;

namespace SynoNia.Tests;

public class UpdateManifestTests
{
    [Fact]
    public void Parse_reads_a_crlf_manifest_with_fallbacks()
    {
        const string url = "https://example.com/dl/App-2.1.0.exe";
        // The # line and the CRLF endings are tolerated. The -beta.3 suffix becomes beta 3, and
        // the file name comes from the url's last segment. The hash is lowercased, startup No
        // becomes false, and size -1 still yields 1234, the bytes value.
        var text = $"# next build\r\nversion: 2.1.0-beta.3\r\nurl: {url}\r\nsha256: ABCDEF\r\nsize: -1\r\nbytes: 1234\r\nstartup: No\r\nreleased: 2025-01-02\r\n";
        Assert.Equal(new UpdateManifest(new Version(2, 1, 0), "App-2.1.0.exe", url, 1234, "abcdef", "2025-01-02", 3, false),
                     UpdateManifest.Parse(text));
    }

    /// <summary>
    /// Each case lacks one needed part: a version, a beta-style suffix, a numeric version, an https
    /// url or a sha256.
    /// </summary>
    [Theory]
    [InlineData("url: https://x/a.exe\nsha256: a")]
    [InlineData("version: 2.1.0-rc1\nurl: https://x/a.exe\nsha256: a")]
    [InlineData("version: two\nurl: https://x/a.exe\nsha256: a")]
    [InlineData("version: 2.1.0\nurl: ftp://x/a.exe\nsha256: a")]
    [InlineData("version: 2.1.0\nurl: https://x/a.exe")]
    public void Parse_refuses_an_incomplete_manifest(string text) =>
        Assert.Null(UpdateManifest.Parse(text));

    /// <summary>
    /// The suffix is matched regardless of case.
    /// </summary>
    [Theory]
    [InlineData("2.1.0-BETA12", 12)]
    [InlineData("2.1.0", 0)]
    public void ParseBeta_reads_the_beta_number(string version, int beta) =>
        Assert.Equal(beta, Edition.ParseBeta(version));

    [Theory]
    [InlineData("2.0", "2.0")]
    [InlineData("2.0.0", "2.0")]
    [InlineData("2.0.1.7", "2.0.1")]
    public void DisplayVersion_shows_the_build_only_when_set(string version, string shown) =>
        Assert.Equal(shown, Edition.DisplayVersion(Version.Parse(version)));
}
