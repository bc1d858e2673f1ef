// Stand-in for the maker's account service (a sign-in service): every call AccountClient makes,
// accounts and notices from one JSON file (stubs/accounts.json), sessions and tokens in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Zalrato.Stubs;

public sealed class AccountService
{
    public sealed record Discord(bool Linked, bool Verified, string? Name);
    public sealed class Account
    {
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public string Name { get; set; } = "";
        public string Role { get; set; } = "player";
        public bool MustChangePassword { get; set; }
        public Discord Discord { get; set; } = new(false, false, null);
    }
    public sealed record Post(long Id, string Title, string Html, bool Pinned, long Updated);
    sealed record Data(List<Account> Accounts, List<Post> Posts, string DiscordInvite);
    sealed record Code(Account Account, string Challenge, DateTime Expires);

    readonly Data _data;
    readonly Dictionary<string, Account> _sessions = [], _tokens = [];
    readonly Dictionary<string, Code> _codes = [];
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public AccountService(string file) =>
        _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(file), Web)!;

    public async Task Handle(HttpListenerContext ctx, string path)
    {
        var req = ctx.Request;
        JsonNode? body = null;
        string text = await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync();
        if (req.ContentType?.StartsWith("application/json") == true && text.Length > 0) body = JsonNode.Parse(text);
        string? In(string key) => body?[key]?.GetValue<string>();
        int status; object? answer;
        lock (_sessions)
            (status, answer) = (req.HttpMethod, path) switch
            {
                ("POST", "/api/konto/login") => Login(ctx, In("email"), In("password")),
                ("POST", "/api/konto/password") => ChangePassword(Session(req), In("current"), In("new")),
                ("POST", "/api/konto/launcher/authorize") => Authorize(Session(req), In("challenge")),
                ("POST", "/api/konto/launcher/token") => Token(In("code"), In("verifier")),
                ("POST", "/api/konto/logout") => Logout(req),
                ("POST", "/api/konto/ticket") => Ticket(Bearer(req)),
                ("GET", "/api/konto/me") => Me(Bearer(req)),
                ("GET", "/api/konto/posts") => (200, _data.Posts),
                ("GET", "/konto/launcher.html") => Page(req.QueryString, null),
                ("POST", "/konto/launcher.html") => BrowserLogin(ctx, HttpUtility.ParseQueryString(text)),
                _ => (404, new { error = "not_found" }),
            };
        ctx.Response.StatusCode = status;
        if (answer == null) return;
        byte[] bytes = answer is string html ? Encoding.UTF8.GetBytes(html) : JsonSerializer.SerializeToUtf8Bytes(answer, Web);
        ctx.Response.ContentType = answer is string ? "text/html; charset=utf-8" : "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    static (int, object) Error(int status, string code) => (status, new { error = code });
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string NewSecret()
    {
        var b = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return B64Url(b);
    }

    Account? Find(string? email, string? password) =>
        _data.Accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase) && a.Password == password);

    Account? Session(HttpListenerRequest req) =>
        req.Cookies["sid"]?.Value is { } sid ? _sessions.GetValueOrDefault(sid) : null;

    Account? Bearer(HttpListenerRequest req) =>
        req.Headers["Authorization"] is { } h && h.StartsWith("Bearer ") ? _tokens.GetValueOrDefault(h.Substring(7)) : null;

    (int, object?) Login(HttpListenerContext ctx, string? email, string? password)
    {
        if (Find(email, password) is not { } a) return Error(401, "bad_credentials");
        string sid = NewSecret();
        _sessions[sid] = a;
        ctx.Response.AppendHeader("Set-Cookie", $"sid={sid}; Path=/; HttpOnly");
        return (200, new { ok = true });
    }

    static (int, object?) ChangePassword(Account? a, string? current, string? @new)
    {
        if (a == null) return Error(401, "no_session");
        if (current != a.Password) return Error(400, "bad_credentials");
        if (@new == null || @new.Length < 10) return Error(400, "password_too_short");
        if (@new == current) return Error(400, "password_unchanged");
        if (string.Equals(@new, a.Email, StringComparison.OrdinalIgnoreCase) || string.Equals(@new, a.Name, StringComparison.OrdinalIgnoreCase))
            return Error(400, "password_like_identity");
        a.Password = @new;
        a.MustChangePassword = false;
        return (200, new { ok = true });
    }

    /// <summary>A short-lived single-use code, bound to the PKCE challenge.</summary>
    (int, object?) Authorize(Account? a, string? challenge)
    {
        if (a == null) return Error(401, "no_session");
        if (a.MustChangePassword) return Error(403, Zalrato.Launcher.AccountClient.ChangeFirst);
        string code = NewSecret();
        _codes[code] = new Code(a, challenge ?? "", DateTime.UtcNow.AddMinutes(2));
        return (200, new { code });
    }

    (int, object?) Token(string? code, string? verifier)
    {
        if (code == null || !_codes.TryGetValue(code, out var c)) return Error(400, "bad_code");
        _codes.Remove(code);
        using var sha = SHA256.Create();
        string expected = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier ?? "")));
        if (c.Expires < DateTime.UtcNow || expected != c.Challenge) return Error(400, "bad_code");
        string token = NewSecret();
        _tokens[token] = c.Account;
        return (200, new { token, name = c.Account.Name });
    }

    (int, object?) Logout(HttpListenerRequest req)
    {
        if (req.Headers["Authorization"] is { } h && h.StartsWith("Bearer ")) _tokens.Remove(h.Substring(7));
        else if (req.Cookies["sid"]?.Value is { } sid) _sessions.Remove(sid);
        return (200, new { ok = true });
    }

    static (int, object?) Ticket(Account? a) =>
        a == null ? Error(401, "no_session")
        : a.Role != "admin" && !a.Discord.Verified ? Error(403, "discord_required")
        : (200, new { ticket = NewSecret() });

    (int, object?) Me(Account? a) =>
        a == null ? Error(401, "no_session")
        : (200, new { name = a.Name, role = a.Role, discord = a.Discord, discordInvite = _data.DiscordInvite });

    /// <summary>The browser page: e-mail and password, then on to the launcher's loopback callback.</summary>
    static (int, object?) Page(System.Collections.Specialized.NameValueCollection q, string? error)
    {
        string Hidden(string k) => $"<input type=\"hidden\" name=\"{k}\" value=\"{WebUtility.HtmlEncode(q[k])}\">";
        return (error == null ? 200 : 400, "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Launcher anmelden</title></head><body>"
            + "<h1>Launcher anmelden</h1>" + (error != null ? $"<p class=\"error\">{error}</p>" : "")
            + "<form method=\"post\" action=\"/konto/launcher.html\">" + Hidden("challenge") + Hidden("port") + Hidden("state")
            + "<label>E-Mail <input name=\"email\" type=\"email\"></label> <label>Passwort <input name=\"password\" type=\"password\"></label>"
            + "<button type=\"submit\">Anmelden</button></form></body></html>");
    }

    (int, object?) BrowserLogin(HttpListenerContext ctx, System.Collections.Specialized.NameValueCollection form)
    {
        if (!int.TryParse(form["port"], out int port)) return Page(form, "Ungültige Anfrage.");
        if (Find(form["email"], form["password"]) is not { } a) return Page(form, "E-Mail oder Passwort stimmen nicht.");
        if (a.MustChangePassword) return Page(form, "Bitte zuerst ein eigenes Passwort festlegen.");
        string code = NewSecret();
        _codes[code] = new Code(a, form["challenge"] ?? "", DateTime.UtcNow.AddMinutes(2));
        ctx.Response.RedirectLocation = $"http://127.0.0.1:{port}/zalrato?state={Uri.EscapeDataString(form["state"] ?? "")}&code={code}";
        return (302, null);
    }
}
