namespace CyroTo.Core.Update;

public static class UpdateStartup
{
    /// <summary>
    /// Completes startup: runs the startup callback, checks the server when it is required,
    /// confirms the update transaction after an update, then cleans up.
    /// </summary>
    public static async Task<bool> CompleteAsync(
        UpdateInstaller installer, Func<Task<bool>> startup, bool serverRequired,
        Func<bool> serverReady, bool afterUpdate, string? transactionId)
    {
        // The startup callback always runs first. serverReady is consulted only when the server is
        // required and startup succeeded.
        if (!await startup() || serverRequired && !serverReady()) return false;
        // The transaction is confirmed only after an update. A failed confirmation returns before
        // cleanup.
        if (afterUpdate && !installer.ConfirmStartup(transactionId)) return false;
        // Cleanup is reached only when every preceding step succeeded.
        installer.CleanupAfterStart();
        return true;
    }
}
