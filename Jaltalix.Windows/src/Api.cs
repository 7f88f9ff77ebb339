/*
 * Talks to the portal over HTTPS with JSON. Redeem trades an app key for a profile and checks its
 * fields. Status and Sync read and post desktop state, sending the profile's desktop token as a
 * bearer credential. All three go through Request, which builds the message, turns failing status
 * codes into user-facing messages and reads a size-capped body into a standalone JSON element. The
 * single HttpClient belongs to this class and is released by Dispose.
 */
namespace Jaltalix.Windows;
using System.Text.Json;
using Jaltalix.Core;
internal sealed class Api : IDisposable
{
    public static readonly Uri Portal = new("https://portal.example/");
    /// <summary>
    /// Redirects and cookies are off, so each call reaches only the URI built in Request and
    /// carries only the headers set there; each call is limited to 25 seconds.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(25) };
    public async Task<Profile> Redeem(string input)
    {
        var profile = JsonSerializer.Deserialize<Profile>(await Request(HttpMethod.Post, "api/app-keys/redeem", new { key = Validation.AppKey(input), platform = "windows" }), Json.Options) ?? throw new FormatException("Пустой ответ сервера.");
        WireConfig.Parse(profile.Config);
        // A profile is rejected unless DeviceId parses as a GUID, Name has at most 200 characters
        // and the token is "tihod1." followed by exactly 43 URL-safe base64 characters.
        if (!Guid.TryParse(profile.DeviceId, out _) || profile.Name.Length > 200 || !System.Text.RegularExpressions.Regex.IsMatch(profile.DesktopToken, @"^tihod1\.[A-Za-z0-9_-]{43}$"))
            throw new FormatException("Обновите сервер ТИХО для поддержки Windows-приложения.");
        return profile;
    }
    public Task<JsonElement> Status(Profile p, CancellationToken cancellation = default) => Request(HttpMethod.Get, "api/desktop/state", null, p.DesktopToken, cancellation);
    public Task<JsonElement> Sync(Profile p, Preferences preferences, IEnumerable<KeyValuePair<string, string>> addresses, bool active, CancellationToken cancellation = default)
    {
        Validation.Settings(preferences);
        // Only the first 512 address pairs are sent, each key as value and its paired string as
        // owner.
        return Request(HttpMethod.Post, "api/desktop/state", new { active, preferences = new { mode = preferences.Mode, defaultExit = preferences.DefaultExit, domains = preferences.Domains }, ips = addresses.Take(512).Select(x => new { value = x.Key, owner = x.Value }) }, p.DesktopToken, cancellation);
    }
    private async Task<JsonElement> Request(HttpMethod method, string path, object? payload, string? token = null, CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(method, new Uri(Portal, path));
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
        if (token is not null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (payload is not null) request.Content = new StringContent(Json.Write(payload), System.Text.Encoding.UTF8, "application/json");
        // ResponseHeadersRead lets the status be checked before the body is read, so the size cap
        // below applies while the body streams in.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!response.IsSuccessStatusCode)
        {
            var message = response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "Ключ устарел. Получите новый ключ в личном кабинете.",
                System.Net.HttpStatusCode.TooManyRequests => "Слишком много запросов. Подождите минуту.",
                System.Net.HttpStatusCode.BadRequest when path == "api/app-keys/redeem" => "Ключ недействителен или уже использован. Получите новый ключ в кабинете.",
                System.Net.HttpStatusCode.BadRequest => "Проверьте подписку и выбранные серверы. Отключённый сервер замените на «Автоматически».",
                _ => "Сервис временно недоступен. Настройки сохранены на компьютере."
            };
            throw new InvalidOperationException(message);
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var data = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var count = await stream.ReadAsync(buffer, cancellation);
            if (count == 0) break;
            // The check runs before each write, so the buffered body never exceeds 128,000 bytes;
            // for example, 126,000 bytes already held plus a 4,096-byte read throws.
            if (data.Length + count > 128_000) throw new FormatException("Ответ сервера слишком большой.");
            await data.WriteAsync(buffer.AsMemory(0, count));
        }
        using var document = JsonDocument.Parse(data.ToArray());
        // Clone copies the root out of the document, which is disposed when this method returns.
        return document.RootElement.Clone();
    }
    public void Dispose() => http.Dispose();
}
