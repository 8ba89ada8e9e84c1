/*
 * Lists the profile errors, with None standing for no error.
 */
namespace StalkerLauncher.Models;

public enum ProfileError
{
    None,
    NoSteam,
    Unreachable,
    Unauthorized,
    BadSteamId,
    NickInvalid,
    NickRejected,
    SkinInvalid,
    TooManyRequests,
    AuthRequired,
    Unexpected,
}
