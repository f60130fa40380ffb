using Blazored.LocalStorage;
using Welrodex.Lib.Helpers;

namespace Welrodex.Example;

/// <summary>The app's client of the upload service at the configured ServiceEndpoint.</summary>
public class UploadClient(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILocalStorageService localStorage)
    : ServiceClientBase(httpClientFactory, configuration, localStorage);
