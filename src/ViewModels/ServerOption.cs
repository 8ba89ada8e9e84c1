using StalkerLauncher.Localization;
using StalkerLauncher.Models;

namespace StalkerLauncher.ViewModels;

/// <summary>Сервер в списке выбора: ключ для настроек и строка с онлайном.</summary>
public sealed class ServerOption(ServerInfo info)
{
    public ServerInfo Info { get; } = info;

    /// <summary>Address and game port: the same server keeps its key across list refreshes.</summary>
    public string Key => $"{Info.Ip}:{Info.Port}";

    public string Text => Info.IsOnline
        ? L.F(L.ServerPlayers, Info.Name, Info.Population)
        : L.F(L.ServerOffline, Info.Name);
}
