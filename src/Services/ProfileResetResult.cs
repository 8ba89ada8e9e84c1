namespace StalkerLauncher.Services;

/// <summary>
/// Outcome of a profile reset: how many files were deleted, how many failed, and the backup taken.
/// </summary>
public readonly record struct ProfileResetResult(ProfileResetOutcome Outcome, int Deleted, int Failed, string Backup);
