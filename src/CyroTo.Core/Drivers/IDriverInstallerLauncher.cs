namespace CyroTo.Core.Drivers;

/// <summary>Runs a prepared driver installer and returns its exit code.</summary>
public interface IDriverInstallerLauncher
{
    /// <summary>
    /// The exit code is returned as is; the caller decides what counts as success.
    /// </summary>
    Task<int> RunAsync(DriverInstallPlan plan, CancellationToken ct);
}
