using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace FiniteSuite.Core;

public sealed class ApiException(string message, HttpStatusCode status) : Exception(message)
{
    public bool IsAuth => status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}

public sealed class ApiClient
{
    // The container keeps the session cookie that sign-in sets, so it goes with every later call.
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;

    public ApiClient(AppDescriptor app)
    {
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies })
        {
            BaseAddress = new Uri(app.BaseUrl)
        };
    }

    public async Task<JsonElement> PostJsonAsync(string path, object body)
        => await ReadAsync(await _http.PostAsJsonAsync(path, body));

    public async Task<JsonElement> GetJsonAsync(string path)
        => await ReadAsync(await _http.GetAsync(path));

    /// <summary>
    /// Expiring the cookies drops them from the container, so later calls go unauthenticated.
    /// </summary>
    public void ClearSession()
    {
        foreach (Cookie c in _cookies.GetAllCookies()) c.Expired = true;
    }

    /// <summary>
    /// A failure carries the server's own message: its JSON "error" field, else the reason phrase.
    /// </summary>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage res)
    {
        using (res)
        {
            var text = await res.Content.ReadAsStringAsync();
            if (res.IsSuccessStatusCode) return JsonElement.Parse(text);
            string? error = null;
            try
            {
                var body = JsonElement.Parse(text);
                if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var e))
                    error = e.ToString();
            }
            catch (JsonException) { }
            throw new ApiException(error ?? res.ReasonPhrase ?? res.StatusCode.ToString(), res.StatusCode);
        }
    }
}
