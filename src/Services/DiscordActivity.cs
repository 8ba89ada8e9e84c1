/*
 * Two activity states: in the launcher or in game.
 */
namespace StalkerLauncher.Services;

public enum DiscordActivity
{
    InLauncher,
    InGame
}
