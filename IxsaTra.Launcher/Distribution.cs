/*
 * Holds the release publishing settings and rejects ones a production build cannot use: a wrong
 * schema, half-set account addresses, URLs refused by Trust, an account API with a path, or
 * placeholder hosts.
 */
namespace IxsaTra.Launcher;

public record Distribution(int Schema, string CatalogUrl, string LauncherDownloadUrl, string? AccountApiUrl = null, string? WebsiteUrl = null)
{
    public void Validate(Trust trust)
    {
        if (Schema != 1) throw new InvalidDataException("Неподдерживаемая конфигурация выпуска");
        // Website sign-in needs both account addresses or neither.
        if ((AccountApiUrl == null) != (WebsiteUrl == null)) throw new InvalidDataException("Для входа через сайт нужны оба адреса аккаунта");
        string[] urls = new[] { CatalogUrl, LauncherDownloadUrl, AccountApiUrl, WebsiteUrl }.OfType<string>().ToArray();
        foreach (string url in urls) trust.Url(url);
        if (AccountApiUrl != null && new Uri(AccountApiUrl).AbsolutePath != "/") throw new InvalidDataException("Адрес сервиса аккаунтов должен быть origin без пути");
        foreach (string url in urls)
        {
            string host = new Uri(url).Host;
            if (host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase) || host is "example.com" or "example.org" or "example.net") throw new InvalidDataException("Production-сборка требует настоящих адресов публикации");
        }
    }
}
