namespace SynoNia.Core.Update;

/// <summary>What the update service does with a manifest.</summary>
public enum UpdateAction
{
    /// <summary>Nothing to do now: no newer version, or one that is not to be installed by itself.</summary>
    UpToDate,
    /// <summary>A newer version exists but waits, because a stream is live.</summary>
    Defer,
    /// <summary>Download the newer version and install it when it suits.</summary>
    StageAndInstall,
}

/// <summary>The decision on one manifest, with the reason the log and the status line show.</summary>
public sealed record UpdateDecision(UpdateAction Action, string Reason)
{
    /// <summary>
    /// Compares the manifest with the running version. Only Major.Minor.Build count: the running
    /// version has four parts and the manifest three. At the same numbers a release is newer than
    /// any of its betas, and a higher beta newer than a lower one.
    /// </summary>
    public static UpdateDecision Decide(Version current, UpdateManifest? m, bool dryRun, bool autoUpdateEnabled,
        bool streamActive, int currentBetaNumber)
    {
        if (m is null) return new(UpdateAction.UpToDate, "no readable update manifest");
        var mine = Short(current, currentBetaNumber);
        var offered = Short(m.Version, m.Beta);
        if (!IsNewer(current, currentBetaNumber, m.Version, m.Beta))
            return new(UpdateAction.UpToDate, "up to date (" + mine + ")");
        if (!autoUpdateEnabled)
            return new(UpdateAction.UpToDate, offered + " is available; automatic updates are off");
        if (dryRun)
            return new(UpdateAction.UpToDate, "dry run: " + mine + " would update to " + offered);
        if (streamActive)
            return new(UpdateAction.Defer, offered + " is available and waits for the stream to end");
        return new(UpdateAction.StageAndInstall, mine + " updates to " + offered);
    }

    /// <summary>The version as people read it: "2.1", "2.1.3", with " beta N" on a beta.</summary>
    public static string Short(Version v, int beta) =>
        $"{v.Major}.{v.Minor}" + (v.Build > 0 ? $".{v.Build}" : "") + (beta > 0 ? $" beta {beta}" : "");

    private static bool IsNewer(Version current, int currentBeta, Version offered, int offeredBeta)
    {
        var order = new Version(offered.Major, offered.Minor, Math.Max(offered.Build, 0))
            .CompareTo(new Version(current.Major, current.Minor, Math.Max(current.Build, 0)));
        if (order != 0) return order > 0;
        // Same numbers: a release (beta 0) comes after every beta of it.
        if (currentBeta == 0) return false;
        return offeredBeta == 0 || offeredBeta > currentBeta;
    }
}
