using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Sollanex.Tests;

/// <summary>The few calls the job tests make over and over: a request that must answer a status, and its JSON.</summary>
public static class Http
{
    /// <summary>The answer's JSON, once its status is the one expected.</summary>
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await call;
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static async Task<HttpStatusCode> Status(this Task<HttpResponseMessage> call) => (await call).StatusCode;

    public static Task<HttpResponseMessage> Post(this HttpClient http, string url, object body) => http.PostAsJsonAsync(url, body);
    public static Task<HttpResponseMessage> Put(this HttpClient http, string url, object body) => http.PutAsJsonAsync(url, body);
    public static Task<HttpResponseMessage> Patch(this HttpClient http, string url, object body) => http.PatchAsJsonAsync(url, body);
    public static Task<HttpResponseMessage> Upload(this HttpClient http, string url, byte[] content) => http.PostAsync(url, new ByteArrayContent(content));

    public static Guid Id(this JsonElement json) => json.GetProperty("id").GetGuid();
    public static string Text(this JsonElement json, string name) => json.GetProperty(name).GetString()!;

    /// <summary>A new project: blank, or from the template named.</summary>
    public static async Task<Guid> ProjectAsync(this HttpClient http, string name, string? templateId = null, string? client = null) =>
        (await http.Post("/api/projects", new { name, templateId, client }).Json(HttpStatusCode.Created)).Id();
}
