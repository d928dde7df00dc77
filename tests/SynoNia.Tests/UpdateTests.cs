/*
 * Tests the update path. UpdateDecision chooses an action from the running version, its beta
 * number and the manifest. UpdateDownloader keeps a file only when its size and SHA-256 match.
 * Downloads come from SiteStandIn serving a temp folder, and progress is collected synchronously
 * so the last report can be checked once the download ends.
 */
using System.Security.Cryptography;
using SynoNia.Core.Update;

namespace SynoNia.Tests;

public class UpdateTests
{
    private const string Sha = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>
    /// A newer version installs, and the same or an older one does not. A release of the running
    /// beta's version installs, as does a higher beta of it, while a lower beta does not. A beta of
    /// the running release's version does not install. With auto-update off nothing happens, and
    /// while streaming the install is deferred.
    /// </summary>
    [Theory]
    [InlineData("2.1.0", 0, "2.2.0", true, false, UpdateAction.StageAndInstall)]
    [InlineData("2.1.0", 0, "2.1.0", true, false, UpdateAction.UpToDate)]
    [InlineData("2.1.1", 0, "2.1.0", true, false, UpdateAction.UpToDate)]
    [InlineData("2.1.0", 3, "2.1.0", true, false, UpdateAction.StageAndInstall)]
    [InlineData("2.1.0", 3, "2.1.0-beta4", true, false, UpdateAction.StageAndInstall)]
    [InlineData("2.1.0", 3, "2.1.0-beta2", true, false, UpdateAction.UpToDate)]
    [InlineData("2.1.0", 0, "2.1.0-beta9", true, false, UpdateAction.UpToDate)]
    [InlineData("2.1.0", 0, "2.2.0", false, false, UpdateAction.UpToDate)]
    [InlineData("2.1.0", 0, "2.2.0", true, true, UpdateAction.Defer)]
    public void Decide_ComparesTheRunningVersionWithTheManifest(string running, int runningBeta, string offered,
        bool autoUpdate, bool streaming, UpdateAction action)
    {
        var manifest = UpdateManifest.Parse($"version: {offered}\nurl: https://downloads.example/setup.exe\nsha256: {Sha}");
        // The running version has four parts; the revision must not make it look newer.
        var current = new Version(running + ".7");

        var decision = UpdateDecision.Decide(current, manifest, dryRun: false, autoUpdate, streaming, runningBeta);

        Assert.Equal(action, decision.Action);
    }

    [Fact]
    public void Decide_DoesNothingWithoutAManifestOrOnADryRun()
    {
        var manifest = UpdateManifest.Parse($"version: 3.0.0\nurl: https://downloads.example/setup.exe\nsha256: {Sha}");
        // No manifest, or a dry run even with 3.0.0 on offer, gives UpToDate.
        Assert.Equal(UpdateAction.UpToDate, UpdateDecision.Decide(new Version(2, 0, 0, 0), null, false, true, false, 0).Action);
        Assert.Equal(UpdateAction.UpToDate, UpdateDecision.Decide(new Version(2, 0, 0, 0), manifest, true, true, false, 0).Action);
        // Short drops the zero build and appends the beta number.
        Assert.Equal("3.0 beta 2", UpdateDecision.Short(new Version(3, 0, 0), 2));
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]
    [InlineData(2, false)]
    public async Task DownloadAsync_KeepsTheFileOnlyWhenSizeAndHashMatch(int fault, bool kept)
    {
        using var dir = new TempDir();
        var body = new byte[50_000];
        Random.Shared.NextBytes(body);
        // Convert gives uppercase hex. The download gets it lowercased and VerifyFile gets it as
        // is, so both cases are accepted.
        var sha = Convert.ToHexString(SHA256.HashData(body));
        File.WriteAllBytes(dir.File("dl/setup.exe"), body);
        var target = Path.Combine(dir.Path, "updates", "setup.exe");
        await using var site = await SiteStandIn.StartAsync(Path.Combine(dir.Path, "dl"));
        var url = site.Urls.Single() + "/x3d/dl/setup.exe";
        var progress = new List<double>();

        // Fault 1 expects one byte more than is served, and fault 2 passes the Sha constant
        // instead of the body's hash.
        var download = new UpdateDownloader(new HttpClient()).DownloadAsync(url, target,
            fault == 1 ? body.Length + 1 : body.Length, fault == 2 ? Sha : sha.ToLowerInvariant(),
            new SyncProgress(progress.Add), CancellationToken.None);

        if (kept)
        {
            await download;
            Assert.Equal(body, File.ReadAllBytes(target));
            Assert.Equal(1.0, progress[^1]);
            Assert.True(UpdateDownloader.VerifyFile(target, body.Length, sha));
            // An empty expected hash fails verification.
            Assert.False(UpdateDownloader.VerifyFile(target, body.Length, ""));
        }
        else
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => download);
            Assert.False(File.Exists(target));
        }
        // The updates folder holds only the kept file, so a failed download leaves nothing behind.
        // GetFiles would throw if the downloader had not created the folder even on failure.
        Assert.Equal(kept ? 1 : 0, Directory.GetFiles(Path.GetDirectoryName(target)!).Length);
    }

    /// <summary>Reports at once, on the caller's thread (Progress&lt;T&gt; posts later).</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
