/*
 * Signs a user in through the system browser and keeps their tokens usable. LoginAsync finds the
 * provider's endpoints, makes a PKCE verifier, challenge and state, waits on a loopback listener
 * for the redirect, exchanges the returned code for tokens and checks them against the userinfo
 * endpoint before saving and caching them with the user. GetAccessTokenAsync and
 * GetCurrentUserAsync go through GetValidTokensAsync, which loads stored tokens on first use and
 * refreshes them under a lock near expiry. IsAuthenticated reads only the cached user, so it stays
 * false until a sign-in or GetCurrentUserAsync succeeds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelriZa.Application.Auth;
using PelriZa.Application.Logging;
using PelriZa.Domain.Auth;

namespace PelriZa.Infrastructure.Auth;

/// <summary>
/// Browser sign-in with the OAuth authorization-code flow (PKCE) and a loopback redirect: the
/// system browser opens the provider's sign-in page, which returns to a one-off listener on
/// 127.0.0.1. The provider is found through OpenID discovery under PELRIZA_AUTH_AUTHORITY, with the
/// client id PELRIZA_AUTH_CLIENT_ID (and PELRIZA_AUTH_SCOPE); PELRIZA_AUTH_BROWSER names a
/// command that opens the sign-in address instead of the system browser.
/// </summary>
public sealed class OAuthService : IAuthService, IDisposable
{
	private readonly ITokenStore _tokenStore;
	/// <summary>
	/// One client serves the discovery, token and userinfo calls; each request gives up after 30
	/// seconds.
	/// </summary>
	private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
	/// <summary>
	/// Lets one caller at a time run GetValidTokensAsync, so concurrent callers wait and then see
	/// the tokens the first one loaded or refreshed.
	/// </summary>
	private readonly SemaphoreSlim _lock = new(1, 1);
	/// <summary>
	/// Null until loaded from the token store or set by a sign-in; LogoutAsync sets it back to
	/// null.
	/// </summary>
	private AuthTokens? _tokens;
	private UserInfo? _user;

	public OAuthService(ITokenStore tokenStore)
	{
		_tokenStore = tokenStore;
	}

	public bool IsAuthenticated => _user is not null;

	public async Task<UserInfo> LoginAsync(CancellationToken cancellationToken = default)
	{
		var (authority, clientId) = GetSettings();
		var endpoints = await DiscoverAsync(authority, cancellationToken).ConfigureAwait(false);

		// 32 random bytes give a 43-character verifier; only its SHA-256 challenge goes to the
		// browser, and the verifier itself is sent with the code exchange.
		var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
		var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
		// Compared with the state on the redirect, so a callback that does not carry this
		// sign-in's value is rejected.
		var state = Base64Url(RandomNumberGenerator.GetBytes(16));
		// The trailing slash is needed because HttpListener prefixes must end with one.
		var redirectUri = $"http://127.0.0.1:{FreePort()}/callback/";

		using var listener = new HttpListener();
		listener.Prefixes.Add(redirectUri);
		// Started before the browser opens so the redirect has somewhere to land.
		listener.Start();

		var scope = Environment.GetEnvironmentVariable("PELRIZA_AUTH_SCOPE") ?? "openid profile email offline_access";
		var authorizeUrl = endpoints.Authorize + (endpoints.Authorize.Contains('?') ? "&" : "?") + string.Join("&",
			$"response_type=code",
			$"client_id={Uri.EscapeDataString(clientId)}",
			$"redirect_uri={Uri.EscapeDataString(redirectUri)}",
			$"scope={Uri.EscapeDataString(scope)}",
			$"state={state}",
			$"code_challenge={challenge}",
			"code_challenge_method=S256");
		OpenBrowser(authorizeUrl);

		// Cancelling stops the listener, which ends the pending wait.
		await using var stop = cancellationToken.Register(listener.Stop);
		// Only the first request to the listener is handled; the listener is disposed when the
		// method ends.
		HttpListenerContext context;
		try
		{
			context = await listener.GetContextAsync().ConfigureAwait(false);
		}
		catch (Exception) when (cancellationToken.IsCancellationRequested)
		{
			// Stopping the listener makes GetContextAsync throw; when that came from cancellation,
			// it is reported as a cancellation.
			throw new OperationCanceledException(cancellationToken);
		}

		// A missing URL parses as an empty query, which fails the check below.
		var query = System.Web.HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
		var ok = query["state"] == state && query["code"] is { Length: > 0 };
		// The browser tab gets an answer page even on failure, before the exception is thrown.
		await RespondAsync(context, ok ? "Signed in to PelriZa. You can close this window." : "Sign-in failed. You can close this window.").ConfigureAwait(false);
		if (!ok)
			throw new InvalidOperationException("Sign-in failed: " + (query["error_description"] ?? query["error"] ?? "the provider returned no code"));

		var tokens = await RequestTokensAsync(endpoints.Token, new Dictionary<string, string>
		{
			["grant_type"] = "authorization_code",
			["code"] = query["code"]!,
			["redirect_uri"] = redirectUri,
			["client_id"] = clientId,
			["code_verifier"] = verifier,
		}, null, cancellationToken).ConfigureAwait(false);

		// Tokens are saved only after the userinfo endpoint accepts them; a 401 or 403 there ends
		// the sign-in with an error.
		var user = await GetUserAsync(endpoints.UserInfo, tokens.AccessToken, cancellationToken).ConfigureAwait(false)
			?? throw new InvalidOperationException("Sign-in failed: the provider did not accept the new token.");
		await _tokenStore.SaveAsync(tokens).ConfigureAwait(false);
		_tokens = tokens;
		_user = user;
		AppLog.Info("Signed in");
		return user;
	}

	/// <summary>
	/// Forgets the session in memory, then removes it from the store.
	/// </summary>
	public async Task LogoutAsync()
	{
		_tokens = null;
		_user = null;
		await _tokenStore.ClearAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Throws when no tokens are stored or expired tokens cannot be refreshed.
	/// </summary>
	public async Task<string> GetAccessTokenAsync()
	{
		var tokens = await GetValidTokensAsync(CancellationToken.None).ConfigureAwait(false);
		return tokens?.AccessToken ?? throw new InvalidOperationException("Not signed in.");
	}

	/// <summary>
	/// The user of the stored tokens, refreshed when they have expired; null when there are none or
	/// the provider no longer accepts them.
	/// </summary>
	public async Task<UserInfo?> GetCurrentUserAsync()
	{
		try
		{
			var tokens = await GetValidTokensAsync(CancellationToken.None).ConfigureAwait(false);
			if (tokens is null)
				return _user = null;
			// Discovery is fetched again on every call; nothing caches the endpoints.
			var endpoints = await DiscoverAsync(GetSettings().Authority, CancellationToken.None).ConfigureAwait(false);
			_user = await GetUserAsync(endpoints.UserInfo, tokens.AccessToken, CancellationToken.None).ConfigureAwait(false);
			// The provider refused the token, so the stored session is cleared.
			if (_user is null)
				await LogoutAsync().ConfigureAwait(false);
			return _user;
		}
		catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or TaskCanceledException)
		{
			AppLog.Warning(ex, "Stored session could not be checked");
			return _user = null;
		}
	}

	public void Dispose()
	{
		_http.Dispose();
		_lock.Dispose();
	}

	/// <summary>
	/// Tokens with more than one minute left are returned as they are; with expiry at 12:00:30 and
	/// the clock at 11:59:45 only 45 seconds remain, so they are refreshed. Expired tokens without
	/// a refresh token give null but stay in memory.
	/// </summary>
	private async Task<AuthTokens?> GetValidTokensAsync(CancellationToken ct)
	{
		await _lock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			_tokens ??= await _tokenStore.LoadAsync().ConfigureAwait(false);
			if (_tokens is null || _tokens.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
				return _tokens;
			if (_tokens.RefreshToken is null)
				return null;

			var (authority, clientId) = GetSettings();
			var endpoints = await DiscoverAsync(authority, ct).ConfigureAwait(false);
			_tokens = await RequestTokensAsync(endpoints.Token, new Dictionary<string, string>
			{
				["grant_type"] = "refresh_token",
				["refresh_token"] = _tokens.RefreshToken,
				["client_id"] = clientId,
			}, _tokens.RefreshToken, ct).ConfigureAwait(false);
			await _tokenStore.SaveAsync(_tokens).ConfigureAwait(false);
			return _tokens;
		}
		finally
		{
			_lock.Release();
		}
	}

	private static (string Authority, string ClientId) GetSettings()
	{
		var authority = Environment.GetEnvironmentVariable("PELRIZA_AUTH_AUTHORITY");
		var clientId = Environment.GetEnvironmentVariable("PELRIZA_AUTH_CLIENT_ID");
		if (string.IsNullOrWhiteSpace(authority) || string.IsNullOrWhiteSpace(clientId))
			throw new InvalidOperationException("Sign-in is not configured: set PELRIZA_AUTH_AUTHORITY and PELRIZA_AUTH_CLIENT_ID.");
		return (authority.TrimEnd('/'), clientId);
	}

	private async Task<(string Authorize, string Token, string UserInfo)> DiscoverAsync(string authority, CancellationToken ct)
	{
		using var doc = JsonDocument.Parse(await _http.GetStringAsync(authority + "/.well-known/openid-configuration", ct).ConfigureAwait(false));
		var root = doc.RootElement;
		return (root.GetProperty("authorization_endpoint").GetString()!,
			root.GetProperty("token_endpoint").GetString()!,
			root.GetProperty("userinfo_endpoint").GetString()!);
	}

	/// <summary>
	/// A refused request reports only its status code. expires_in defaults to 3600; a value of 300
	/// gives an expiry five minutes ahead, so refresh starts after four. A response without a
	/// refresh token keeps the previous one.
	/// </summary>
	private async Task<AuthTokens> RequestTokensAsync(string tokenEndpoint, Dictionary<string, string> form, string? previousRefreshToken, CancellationToken ct)
	{
		using var response = await _http.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
		var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
			throw new InvalidOperationException($"Sign-in failed: the token request was refused ({(int)response.StatusCode}).");
		using var doc = JsonDocument.Parse(body);
		var root = doc.RootElement;
		var expiresIn = root.TryGetProperty("expires_in", out var e) ? e.GetInt32() : 3600;
		var refresh = root.TryGetProperty("refresh_token", out var r) ? r.GetString() : previousRefreshToken;
		return new AuthTokens(root.GetProperty("access_token").GetString()!, refresh, DateTimeOffset.UtcNow.AddSeconds(expiresIn));
	}

	/// <summary>
	/// Returns null on 401 or 403, meaning the token was refused; other error statuses throw. A
	/// missing "sub" gives an empty id.
	/// </summary>
	private async Task<UserInfo?> GetUserAsync(string userInfoEndpoint, string accessToken, CancellationToken ct)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, userInfoEndpoint);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
		if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
			return null;
		response.EnsureSuccessStatusCode();
		using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
		var root = doc.RootElement;
		string? Read(string name) => root.TryGetProperty(name, out var v) ? v.GetString() : null;
		return new UserInfo(Read("sub") ?? "", Read("name"), Read("email"));
	}

	/// <summary>
	/// The PELRIZA_AUTH_BROWSER command is split on spaces with no quoting and gets the URL as its
	/// last argument: "firefox --new-window" runs firefox with "--new-window" and the URL.
	/// </summary>
	private static void OpenBrowser(string url)
	{
		var command = Environment.GetEnvironmentVariable("PELRIZA_AUTH_BROWSER");
		ProcessStartInfo start;
		if (!string.IsNullOrWhiteSpace(command))
		{
			var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			start = new ProcessStartInfo(parts[0]) { UseShellExecute = false };
			foreach (var part in parts.Skip(1))
				start.ArgumentList.Add(part);
			start.ArgumentList.Add(url);
		}
		else if (OperatingSystem.IsWindows())
			start = new ProcessStartInfo(url) { UseShellExecute = true };
		else
			start = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url) { UseShellExecute = false };
		// The process is not waited for; its handle is released at once.
		Process.Start(start)?.Dispose();
	}

	private static async Task RespondAsync(HttpListenerContext context, string message)
	{
		// The message is HTML-encoded before going into the page.
		var bytes = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
		context.Response.ContentType = "text/html; charset=utf-8";
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
		context.Response.Close();
	}

	/// <summary>
	/// Binding port 0 lets the system pick an unused port; the socket is released on return and
	/// HttpListener then binds that number.
	/// </summary>
	private static int FreePort()
	{
		using var socket = new TcpListener(IPAddress.Loopback, 0);
		socket.Start();
		return ((IPEndPoint)socket.LocalEndpoint).Port;
	}

	/// <summary>
	/// Standard base64 made URL-safe: '+' becomes '-', '/' becomes '_', and '=' padding is dropped.
	/// </summary>
	private static string Base64Url(byte[] bytes) =>
		Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
