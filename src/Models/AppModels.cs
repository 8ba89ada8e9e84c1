/*
 * Plain mutable data holders for a Workshop mod, a game server with its live state, and an update
 * offer. Only ServerInfo computes anything, turning its online flag and player counts into display
 * text.
 */
using System.Text.Json.Serialization;

namespace StalkerLauncher.Models;

public sealed class WorkshopMod
{
    public ulong Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ModSource Source { get; set; }
}

public sealed class ServerInfo
{
    public string Name { get; set; } = string.Empty;
    public string Ip { get; set; } = string.Empty;
    public int Port { get; set; }
    public int QueryPort { get; set; }
    public bool IsOnline { get; set; }
    public int Players { get; set; }
    public int MaxPlayers { get; set; }

    /// <summary>
    /// Online with 12 of 60 players gives "12/60". When offline, the counts are ignored and a fixed
    /// text is returned.
    /// </summary>
    public string Population => IsOnline ? $"{Players}/{MaxPlayers}" : "Оффлайн";
}

public sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>SHA-256 архива.</summary>
    public string? Sha256 { get; set; }
    public bool Mandatory { get; set; }
    public string? Changelog { get; set; }
    public string? Blocked { get; set; }
}
