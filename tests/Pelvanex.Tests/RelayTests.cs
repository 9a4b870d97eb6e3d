/*
 * Drives RelayClient against FakeRelay through three areas. The first is the sign-in flow
 * completed by a custom-scheme link. The second is the refusal of links whose state was not issued
 * by the pending sign-in. The third is how relay status codes and bodies turn into RelayException
 * kinds.
 */
namespace Pelvanex.Tests;

public class RelayTests
{
    /// <summary>
    /// The device exchange succeeds only for a body carrying token "tok"; account paths are matched
    /// by prefix because the path includes any query.
    /// </summary>
    static FakeRelay SignInRelay() => new((method, path, body) => path switch
    {
        "/api/desktop/auth/device/complete" => body.Contains("\"token\":\"tok\"")
            ? (200, """{"auth":{"userId":"u42","deviceSecret":"s42"}}""") : (400, """{"error":"bad token"}"""),
        _ when path.StartsWith("/api/desktop/account") => (200, """{"email":"a@b.test","entitlement":{"plan":"pro","subscriptionStatus":"active"}}"""),
        "/api/desktop/usage" => (200, """{"minutesUsed":5,"includedMinutes":600,"remainingMinutes":595}"""),
        _ => (404, "{}"),
    });

    [Fact]
    public async Task Sign_in_is_completed_by_the_auth_link_and_kept_for_the_next_start()
    {
        var relay = SignInRelay();
        var auth = new AuthStore(TestRoot.Folder("auth"));
        Uri? opened = null;
        // OpenUrl is replaced, so the sign-in page's URL is captured instead of opened.
        var client = new RelayClient(FakeRelay.Base, auth, relay) { OpenUrl = u => opened = u };

        var signIn = client.SignIn(TimeSpan.FromSeconds(20));
        // SignIn has already called OpenUrl when it hands back its task, so its state can be read
        // and echoed in the link.
        var state = RelayClient.ParseQuery(opened!.Query)["state"];
        Assert.True(client.HandleUrl(new Uri($"pelvanex://auth/complete?token=tok&state={state}")));
        await signIn;

        Assert.True(client.SignedIn);
        Assert.Equal("pro", client.CurrentAccount?.Plan);
        // A new client over the same AuthStore starts signed in, so the device auth was persisted
        // there.
        Assert.True(new RelayClient(FakeRelay.Base, auth, relay).SignedIn);
    }

    [Fact]
    public async Task An_auth_link_from_another_sign_in_is_refused()
    {
        var relay = SignInRelay();
        var client = new RelayClient(FakeRelay.Base, new AuthStore(TestRoot.Folder("auth")), relay);
        // A link that no sign-in here started is not exchanged.
        Assert.True(client.HandleUrl(new Uri("pelvanex://auth/complete?token=tok&state=unasked")));
        var signIn = client.SignIn(TimeSpan.FromSeconds(20));

        // A state other than the one this sign-in sent fails the pending sign-in instead of
        // exchanging the token.
        client.HandleUrl(new Uri("pelvanex://auth/complete?token=tok&state=somebody-else"));

        var refused = await Assert.ThrowsAsync<RelayException>(() => signIn);
        Assert.Equal("这次登录已过期，请再试一次", refused.Message);
        // Gives any stray exchange time to happen before checking that no device-complete request
        // was made and the client stayed signed out.
        await Task.Delay(200);
        Assert.False(client.SignedIn);
        Assert.DoesNotContain(relay.Requests, r => r.Path == "/api/desktop/auth/device/complete");
    }

    [Theory]
    [InlineData(401, "{}", RelayException.Kind.NotSignedIn)]
    [InlineData(402, """{"reason":"included_minutes_exhausted"}""", RelayException.Kind.MinutesUsedUp)]
    [InlineData(403, """{"reason":"notes_requires_pro"}""", RelayException.Kind.NotesRequirePro)]
    [InlineData(429, "{}", RelayException.Kind.RateLimited)]
    [InlineData(503, """{"error":"maintenance"}""", RelayException.Kind.Unavailable)]
    [InlineData(500, "not json", RelayException.Kind.Server)]
    [InlineData(200, """{"provider":"gemini-live","model":"m","wsUrl":"not a url","sessions":{}}""", RelayException.Kind.Malformed)]
    public async Task Relay_replies_become_the_kind_of_failure_callers_branch_on(int status, string body, RelayException.Kind kind)
    {
        // Every request gets the same reply whatever its path, so only status and body decide the
        // kind: a 200 whose wsUrl is no URL is Malformed, and a non-JSON 500 is Server.
        var client = new FakeRelay((_, _, _) => (status, body)).Client();
        var e = await Assert.ThrowsAsync<RelayException>(() => client.CreateTranslationSession("zh-Hans", "en", 1));
        Assert.Equal(kind, e.Why);
    }
}
