/*
 * Wraps one HttpClient per instance with its own cookie container, so each Browser is a separate
 * session against SITE_URL. Every call returns the response body and records where the request
 * ended.
 */
using System.Net;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Oblenix.Tests;

// Talks to the running site as a browser would: cookies kept, redirects followed.
public class Browser
{
    public static readonly string Site = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080";
    private readonly HttpClient client;

    public Browser()
    {
        client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Site) };
    }

    /// <summary>
    /// The final request URI after any redirects the handler followed, which tests use to see which
    /// page a post landed on.
    /// </summary>
    public Uri Address { get; private set; }

    public async Task<string> Get(string path)
    {
        return await Read(await client.GetAsync(path));
    }

    public async Task<string> Post(string path, params (string, string)[] fields)
    {
        return await Read(await client.PostAsync(path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))));
    }

    public async Task<string> Post(string path, HttpContent content)
    {
        return await Read(await client.PostAsync(path, content));
    }

    private async Task<string> Read(HttpResponseMessage response)
    {
        Address = response.RequestMessage.RequestUri;
        return await response.Content.ReadAsStringAsync();
    }
}
