/*
 * Exercises the licence check through the settings page: a purchase code saved at all stores, or
 * inherited by a store that blanks its own, is shown on the next GET with the check's error
 * message. The trial test hooks a recording handler into the named HTTP client and counts the
 * requests that go out over two page visits.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Plugin.Misc.SimpleCleanSettings.Tests;

/// <summary>
/// The licence state on the page, and the trial request that a first visit makes. No test makes a
/// code that passes the check, and none answers the trial request.
/// </summary>
public class LicenseTests
{
    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task EachMalformedCodeShowsItsError()
    {
        using var host = new WebApplicationFactory<Program>();
        var browser = new AdminBrowser(host);
        // The expected text for a payload that is not JSON is taken from the serializer at run
        // time, because the page shows the exception's own message.
        var notJson = Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<object>("x")).Message;
        // A code is two base64 parts joined by a dot: one or three parts fail on format,
        // unreadable base64 fails decoding, a payload of JSON null fails as a payload, and a
        // well-formed payload with a made-up signature fails the signature check.
        var codes = new Dictionary<string, string>
        {
            ["one-part"] = "Invalid license format",
            ["a.b.c"] = "Invalid license format",
            ["!!.??"] = "Invalid base64",
            [Base64("null") + "." + Base64("s")] = "Payload invalid",
            [Base64("x") + "." + Base64("s")] = notJson,
            [Base64("{\"type\":\"purchase\",\"product\":\"SimpleCleanSettings\"}") + "." + Convert.ToBase64String(new byte[256])] = "Signature invalid"
        };

        foreach (var (code, error) in codes)
        {
            await browser.SaveAsync(new() { ["PurchaseCode"] = code });
            Assert.Equal("License: " + error, (await browser.GetAsync())["License"]);
        }
    }

    [Fact]
    public async Task AStoreWithABlankCodeFallsBackToTheCodeForAllStores()
    {
        using var host = new WebApplicationFactory<Program>();
        var browser = new AdminBrowser(host);
        await browser.SaveAsync(new() { ["PurchaseCode"] = "shared-code" });

        browser.StoreScope = 1;
        // The store overrides the code with a blank, yet the licence shown is that of
        // "shared-code", which has no dot and so fails on format.
        await browser.SaveAsync(new() { ["PurchaseCode"] = "", ["PurchaseCode_OverrideForStore"] = "true" });

        var store = await browser.GetAsync();
        Assert.Equal("true", store["PurchaseCode_OverrideForStore"]);
        Assert.Equal("", store["PurchaseCode"]);
        Assert.Equal("License: Invalid license format", store["License"]);
    }

    [Fact]
    public async Task AnUnreachableTrialServerIssuesNothingAndIsAskedAgain()
    {
        var requests = new List<Uri>();
        using var host = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureServices(services =>
            services.AddHttpClient("SimpleCleanSettingsTrial").AddHttpMessageHandler(() => new RecordingHandler(requests))));
        var browser = new AdminBrowser(host);

        await browser.GetAsync();
        var page = await browser.GetAsync();

        // Each visit asks for a trial again, because the failed first request stores no code.
        Assert.Equal(2, requests.Count);
        Assert.All(requests, r => Assert.StartsWith("https://licensing.example/api/calculate-license/trial?", r.AbsoluteUri));
        Assert.Equal("", page["PurchaseCode"]);
        Assert.Equal("License: PurchaseCode missing", page["License"]);
    }

    /// <summary>
    /// Notes each request and passes it on unchanged to the client's own handler.
    /// </summary>
    private sealed class RecordingHandler(List<Uri> requests) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            requests.Add(request.RequestUri!);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
