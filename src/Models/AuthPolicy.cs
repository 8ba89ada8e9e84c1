namespace StalkerLauncher.Models;

/// <param name="Mismatch">Вход подтвердили не тем Steam-аккаунтом.</param>
/// <param name="Token">Токен входа.</param>
/// <param name="ExpiresIn">Срок токена, сек.</param>
public sealed record AuthPoll(
    AuthPollStatus Status,
    bool Mismatch = false,
    string? Token = null,
    int ExpiresIn = 0);

/// <summary>Результат проверки ника и причина отказа.</summary>
public sealed record NickCheck(bool Available, string Reason);

/// <summary>Результат смены ника.</summary>
public sealed record NickChange(bool Ok, string Message);
