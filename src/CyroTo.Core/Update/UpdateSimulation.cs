namespace CyroTo.Core.Update;

/// <summary>
/// Test seam only: make the update clients believe a release exists, so the whole update
/// flow (check -> banner -> install) can be exercised without publishing a real release.
///
/// The manifest is built in memory; nothing is downloaded or written. Behaviour is unchanged
/// when the variable is absent.
/// Variable format: <c>CYROTO_SIMULATE_UPDATE=0.2.9</c>.
/// </summary>
public static class UpdateSimulation
{
    public const string EnvironmentVariable = "CYROTO_SIMULATE_UPDATE";

    /// <summary>The simulated release version, or null when simulation is off.</summary>
    public static string? Version
    {
        get
        {
            // The variable is read on every access, so changing it at runtime switches simulation
            // on or off.
            var raw = Environment.GetEnvironmentVariable(EnvironmentVariable);
            // A whitespace-only value counts as off. Otherwise surrounding whitespace is trimmed.
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
    }

    public static bool Active => Version is not null;

    /// <summary>
    /// The availability decision for the simulated release, in the shape
    /// <see cref="UpdateChecker.Evaluate"/> returns. The artifact is synthetic: zero size and an
    /// all-zero hash.
    /// </summary>
    public static UpdateCheckResult? Result(string? version = null, Version? installed = null)
    {
        // An explicit version takes precedence over the environment variable.
        version ??= Version;
        if (version is null) return null;

        var rid = UpdateManifest.CurrentRid();
        return UpdateChecker.Evaluate(new UpdateManifest
        {
            Version = version,
            Released = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            Notes = $"Имитация выпуска ({EnvironmentVariable}={version}): установка не выполняется. " +
                    $"Update simulation: nothing will be installed.",
            Artifacts =
            {
                new UpdateArtifact
                {
                    // The artifact uses CurrentRid so ForCurrentPlatform on this manifest finds
                    // it.
                    Rid = rid,
                    Url = $"{UpdatePublisher.DefaultDownloadBaseUrl}/cyroto-{version}-{rid}.zip",
                    Size = 0,
                    Sha256 = new string('0', 64),
                },
            },
        }, installed);
    }

}
