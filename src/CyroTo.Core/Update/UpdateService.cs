
namespace CyroTo.Core.Update;

/// <summary>End-to-end update mechanics.</summary>
public sealed class UpdateService
{
    readonly DeviceManager _devices;
    readonly UpdateInstaller _installer;

    /// <summary>The self-update guard's test seam: a passing guard returns null.</summary>
    readonly Func<string?> _selfUpdateGuard;

    public UpdateService(DeviceManager devices, UpdateInstaller? installer = null,
        Func<string?>? selfUpdateGuard = null)
    {
        _devices = devices;
        _installer = installer ?? new UpdateInstaller();
        _selfUpdateGuard = selfUpdateGuard ?? (() => UpdateInstaller.IsSelfUpdateSupported(out var reason) ? null : reason);
    }

    /// <summary>
    /// Runs an update end to end: lease the devices, download + verify, then apply. The
    /// <paramref name="stopServicesAsync"/> callback must stop background users of the devices
    /// before the swap. When <paramref name="verifyAsync"/> fails the transaction is rolled back
    /// and <see cref="UpdateOutcome.RolledBack"/> is returned.
    /// </summary>
    public async Task<UpdateOutcome> InstallAsync(
        UpdateArtifact artifact,
        Func<Task>? stopServicesAsync,
        Func<InstallTransaction, Task<bool>> verifyAsync,
        IProgress<int>? downloadProgress = null,
        CancellationToken ct = default)
    {
        var reason = _selfUpdateGuard();
        if (reason is not null)
            throw new InvalidOperationException(reason);

        using var lease = _devices is not null ? await _devices.AcquireForOperationAsync(ct) : null;
        var zip = await _installer.DownloadAsync(artifact, downloadProgress, ct);
        try
        {
            if (stopServicesAsync is not null) await stopServicesAsync();
            UpdateInstaller.PrepareForSelfReplacement();
            var transaction = _installer.Apply(zip);
            bool ok;
            try { ok = await verifyAsync(transaction); }
            catch { _installer.Rollback(transaction); throw; }
            if (!ok)
            {
                _installer.Rollback(transaction);
                return UpdateOutcome.RolledBack;
            }
            _installer.Commit(transaction);
            return UpdateOutcome.Installed;
        }
        finally
        {
            TryDelete(zip);
        }
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* temp file */ }
    }
}
