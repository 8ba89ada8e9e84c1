/*
 * Lists the outcomes that an authorization poll can report.
 */
namespace StalkerLauncher.Models;

public enum AuthPollStatus
{
    Pending,
    Approved,
    Expired,
    Unauthorized,
    TooManyRequests,
    Unreachable
}
