/*
 * Outcomes of a profile reset and of a clear operation.
 */
namespace StalkerLauncher.Services;

public enum ProfileResetOutcome
{
    Done,
    NothingThere,
    GameRunning,
    BackupFailed,
    Partial
}

public enum ClearOutcome
{
    Done,
    GameRunning,
    Partial
}
