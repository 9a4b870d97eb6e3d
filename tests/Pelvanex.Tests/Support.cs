using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelvanex.Tests;

/// <summary>Every test runs against a data folder of its own, never the user's.</summary>
static class TestRoot
{
    [ModuleInitializer]
    internal static void Init()
    {
        Paths.Root = Path.Combine(Path.GetTempPath(), "pelvanex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.Root);
    }

    public static string Folder(string name)
    {
        var dir = Path.Combine(Paths.Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Waits until the condition holds, failing after a while.</summary>
    public static async Task Eventually(Func<bool> condition, double seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) Assert.Fail("condition not reached in time");
            await Task.Delay(20);
        }
    }
}

/// <summary>The relay's HTTP, answered by the test: a request's method and path (with query) in, a status and JSON body out.</summary>
sealed class FakeRelay : HttpMessageHandler
{
    public static readonly Uri Base = new("http://relay.test/");
    private readonly Func<string, string, string, (int Status, string Json)> answer;
    public readonly List<(string Method, string Path, string Body, HttpRequestMessage Request)> Requests = [];

    public FakeRelay(Func<string, string, string, (int Status, string Json)> answer) => this.answer = answer;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        var path = request.RequestUri!.PathAndQuery;
        lock (Requests) Requests.Add((request.Method.Method, path, body, request));
        var (status, json) = answer(request.Method.Method, path, body);
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    /// <summary>A relay client over this handler; signed in when asked, as a finished sign-in leaves it.</summary>
    public RelayClient Client(bool signedIn = true)
    {
        var auth = new AuthStore(TestRoot.Folder("auth"));
        if (signedIn) auth.Write(Base, new AuthStore.DeviceAuth("user-1", "secret-1"));
        return new RelayClient(Base, auth, this);
    }
}
