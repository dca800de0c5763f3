/*
 * Turns account API codes into user messages and sends a report at most once a day unless asked
 * manually. The sender keeps its progress in a JSON state file: it stores the attempt time and
 * payload before uploading, so a payload whose upload failed is reused next time, and stores the
 * success time after.
 */
using System.Text.Json;

namespace ZentaFen.Core;

// Маппинг кодов API в пользовательские сообщения.
public static class AccountMessages
{
    /// <summary>
    /// Several codes share one message; an unknown code gets a generic message that includes the
    /// code itself.
    /// </summary>
    public static string Explain(string code) => code switch
    {
        "device_disabled" => "Доступ компьютера отключён. Управление устройствами доступно в Telegram-боте.",
        "session_revoked" or "invalid_session" or "invalid_refresh" => "Сессия истекла. Войдите в аккаунт заново.",
        "subscription_inactive" => "Нужна активная подписка. Откройте Telegram.",
        "device_limit_reached" => "Лимит устройств исчерпан.",
        "login_expired" => "Запрос на вход истёк. Начните заново.",
        "invalid_email" => "Проверьте адрес электронной почты.",
        "invalid_or_expired_code" or "invalid_or_expired_auth" => "Неверный или истёкший код. Попробуйте ещё раз.",
        "email_rate_limited" => "Слишком много писем. Подождите немного и повторите.",
        "email_delivery_unavailable" => "Не удалось отправить письмо. Попробуйте позже.",
        "provider_unavailable" or "account_auth_unavailable" => "Этот способ входа временно недоступен. Попробуйте другой способ.",
        "account_disabled" => "Доступ к аккаунту ограничен. Обратитесь в поддержку.",
        "mobile_not_in_rollout" or "mobile_unavailable" => "Вход через приложение пока недоступен для этого аккаунта.",
        _ => $"Не удалось выполнить запрос ({code}). Повторите позже.",
    };
}

public sealed class DailyReportSender(
    string directory,
    Func<Task<string>> create,
    Func<string, Task> upload,
    TimeProvider? clock = null)
{
    private readonly string _directory = directory;
    private readonly Func<Task<string>> _create = create;
    private readonly Func<string, Task> _upload = upload;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public async Task<bool> SendAsync(bool manual = false)
    {
        // A zero timeout makes a concurrent call return false at once instead of waiting for the
        // running send.
        if (!await _gate.WaitAsync(0)) return false;
        try
        {
            Directory.CreateDirectory(_directory);
            string path = Path.Combine(_directory, "upload-state.json");
            // A missing file or a JSON null gives an empty state, so the first send is never
            // throttled.
            State state = File.Exists(path)
                ? JsonSerializer.Deserialize<State>(await File.ReadAllTextAsync(path)) ?? new(null, null, null)
                : new(null, null, null);
            DateTimeOffset now = _clock.GetUtcNow();
            // && binds tighter than ||, so a send is skipped if the last success is under 24 hours
            // old or the last attempt under one hour old; with success 30 hours ago and an attempt
            // 30 minutes ago it is skipped.
            if (!manual && (
                state.Success is { } success && now - success < TimeSpan.FromHours(24)
                || state.Attempt is { } attempt && now - attempt < TimeSpan.FromHours(1)))
            {
                return false;
            }
            // A pending payload from a failed upload is sent again rather than creating a new one.
            string payload = state.Pending ?? await _create();
            state = state with { Attempt = now, Pending = payload };
            // Saved before uploading, so if the upload throws, the attempt time limits retries to
            // one per hour and the payload is kept.
            await Save(path, state);
            await _upload(payload);
            // Success takes the time after upload, Attempt keeps the start time, and the pending
            // payload is cleared.
            await Save(path, new State(_clock.GetUtcNow(), now, null));
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task Save(string path, State value)
    {
        // Writing to a temporary file and moving it over the target replaces the state file whole
        // rather than leaving a partly written one.
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(value));
        File.Move(path + ".tmp", path, true);
    }

    private sealed record State(DateTimeOffset? Success = null, DateTimeOffset? Attempt = null, string? Pending = null);
}
