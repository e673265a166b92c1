using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace DalreLix;

/// <summary>The account service: JSON POSTs, direct first, then through the system route.</summary>
internal static class Api
{
    const string Base = "https://api-host.example/api/v1/";

    private static readonly HttpClient Direct = new(new HttpClientHandler
        { UseProxy = false, ServerCertificateCustomValidationCallback = Pinning.Check })
        { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly HttpClient ViaSystem = new(new HttpClientHandler
        { ServerCertificateCustomValidationCallback = Pinning.Check })
        { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The HTTP status and the JSON object answered; (0, null) when no route reached the service.</summary>
    public static (int, JsonObject?) Post(string method, JsonObject body, string? token)
    {
        foreach (var (http, route) in new[] { (Direct, "direct"), (ViaSystem, "system") })
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, Base + method)
                    { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
                if (!string.IsNullOrEmpty(token))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                using var res = http.Send(req);
                var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                JsonObject? obj = null;
                try { obj = JsonNode.Parse(text) as JsonObject; } catch { }
                // Any HTTP status is an answer; only a broken route moves on to the next one.
                return ((int)res.StatusCode, obj);
            }
            catch (Exception e)
            {
                Log.Write($"api {method} ({route}): {e.GetBaseException().Message}");
            }
        }
        return (0, null);
    }

    /// <summary>The key's value as a string; "" when there is none.</summary>
    public static string S(JsonObject? obj, string key)
    {
        var v = obj?[key];
        if (v == null) return "";
        return v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : v.ToJsonString();
    }
}
