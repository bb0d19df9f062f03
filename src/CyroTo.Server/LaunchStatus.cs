/*
 * Defines three status values; Bound, being first, is the default zero value.
 */
namespace CyroTo.Server;

public enum LaunchStatus
{
    Bound,

    AlreadyRunning,

    NoPortAvailable,
}
