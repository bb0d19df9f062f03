/*
 * Enumerations for the server's state and the outcome of a start attempt.
 */
namespace CyroTo.Tray;

public enum ServerState
{
    Stopped,
    Running,
    AlreadyRunning,
    NoPort,
    Error,
}

public enum StartOutcome
{
    Started,
    AlreadyRunning,
    NoPortAvailable,
    Failed,
}
