/*
 * Lists the views the app can show, from Main to News.
 */
namespace StalkerLauncher.ViewModels;

public enum AppView
{
    Main,
    Settings,
    Loading,
    OnboardSteam,
    Register,
    OnboardPath,
    News,
}
