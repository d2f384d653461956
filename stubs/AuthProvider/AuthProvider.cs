// Stand-in sign-in provider: a plain OAuth/OpenID provider on this machine so the program's browser
// sign-in can run here. It is not a real identity service: every sign-in request is approved at
// once as the user named by PELRIZA_STUB_USER (default "developer"), with PKCE checked, and the
// tokens it issues are kept in a JSON file so a restart still accepts them.
// Usage: dotnet run --project stubs/AuthProvider -- [port] [token-file]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelriZa.Stubs.AuthProvider;

public sealed class StubAuthProvider : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _tokenFile;
    private readonly ConcurrentDictionary<string, (string Challenge, string RedirectUri, string ClientId)> _codes = new();
    private readonly Dictionary<string, string> _tokens;
    private readonly string _user = Environment.GetEnvironmentVariable("PELRIZA_STUB_USER") ?? "developer";

    public StubAuthProvider(int port, string tokenFile)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _tokenFile = tokenFile;
        _tokens = File.Exists(tokenFile)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(tokenFile)) ?? []
            : [];
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5151;
        var file = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "pelriza-stub-auth.json");
        using var provider = new StubAuthProvider(port, file);
        Console.WriteLine("Stand-in sign-in provider on " + provider.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { await HandleAsync(context); }
            catch (Exception ex) { Reply(context, 500, new { error = "server_error", error_description = ex.Message }); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var query = System.Web.HttpUtility.ParseQueryString(request.Url!.Query);
        switch (request.Url.AbsolutePath)
        {
            case "/.well-known/openid-configuration":
                Reply(context, 200, new Dictionary<string, string>
                {
                    ["issuer"] = BaseUrl,
                    ["authorization_endpoint"] = BaseUrl + "/authorize",
                    ["token_endpoint"] = BaseUrl + "/token",
                    ["userinfo_endpoint"] = BaseUrl + "/userinfo",
                });
                break;

            case "/authorize":
                var redirect = query["redirect_uri"] ?? "";
                if (query["response_type"] != "code" || query["code_challenge"] is null || !redirect.StartsWith("http://127.0.0.1:"))
                {
                    Reply(context, 400, new { error = "invalid_request" });
                    break;
                }
                var code = NewToken();
                _codes[code] = (query["code_challenge"]!, redirect, query["client_id"] ?? "");
                context.Response.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(query["state"] ?? "")}");
                context.Response.Close();
                break;

            case "/token" when request.HttpMethod == "POST":
                using (var reader = new StreamReader(request.InputStream))
                {
                    var form = System.Web.HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
                    if (form["grant_type"] == "authorization_code"
                        && _codes.TryRemove(form["code"] ?? "", out var grant)
                        && grant.RedirectUri == form["redirect_uri"] && grant.ClientId == form["client_id"]
                        && Challenge(form["code_verifier"] ?? "") == grant.Challenge)
                        IssueTokens(context, NewToken());
                    else if (form["grant_type"] == "refresh_token" && IsKnown("refresh:" + form["refresh_token"]))
                        IssueTokens(context, form["refresh_token"]!);
                    else
                        Reply(context, 400, new { error = "invalid_grant" });
                }
                break;

            case "/userinfo":
                var bearer = request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
                if (IsKnown("access:" + bearer))
                    Reply(context, 200, new { sub = _user, name = _user, email = _user + "@localhost" });
                else
                    Reply(context, 401, new { error = "invalid_token" });
                break;

            default:
                Reply(context, 404, new { error = "not_found" });
                break;
        }
    }

    private void IssueTokens(HttpListenerContext context, string refreshToken)
    {
        var access = NewToken();
        lock (_tokens)
        {
            // Tokens are kept with no expiry: the reply says expires_in 3600, yet /userinfo
            // accepts the access token for as long as the file holds it, where a real provider
            // rejects it once that time is up.
            _tokens["access:" + access] = _user;
            _tokens["refresh:" + refreshToken] = _user;
            File.WriteAllText(_tokenFile, JsonSerializer.Serialize(_tokens));
        }
        Reply(context, 200, new { access_token = access, refresh_token = refreshToken, token_type = "Bearer", expires_in = 3600 });
    }

    private bool IsKnown(string key)
    {
        lock (_tokens) return _tokens.ContainsKey(key);
    }

    /// <summary>
    /// Only the S256 method is computed and code_challenge_method is never read, so a client that
    /// sends a plain challenge fails here, while PKCE also allows plain.
    /// </summary>
    private static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static void Reply(HttpListenerContext context, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
