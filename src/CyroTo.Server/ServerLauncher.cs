using System.Net;

namespace CyroTo.Server;

/// <summary>The service's own port ladder: the preferred port, then the nine after it.</summary>
public static class ServerPorts
{
    /// <summary>
    /// Clamped to 1..65535; ports past 65535 are dropped. Example: 65530 gives 65530–65535, six
    /// ports.
    /// </summary>
    public static IReadOnlyList<int> Ladder(int preferredPort) =>
        Enumerable.Range(Math.Clamp(preferredPort, 1, 65535), 10).Where(p => p <= 65535).ToArray();
}

/// <summary>Where the service will listen: a started listener on <see cref="Port"/>, our instance already there, or nothing free.</summary>
public sealed record LaunchPlan(LaunchStatus Status, int Port, HttpListener? Listener);

/// <summary>The launch path shared by the tray and the terminal <c>server</c> command.</summary>
public static class ServerLauncher
{
    /// <summary>
    /// Binds the first free port of the ladder. A taken port that answers as our own instance
    /// ends the search with <see cref="LaunchStatus.AlreadyRunning"/>; a foreign listener is skipped.
    /// </summary>
    public static async Task<LaunchPlan> PrepareAsync(string host, IReadOnlyList<int> ports, CancellationToken ct = default)
    {
        foreach (var port in ports)
        {
            // A new listener per port, because a failed one is closed.
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{host}:{port}/");
            try
            {
                listener.Start();
                return new LaunchPlan(LaunchStatus.Bound, port, listener);
            }
            catch (HttpListenerException)
            {
                listener.Close();
            }
            // The probe runs only for a port that could not be bound.
            if (await InstanceProbe.IsOurInstanceAsync(host, port, ct))
                return new LaunchPlan(LaunchStatus.AlreadyRunning, port, null);
        }
        // Port 0 means no port was found.
        return new LaunchPlan(LaunchStatus.NoPortAvailable, 0, null);
    }
}
