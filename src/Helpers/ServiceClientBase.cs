/*
 * Sends GET and POST requests to the configured endpoint through clients from an
 * IHttpClientFactory, and returns the response as text or deserialized JSON. Each request method
 * except HttpGet passes its response through EnsureSuccess, so failures surface as exceptions
 * rather than return values. Most calls use the named client; GetClient switches to the default
 * unnamed client when a supplied authentication result is not authenticated, and PostAndFetch does
 * so when asked for an anonymous call. Subclasses flip an offline flag through SetOnline and
 * SetOffline, which raise StateChanged only on a real change.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Welrodex.Model;
using Welrodex.Model.Exceptions;

namespace Welrodex.Lib.Helpers;

public class ServiceClientBase
{
    public ServiceClientBase(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILocalStorageService localStorage,
        string httpClientKey = "WebAPI", string serviceEndpointName = "ServiceEndpoint")
    {
        _localStorage = localStorage;
        // A null configuration leaves ServiceEndpoint null, so built URLs become relative, such as
        // "/items?".
        ServiceEndpoint = configuration == null ? null : configuration[serviceEndpointName];
        _httpClient = httpClientFactory;
        _httpClientKey = httpClientKey;
    }

    protected readonly  System.Net.Http.IHttpClientFactory _httpClient;
    private string _httpClientKey;
    protected ILocalStorageService _localStorage;

    public string ServiceEndpoint { get; }
    /// <summary>
    /// Raised with the new IsOffline value, only when SetOnline or SetOffline actually changes it.
    /// </summary>
    public event Action<bool> StateChanged;
    /// <summary>
    /// Assigning this property directly raises no StateChanged event.
    /// </summary>
    public bool IsOffline { get; set; }
    protected void SetOnline()
    {
        var oldIsOffline = IsOffline;
        IsOffline = false;

        if (oldIsOffline != IsOffline)
        {
            StateChanged?.Invoke(IsOffline);
        }
    }
    protected void SetOffline()
    {
        var oldIsOffline = IsOffline;
        IsOffline = true;

        if (oldIsOffline != IsOffline)
        {
            StateChanged?.Invoke(IsOffline);
        }
    }


    /// <summary>
    /// The browser-reported content type is sent as the part's content type, in a form field named
    /// "file". A null authentication result selects the named client.
    /// </summary>
    public async Task<T> UploadFile<T>(string service, InputFileChangeEventArgs file, AuthenticationResult authenticationResult = null, params (string paramName, string paramValue)[] parameters)
    {
        using var multipartFormContent = new MultipartFormDataContent();
        // Reading a file larger than this cap fails instead of truncating it.
        var fileContent = new StreamContent(file.File.OpenReadStream(10240000)); //10MB max file size
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.File.ContentType);
        multipartFormContent.Add(fileContent, "file", file.File.Name);

        var response = await GetClient(authenticationResult)
            .PostAsync(GetUrl(service, parameters), multipartFormContent);

        await EnsureSuccess(response);

        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// Always uses the named client and sends the string as text/plain.
    /// </summary>
    public async Task<T> UploadFile<T>(string service, string content, string fileName, params (string paramName, string paramValue)[] parameters)
    {
        using var multipartFormContent = new MultipartFormDataContent();
        var fileContent = new StringContent(content);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
        multipartFormContent.Add(fileContent, "file", fileName);

        var response = await _httpClient.CreateClient(_httpClientKey)
            .PostAsync(GetUrl(service, parameters), multipartFormContent);

        await EnsureSuccess(response);

        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// The url is used as given, with no endpoint prefix and no status check, so the caller must
    /// inspect the response.
    /// </summary>
    public async Task<HttpResponseMessage> HttpGet(string url, AuthenticationResult authenticationResult)
    {
        return await GetClient(authenticationResult).GetAsync(url);
    }

    /// <summary>
    /// EnsureSuccess throws on any failure, so this returns true whenever it returns at all.
    /// </summary>
    protected async Task<bool> Post<T>(string service, T obj, JsonSerializerOptions options,
        params (string paramName, string paramValue)[] parameters)
    {
        var response = await _httpClient.CreateClient(_httpClientKey)
            .PostAsJsonAsync(GetUrl(service, parameters), obj, options);

        await EnsureSuccess(response);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Status 460 becomes a WelrodexException carrying the body text; any other non-success status
    /// throws HttpRequestException from EnsureSuccessStatusCode.
    /// </summary>
    private static async Task EnsureSuccess(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode && (int)response.StatusCode == 460)
        {
            throw new WelrodexException(await response.Content.ReadAsStringAsync());
        }
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// With anonymous set, the default unnamed client is used instead of the named one. The same
    /// options serialize the request and deserialize the reply.
    /// </summary>
    protected async Task<TReturn> PostAndFetch<T, TReturn>(string service, T obj, JsonSerializerOptions options, bool anonymous = false,
        params (string paramName, string paramValue)[] parameters)
    {
        var response = await (anonymous ? _httpClient.CreateClient() : _httpClient.CreateClient(_httpClientKey))
            .PostAsJsonAsync(GetUrl(service, parameters), obj, options);
        await EnsureSuccess(response);
        var responseBytes = await response.Content.ReadAsByteArrayAsync();
        return GetJsonFromUtf8<TReturn>(responseBytes,options);
    }

    protected async Task<string> PostString(string service, string obj,
        params (string paramName, string paramValue)[] parameters)
    {
        var response = await _httpClient.CreateClient(_httpClientKey)
            .PostAsync(GetUrl(service, parameters), obj == null ? null : new StringContent(obj));
            await EnsureSuccess(response);
            return await response.Content.ReadAsStringAsync();

    }

    /// <summary>
    /// Parameters whose value is null, empty or whitespace are dropped, and values are not
    /// URL-encoded. With endpoint E, GetUrl("items", ("a","1"), ("b","")) gives "E/items?a=1"; with
    /// no parameters the trailing "?" remains.
    /// </summary>
    public string GetUrl(string service,
        params (string paramName, string paramValue)[] parameters)
    {
        return
            $"{ServiceEndpoint}/{service}?{string.Join("&", parameters.Where(x => !string.IsNullOrWhiteSpace(x.paramValue)).Select(x => x.paramName + "=" + x.paramValue))}";
    }

    protected async Task<string> GetString(string service,
        params (string paramName, string paramValue)[] parameters)
    {
        // Passing a null authentication result makes GetClient pick the named client.
        return await GetString(service, null, parameters);
    }
    protected async Task<string> GetString(string service, AuthenticationResult authenticationResult,
        params (string paramName, string paramValue)[] parameters)
    {
        var response = await GetClient(authenticationResult)
            .GetAsync($"{ServiceEndpoint}/{service}?{string.Join("&", parameters.Select(x => x.paramName + "=" + x.paramValue))}");

        await EnsureSuccess(response);
        return await response.Content.ReadAsStringAsync();

    }

    protected async Task<T> GetJson<T>(string service,  JsonSerializerOptions options,
        params (string paramName, string paramValue)[] parameters
    )
    {
        return await GetJson<T>(service,null,options, parameters);
    }
    /// <summary>
    /// Same request as GetJson, but restricts T to ResponseBase types.
    /// </summary>
    protected async Task<T> GetJsonResponse<T>(string service, AuthenticationResult authenticationResult, JsonSerializerOptions options,
        params (string paramName, string paramValue)[] parameters) where T : ResponseBase
    {
        return await GetJson<T>(service, authenticationResult, options, parameters);
    }
    protected async Task<T> GetJson<T>(string service, AuthenticationResult authenticationResult,  JsonSerializerOptions options,
        params (string paramName, string paramValue)[] parameters
    )
    {
        var client = GetClient(authenticationResult);
        return await GetJson<T>(client, service,options, parameters);
    }

    /// <summary>
    /// The named client is used when no result is given or IsAuthenticated is true; a given result
    /// whose IsAuthenticated is not true falls back to the unnamed client.
    /// </summary>
    private System.Net.Http.HttpClient GetClient(AuthenticationResult authenticationResult)
    {

        return authenticationResult != null && authenticationResult.IsAuthenticated != true
            ? _httpClient.CreateClient()
            : _httpClient.CreateClient(_httpClientKey);
    }

    protected async Task<T> GetJson<T>(System.Net.Http.HttpClient client,string service, JsonSerializerOptions options,
        params (string paramName, string paramValue)[] parameters
        )
    {
        // HttpClient rejects a timeout change after its first request, so the client passed in
        // must not have sent one yet.
        client.Timeout = TimeSpan.FromSeconds(200);

        var response = await client
            .GetAsync($"{ServiceEndpoint}/{service}?{string.Join("&", parameters.Select(x => x.paramName + "=" + x.paramValue))}");

        await EnsureSuccess(response);

        var responseBytes = await response.Content.ReadAsByteArrayAsync();
        return GetJsonFromUtf8<T>(responseBytes,options);
    }

    /// <summary>
    /// Deserializes straight from the raw UTF-8 bytes without building a string first; the body
    /// must be JSON that fits T.
    /// </summary>
    private T GetJsonFromUtf8<T>(byte[] responseBytes, JsonSerializerOptions options)
    {
        var reader = new Utf8JsonReader(responseBytes);
        return JsonSerializer.Deserialize<T>(ref reader, options);
    }
}
