using CyroTo.Core.Licensing;

namespace CyroTo.Server;

/// <summary>Wires the license agent into the running server: keeps DriverState and the device manager
/// switching on the same license state. config.LicenseEnabled=false creates no agent.</summary>
public sealed class LicenseRuntime
{
    Dsl.DriverState? _state;
    readonly Core.Config.AppConfig _config;

    /// <summary>Null when licensing is disabled by configuration.</summary>
    public LicenseAgent? Agent { get; }

    public LicenseState Current => _config.LicenseEnabled
        ? (Agent?.CurrentState() ?? LicenseState.Start)
        : LicenseState.Start;   // license disabled by config

    public LicenseRuntime(Core.DeviceManager devices, Core.Config.AppConfig config,
        Action<LicenseState>? onState = null, Func<Action<LicenseState>, LicenseAgent?>? factory = null)
    {
        _config = config;
        Action<LicenseState> publish = value => { _state?.SetLicense(value); onState?.Invoke(value); };
        Agent = !config.LicenseEnabled
            ? null
            : factory is null
                ? LicenseHost.TryCreate(config, publish)
                : factory(publish);
        devices.LicenseProvider = () => Current;
        devices.LicenseEnforcement = () => config.LicenseEnforcement;
    }

    public void Attach(Dsl.DriverState state)
    {
        _state = state;
        // Re-seed the state with the current value and give it the agent services.
        state.SetLicenseProvider(() => Current);
        state.SetLicense(Current);
        if (Agent is not null) state.SetLicenseServices(Agent.AccountLinker, Agent.RequestAsync, Agent.DeleteAsync);
    }

    public Task RunLoopAsync(TimeSpan interval, CancellationToken ct)
        => Agent?.RunLoopAsync(interval, ct) ?? Task.CompletedTask;
}
