/*
 * Checks how sign-in fails. StartProvider runs a stub auth provider on a free loopback port and
 * points the OAuth service at it through environment variables. The test then covers a sign-in
 * cancelled while pending, an authority nobody answers at, and a missing authority.
 */
using System.Net;
using System.Net.Sockets;
using PelriZa.Infrastructure.Auth;
using PelriZa.Stubs.AuthProvider;
using Xunit;

namespace PelriZa.Tests;

public class SignInTests
{
    internal static StubAuthProvider StartProvider(string browser)
    {
        // Port 0 makes the system pick a free port. The listener is stopped again so the stub
        // provider can bind to that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var provider = new StubAuthProvider(port, Path.Combine(TestAppData.NewFolder(), "tokens.json"));
        Environment.SetEnvironmentVariable("PELRIZA_AUTH_AUTHORITY", provider.BaseUrl);
        Environment.SetEnvironmentVariable("PELRIZA_AUTH_CLIENT_ID", "pelriza");
        Environment.SetEnvironmentVariable("PELRIZA_AUTH_BROWSER", browser);
        return provider;
    }

    [Fact]
    public async Task Pending_sign_in_is_cancelled_and_an_unreachable_provider_fails()
    {
        TestAppData.Reset();
        using (StartProvider("true"))
        using (var auth = new OAuthService(TokenStoreFactory.Create()))
        using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
        {
            // No sign-in completes, so the token cancels the wait after 500 ms.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => auth.LoginAsync(cts.Token));
            Assert.False(auth.IsAuthenticated);
        }

        Environment.SetEnvironmentVariable("PELRIZA_AUTH_AUTHORITY", "http://127.0.0.1:9");
        using var offline = new OAuthService(TokenStoreFactory.Create());
        // A configured authority that cannot be reached fails with an HTTP error.
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.LoginAsync());

        Environment.SetEnvironmentVariable("PELRIZA_AUTH_AUTHORITY", null);
        // With no authority set, sign-in fails before any request is made.
        await Assert.ThrowsAsync<InvalidOperationException>(() => offline.LoginAsync());
    }
}
