using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;

namespace Nop.Plugin.Misc.SimpleCleanSettings.Tests;

/// <summary>
/// Drives the settings page of an in-process host as a browser does: GET the page, then post its
/// form back with every field, the antiforgery cookie and the storeScope cookie.
/// </summary>
internal sealed class AdminBrowser
{
    public const string Page = "/Admin/SimpleCleanSettings/Configure";

    private readonly HttpClient _client;
    private string _antiforgeryCookie = string.Empty;

    public AdminBrowser(WebApplicationFactory<Program> host) =>
        _client = host.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false, AllowAutoRedirect = false });

    public int StoreScope { get; set; }

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Add("Cookie", $"{_antiforgeryCookie}storeScope={StoreScope}");
        var response = await _client.SendAsync(request);
        if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
            _antiforgeryCookie = cookies.First().Split(';')[0] + "; ";
        return response;
    }

    /// <summary>
    /// GETs the page and gives its fields by name as a browser would post them, a checkbox as
    /// "true" when it is checked, plus "License" (the licence state), "StoreUrl" and "Logo" (the
    /// preview URL), which bind to nothing when they are posted back with the form.
    /// </summary>
    public async Task<Dictionary<string, string>> GetAsync()
    {
        var response = await SendAsync(HttpMethod.Get, Page);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        var fields = new Dictionary<string, string>
        {
            ["License"] = WebUtility.HtmlDecode(Regex.Match(html, "<p id=\"license-state\">([^<]*)").Groups[1].Value.Trim()),
            ["StoreUrl"] = Regex.Match(html, "<span id=\"current-store-url\">([^<]*)").Groups[1].Value,
            ["Logo"] = Regex.Match(html, "<img id=\"logo-preview\" src=\"([^\"]*)\"").Groups[1].Value
        };
        foreach (Match input in Regex.Matches(html, "<input ([^>]*)>"))
        {
            var attributes = Regex.Matches(input.Groups[1].Value, "([\\w-]+)=\"([^\"]*)\"")
                .ToDictionary(a => a.Groups[1].Value, a => WebUtility.HtmlDecode(a.Groups[2].Value));
            if (attributes["type"] == "checkbox")
                fields[attributes["name"]] = attributes.ContainsKey("checked") ? "true" : "false";
            else if (attributes["type"] != "file")
                fields.TryAdd(attributes["name"], attributes["value"]);
        }

        return fields;
    }

    public Task<HttpResponseMessage> PostAsync(string action, IDictionary<string, string> fields, byte[] logo = null)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
            form.Add(new StringContent(value), name);
        if (logo != null)
        {
            var file = new ByteArrayContent(logo);
            file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(file, "LogoFile", "logo.png");
        }

        return SendAsync(HttpMethod.Post, $"/Admin/SimpleCleanSettings/{action}", form);
    }

    /// <summary>
    /// GETs the page, changes the given fields and posts the form back to Configure.
    /// </summary>
    public async Task SaveAsync(Dictionary<string, string> changes, byte[] logo = null)
    {
        var fields = await GetAsync();
        foreach (var (name, value) in changes)
            fields[name] = value;
        var response = await PostAsync("Configure", fields, logo);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.EndsWith(Page, response.Headers.Location!.OriginalString);
    }
}

/// <summary>
/// Keeps every message that the host logs.
/// </summary>
internal sealed class LogCapture : ILoggerProvider, ILogger
{
    public ConcurrentQueue<string> Messages { get; } = new();
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
        Messages.Enqueue(formatter(state, exception));
    public void Dispose() { }
}
