namespace StalkerLauncher.Models;

/// <summary>Новость с сайта; IsNew ставит MainViewModel по последней прочитанной.</summary>
public sealed class NewsItem
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTimeOffset? Date { get; set; }
    public DateTimeOffset? Updated { get; set; }
    public string Markdown { get; set; } = string.Empty;
    public List<string> Images { get; set; } = [];
    public bool IsNew { get; set; }
}

/// <summary>Лицо персонажа из каталога сайта; Face и Body — адреса картинок.</summary>
public sealed class SkinInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string Face { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
}

/// <summary>Вердикт сайта по промокоду.</summary>
public sealed class PromoResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Reason { get; set; }
    public string? Code { get; set; }
    public string? Owner { get; set; }
    public string? Message { get; set; }
}

/// <summary>Профиль игрока на сайте.</summary>
public sealed class PlayerProfile
{
    public string SteamId { get; set; } = string.Empty;
    public bool DiscordLinked { get; set; }
    public string? Nick { get; set; }
    public string? Skin { get; set; }
    public bool? PromoUsed { get; set; }
    public bool? PromoCanEnter { get; set; }
    public PromoResult? PromoResult { get; set; }

    /// <summary>A registered profile has a nick.</summary>
    public bool IsRegistered => !string.IsNullOrWhiteSpace(Nick);
}

/// <summary>Ответ сайта о профиле: профиль, или ошибка и причина отказа.</summary>
public sealed record ProfileReply(PlayerProfile? Profile, ProfileError Error, string? Reason = null)
{
    public bool Ok => Error == ProfileError.None && Profile is not null;
}

/// <summary>Начало подтверждения в браузере: страница, код, срок и шаг опроса, сек.</summary>
public sealed record AuthStart(string Url, string Code, int ExpiresIn, int Interval);
