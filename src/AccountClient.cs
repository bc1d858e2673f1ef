/*
 * Keeps a launcher sign-in for the account site. A revocable device token is obtained in one of
 * two ways: by posting email and password, or by a browser round trip that returns to a one-shot
 * listener on the loopback address. The token is then stored on disk, encrypted with DPAPI for the
 * current Windows user. Both sign-in paths finish with the same PKCE exchange: a random verifier
 * reaches the token endpoint only after its SHA-256 challenge went out earlier, and the result is
 * written through Save. The shared state is _token, which TicketAsync, RefreshAsync and
 * SignOutAsync send as a Bearer header; a 401 from the ticket or profile call clears it and
 * deletes the stored file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalrato.Launcher;

/// <summary>
/// Launcher-Konto (siehe NETZ.md). Anmeldung bewusst im Browser:
/// Der Launcher prueft Discord nicht, also darf er auch keine Discord-Daten
/// abfragen — nur den eigenen Konto-Dienst. Die Anmeldung laeuft als
/// Authorization-Code mit PKCE ueber eine Einmaladresse auf 127.0.0.1.
/// Das Passwort kennt der Launcher dauerhaft nicht; gespeichert wird nur das
/// widerrufbare Geraetezeichen, abgesichert mit DPAPI.
/// </summary>
public sealed class AccountClient
{
    /// <summary>Festgelegter Dienst; das Build-Merkmal AccountSiteUrl darf auf
    /// eine andere (eigene) Instanz zeigen.</summary>
    public static string DefaultSite { get; } =
        typeof(AccountClient).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "AccountSiteUrl")?.Value is { Length: > 0 } built
            ? built
            : "https://accounts.example";

    /// <summary>
    /// Base address without a trailing slash, so every path appended below starts with its own '/'.
    /// It is also saved next to the token, so Load ignores a file written for another site.
    /// </summary>
    public string Site { get; }
    public string? Name { get; private set; }
    public string? Email { get; private set; }
    public string ResetUrl => Site + "/konto/passwort-vergessen.html";
    /// <summary>
    /// Also true in demo mode, because Demo sets a token.
    /// </summary>
    public bool SignedIn => _token != null;
    public string RegisterUrl => Site + "/konto/registrieren.html";
    public string AccountUrl => Site + "/konto/";

    /// <summary>
    /// Client for the token-bearing calls and for notices. When the 20-second timeout expires, the
    /// call fails with TaskCanceledException, which each caller catches.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _store;
    private string? _token;
    /// <summary>Konto ist angelegt, muss aber zuerst ein eigenes Passwort waehlen.</summary>
    public const string ChangeFirst = "password_change_required";
    /// <summary>
    /// Extra entropy for DPAPI. Save and Load must use the same bytes, or Unprotect fails and Load
    /// drops the stored sign-in.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("zalrato-launcher-konto-v1");

    /// <param name="site">Konto-Website; leer = DefaultSite.</param>
    public AccountClient(string? site = null, string? store = null)
    {
        Site = (site is { Length: > 0 } ? site : DefaultSite).TrimEnd('/');
        _store = store ?? Path.Combine(LauncherConfig.Folder, "konto.dat");
        // Every request made through _http carries this header; SignInAsync adds the same header
        // to its own client.
        _http.DefaultRequestHeaders.Add("X-Zalrato-Request", "1");
        // Loading in the constructor means SignedIn, Name and Email reflect the saved state as
        // soon as the object exists.
        Load();
    }

    private void Load()
    {
        try
        {
            // Without a file the client simply starts signed out.
            if (!File.Exists(_store)) return;
            // Decryption succeeds only for the same Windows user with the same entropy. Any
            // failure here or while parsing lands in the catch below, which resets all three
            // fields.
            var data = ProtectedData.Unprotect(
                File.ReadAllBytes(_store), Entropy, DataProtectionScope.CurrentUser);
            var s = JsonSerializer.Deserialize<Stored>(data);
            // A token saved for a different Site is not used. The file itself stays in place until
            // the next Save.
            if (s == null || s.Site != Site) return;
            _token = s.Token;
            Name = s.Name;
            Email = s.Email;
        }
        catch { _token = null; Name = null; Email = null; }
    }

    private void Save()
    {
        // Saving a signed-out state means deleting the file; a failed delete is ignored.
        if (_token == null)
        {
            try { File.Delete(_store); } catch { }
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_store)!);
        // Email and Name may be null here, but the token never is.
        var data = JsonSerializer.SerializeToUtf8Bytes(new Stored(_token, Name, Site, Email));
        // The encrypted blob replaces any previous file completely.
        var blob = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_store, blob);
    }

    // --- Anmelden

    /// <summary>Anmelden mit E-Mail und Passwort. Liefert null bei Erfolg,
    /// sonst eine Meldung. Setzt das Passwort neu, wenn man eins mitgibt
    /// (newPassword) — noetig, wenn das Konto es verlangt.</summary>
    public async Task<string?> SignInAsync(string email, string password, string? newPassword = null, CancellationToken ct = default)
    {
        // An email made only of spaces counts as empty. The password is checked without trimming.
        if (email.Trim().Length == 0 || password.Length == 0) return "Bitte E-Mail und Passwort eingeben.";
        var baseUri = new Uri(Site);
        if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
            return "Die Konto-Website ist nicht über HTTPS erreichbar – Anmeldung abgelehnt.";

        // A separate client with its own cookie container. The session cookie set by /login is
        // carried to the password, authorize, token and logout calls. Redirects are not followed,
        // so a 3xx reply counts as failure.
        var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true, AllowAutoRedirect = false };
        using var web = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        web.DefaultRequestHeaders.Add("X-Zalrato-Request", "1");
        // Posts JSON and returns the success flag with the parsed body. An empty body is read as
        // "{}", so ErrorCode returns null. Clone keeps the element usable after the document is
        // disposed.
        async Task<(bool ok, JsonElement data)> Post(string path, object body)
        {
            using var resp = await web.PostAsync(Site + path, Json(body), ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(text.Length > 0 ? text : "{}");
            return (resp.IsSuccessStatusCode, doc.RootElement.Clone());
        }

        // Set only after a successful login, so the finally block ends a server session only when
        // one exists.
        bool loggedIn = false;
        try
        {
            var (ok, d) = await Post("/api/konto/login", new { email = email.Trim(), password });
            // A rejected login becomes a user-facing message through ErrorCode and Reason.
            if (!ok) return Reason(ErrorCode(d));
            loggedIn = true;
            // The password change relies on the session cookie from the login and sends the old
            // password as "current".
            if (newPassword != null)
            {
                var (pok, pd) = await Post("/api/konto/password", new { current = password, @new = newPassword });
                if (!pok) return Reason(ErrorCode(pd));
            }

            // Das Geraet wird ueber PKCE festgeschrieben: nur der Launcher kennt
            // den Code-Verifier zum kurz gueltigen Einmalcode.
            var verifier = B64(RandomNumberGenerator.GetBytes(32));
            // The challenge is the base64url SHA-256 of the ASCII verifier. The verifier itself
            // comes from 32 random bytes, which give 43 characters once the single '=' is trimmed.
            var (aok, ad) = await Post("/api/konto/launcher/authorize", new { challenge = B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) });
            if (!aok)
            {
                // This case returns the raw ChangeFirst constant rather than a message, so a
                // caller can compare against it and ask for a new password. Every other refusal
                // becomes text.
                return ErrorCode(ad) == ChangeFirst ? ChangeFirst : Reason(ErrorCode(ad));
            }
            // A reply without "code" throws KeyNotFoundException. That exception is caught below
            // and reported as the site being unreachable.
            var (tok, td) = await Post("/api/konto/launcher/token", new { code = ad.GetProperty("code").GetString(), verifier });
            if (!tok) return Reason(ErrorCode(td));
            // The token property may hold JSON null. In that case Save deletes the file and the
            // method returns the "no token" message.
            _token = td.GetProperty("token").GetString();
            Name = td.TryGetProperty("name", out var n) ? n.GetString() : null;
            // The trimmed input address is stored as Email, not a value from the server.
            Email = email.Trim();
            Save();
            return _token == null ? "Die Website hat kein Zeichen geliefert." : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                     or KeyNotFoundException)
        {
            // The exception text is appended to the message.
            return "Die Konto-Website ist nicht erreichbar: " + e.Message;
        }
        finally
        {
            // Nur diese Anmeldesitzung schließen — nicht jedes Gerät überall abmelden.
            if (loggedIn)
            {
                // Runs with CancellationToken.None so the logout is still sent when ct was
                // cancelled. The response is disposed at once and any error is ignored.
                try
                {
                    (await web.PostAsync(Site + "/api/konto/logout", Json(new { }), CancellationToken.None)).Dispose();
                }
                catch { /* Aufraeumen ist nett, aber kein Grund sich selbst am Verbinden zu hindern. */ }
            }
        }
    }

    /// <summary>
    /// Base64url without padding. Example: bytes FB FF encode as "+/8=", which becomes "-_8".
    /// </summary>
    private static string B64(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Oeffnet eine Adresse im Browser; unter Mono ueber xdg-open (mono/mono#19836).</summary>
    internal static void Browse(string url) =>
        Process.Start(Type.GetType("Mono.Runtime") != null
            ? new ProcessStartInfo("xdg-open", $"\"{url}\"") { UseShellExecute = false }
            : new ProcessStartInfo(url) { UseShellExecute = true });

    // --- Anmelden im Browser
    // Der Launcher oeffnet die Launcher-Anmeldeseite mit einem PKCE-Fingerabdruck
    // und einem kleinen Einmalziel (127.0.0.1:Port). Nach der Eingabe kommt die
    // Fundstelle der Seite als Einmalcode zurueck.
    /// <summary>Ist sie gesetzt, wird die Anmeldeadresse in diese Datei geschrieben,
    /// statt den Browser zu oeffnen.</summary>
    public string? UrlFile { get; set; }

    /// <param name="timeoutSeconds">Zeitlimit fuer das Zurueckkehren.</param>
    public async Task<string?> SignInBrowserAsync(CancellationToken ct = default, int timeoutSeconds = 300)
    {
        // A fresh verifier per attempt. Only its challenge leaves the process before the token
        // exchange.
        var verifier = B64(RandomNumberGenerator.GetBytes(32));
        var challenge = B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 16 random bytes give a 22-character state. The callback is accepted only if it echoes
        // this exact value.
        var state = B64(RandomNumberGenerator.GetBytes(16));
        // Port 0 lets the system pick a free loopback port, which is read back on the next lines
        // and placed in the sign-in address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(4);
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Challenge und Einmalziel nie loggen.
        var open = $"{Site}/konto/launcher.html?challenge={challenge}&port={port}&state={state}";
        // Mit UrlFile wird die Adresse in eine Datei geschrieben; sonst oeffnet sie der Browser.
        if (UrlFile != null)
            await File.WriteAllTextAsync(UrlFile, open, ct);
        else
            Browse(open);

        // Cancels on the caller's token or after timeoutSeconds, which defaults to 300 seconds,
        // i.e. five minutes.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        string? code = null;
        try
        {
            // Keeps accepting connections until one carries a matching state and code. Any other
            // request gets a 404 page, and the loop waits for the next connection.
            while (code == null)
            {
                // WaitAsync lets the timeout abandon a pending accept that has no token of its
                // own.
                using var tcp = await listener.AcceptTcpClientAsync().WaitAsync(timeout.Token);
                tcp.ReceiveTimeout = tcp.SendTimeout = 5000;
                using var s = tcp.GetStream();
                var buf = new byte[4096];
                int n = 0;
                // Reads until the first CRLF arrives or the 4096-byte buffer is full; only the
                // request line is used.
                while (n < buf.Length && !Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n"))
                {
                    int r = await s.ReadAsync(buf.AsMemory(n), timeout.Token);
                    // If the peer closes the connection, reading stops and whatever arrived is
                    // parsed.
                    if (r <= 0) break;
                    n += r;
                }
                // Example: "GET /zalrato?state=abc&code=xyz HTTP/1.1" splits into "GET", the path
                // with its query, and "HTTP/1.1".
                var line = Encoding.ASCII.GetString(buf, 0, n).Split("\r\n")[0].Split(' ');
                bool accepted = false;
                if (line.Length >= 2 && line[0] == "GET" && line[1].StartsWith("/zalrato?"))
                {
                    // The query starts right after the "/zalrato?" prefix; the dictionary lookup
                    // relies on exact key names.
                    var q = line[1]["/zalrato?".Length..].Split('&').Select(p => p.Split('=', 2))
                        .Where(p => p.Length == 2).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                    // The state must equal the generated value exactly, and the code must be
                    // non-empty. Query pairs without '=' are dropped, and only values are
                    // unescaped, not keys.
                    if (q.GetValueOrDefault("state") == state && q.GetValueOrDefault("code") is { Length: > 0 } c)
                    {
                        code = c; // state passt zur laufenden Anmeldung
                        accepted = true;
                    }
                }
                // The page body is UTF-8 because its text contains non-ASCII letters. Its byte
                // length is what goes into Content-Length.
                var body = Encoding.UTF8.GetBytes(accepted
                    ? Page("Launcher angemeldet", "Du kannst dieses Fenster schließen und zum Launcher zurückkehren.")
                    : Page("Nicht zugeordnet", "Diese Adresse gehört zu keiner laufenden Anmeldung. Bitte die Anmeldung im Launcher neu starten."));
                // An unmatched request gets status 404 with the same page style. Connection: close
                // ends each exchange after one response.
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(accepted ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
                await s.WriteAsync(head, timeout.Token);
                await s.WriteAsync(body, timeout.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // If the caller's token is not cancelled, the cancellation came from CancelAfter, so
            // the message reports a timeout instead of an abort.
            return ct.IsCancellationRequested ? "Anmeldung abgebrochen." : "Die Anmeldung wurde im Browser nicht abgeschlossen (Zeit abgelaufen).";
        }
        finally { listener.Stop(); }

        // Den Code-Verifier zum Einmalcode kennt nur der Launcher.
        try
        {
            // The one-time code is exchanged together with the verifier through _http; no cookie
            // session is involved on this path.
            using var resp = await _http.PostAsync(Site + "/api/konto/launcher/token",
                Json(new { code, verifier }), ct);
            // The body is parsed before the status is checked, so an error reply can still supply
            // its "error" code.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (!resp.IsSuccessStatusCode) return Reason(doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() : null);
            _token = doc.RootElement.GetProperty("token").GetString();
            // Name is taken from the reply, or reset to null if the reply has none.
            Name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null;
            Save();
            return _token == null ? "Die Website hat kein Zeichen geliefert." : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return "Die Website ist nicht erreichbar: " + e.Message;
        }
    }

    /// <summary>
    /// Einmaliges Beitrittszeichen zum Dedizierten. Liefert (ticket, null) oder (null, Meldung).
    /// Das Token bleibt auf dem Rechner — nur das kurzlebige Zeichen geht an den Server.
    /// </summary>
    public async Task<(string? ticket, string? error)> TicketAsync(CancellationToken ct = default)
    {
        // Without a token the result is (null, null): no ticket and no message.
        if (_token == null) return (null, null);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Site + "/api/konto/ticket");
            req.Content = Json(new { });
            // The stored device token goes out only in this header; the response carries the
            // short-lived ticket.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var resp = await _http.SendAsync(req, ct);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (resp.IsSuccessStatusCode)
                return (doc.RootElement.GetProperty("ticket").GetString(), null);
            var code = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
            // A 401 drops the sign-in locally and deletes the file, then returns a fixed message.
            // Other refusals go through Reason.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                _token = null; Name = null; Email = null; Save();
                return (null, "Die Anmeldung ist abgelaufen oder wurde widerrufen – bitte neu anmelden.");
            }
            return (null, Reason(code));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network, timeout and parse failures all map to this one message.
            return (null, "Die Konto-Website ist nicht erreichbar – ohne Beitrittszeichen lässt der Server niemanden herein.");
        }
    }

    /// <summary>Namen, Rolle und Discord-Stand neu holen; ist die Anmeldung
    /// widerrufen, verschwindet sie auch aus dem Launcher.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Skipped when signed out and in demo mode, so demo values are never overwritten.
        if (_token == null || _demo) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Site + "/api/konto/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var resp = await _http.SendAsync(req, ct);
            // Same handling as in TicketAsync: a revoked token clears the local sign-in and the
            // file.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                _token = null; Name = null; Email = null; Save();
                return;
            }
            // Other failures keep the values that are already there.
            if (!resp.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var r = doc.RootElement;
            // Save runs only when the name really changed, so an unchanged reply does not rewrite
            // the file.
            if (r.TryGetProperty("name", out var n) && n.GetString() is { } name && name != Name)
            {
                Name = name;
                Save();
            }
            // Role is kept only in memory; Stored has no field for it. A reply without "role"
            // resets it to null.
            Role = r.TryGetProperty("role", out var ro) ? ro.GetString() : null;
            // Discord-Stand und der aktuelle Einladungslink, der bei jedem
            // Start neu geholt wird.
            if (r.TryGetProperty("discord", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                // Only a JSON true counts. A string such as "true", or a missing field, gives
                // false.
                DiscordLinked = d.TryGetProperty("linked", out var li) && li.ValueKind == JsonValueKind.True;
                DiscordVerified = d.TryGetProperty("verified", out var ve) && ve.ValueKind == JsonValueKind.True;
                DiscordName = d.TryGetProperty("name", out var dn) && dn.ValueKind == JsonValueKind.String ? dn.GetString() : null;
            }
            // The invite replaces the built-in link only when the reply holds a non-empty string.
            if (r.TryGetProperty("discordInvite", out var inv) && inv.GetString() is { Length: > 0 } link)
                DiscordInvite = link;
            // Reached only after the whole reply was read; on an exception DiscordChecked keeps
            // its previous value.
            DiscordChecked = true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { }
    }

    public string? Role { get; private set; }
    /// <summary>
    /// An exact, case-sensitive comparison against "admin".
    /// </summary>
    public bool IsAdmin => Role == "admin";

    /// <summary>Vom Konto-Dienst nachfragen, ob Discord verknüpft und bestätigt ist —
    /// so lange der Launcher die Discord-Prüfung nicht selbst macht.</summary>
    public bool DiscordChecked { get; private set; }
    public bool DiscordLinked { get; private set; }
    public bool DiscordVerified { get; private set; }
    public string? DiscordName { get; private set; }

    /// <summary>Einladungslink zum Verband, der am Server gerade gilt. Wird bei
    /// jedem Start vom Konto-Dienst geholt; der eingebaute Link ist nur ein
    /// handliches Sicherheitsnetz.</summary>
    public string DiscordInvite { get; private set; } = "https://discord.gg/INVITE_CODE";
    public string DiscordLinkUrl => Site + "/konto/discord.html";

    /// <summary>Vorschau ohne Anmeldung; danach holt RefreshAsync nichts mehr
    /// vom Konto-Dienst.</summary>
    internal void Demo(string state)
    {
        // Sets _demo so RefreshAsync returns early. Nothing is saved, so the demo never reaches
        // the token file.
        _demo = true;
        // Any non-null token makes SignedIn true.
        _token = "demo";
        Email = "spieler@beispiel.de";
        Name = "Beispiel";
        DiscordChecked = true;
        // Example: "verified" sets both flags, "linked" only DiscordLinked, and any other value
        // neither.
        DiscordLinked = state is "linked" or "verified";
        DiscordVerified = state == "verified";
        DiscordName = DiscordLinked ? "beispiel" : null;
    }
    private bool _demo;

    /// <summary>Veroeffentlichte Mitteilungen aus dem Konto-Dienst. Bei Fehlern
    /// liefert NoticesAsync null; die Anzeige ist Sache des Aufrufers.</summary>
    public record Notice(long Id, string Title,
        string Text, bool Pinned, long Updated);

    /// <summary>
    /// Works without a sign-in; no Authorization header is sent.
    /// </summary>
    public async Task<List<Notice>?> NoticesAsync(CancellationToken ct = default)
    {
        try
        {
            // Any non-success status returns null rather than an empty list.
            using var resp = await _http.GetAsync(Site + "/api/konto/posts", ct);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var list = new List<Notice>();
            // Every element needs "id", "title" and "html". One missing property, or a root that
            // is not an array, makes the whole call return null through the catch.
            foreach (var e in doc.RootElement.EnumerateArray())
                list.Add(new Notice(e.GetProperty("id").GetInt64(),
                    e.GetProperty("title").GetString() ?? "",
                    PlainText(e.GetProperty("html").GetString() ?? ""),
                    e.TryGetProperty("pinned", out var p) && p.ValueKind == JsonValueKind.True,
                    e.TryGetProperty("updated", out var u) ? u.GetInt64() : 0));
            // Wichtiges zuerst, sonst das Neue zuerst.
            return list.OrderByDescending(n => n.Pinned).ThenByDescending(n => n.Updated).ToList();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                      or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    /// <summary>Aus dem gespeicherten HTML wird reiner Text — Umbrueche bleiben,
    /// mehrere Leerzeilen werden zu einer.</summary>
    internal static string PlainText(string html)
    {
        // Example: "<p>A</p><ul><li>B</li></ul>" becomes "<p>A\n<ul><li>B\n</ul>" here, then
        // "<p>A\n<ul>• B\n</ul>", then "A\n• B\n", and finally "A\n• B".
        var t = Regex.Replace(html, @"<\s*(br|/p|/h[2-4]|/li|/blockquote|/div)\s*/?>", "\n",
            RegexOptions.IgnoreCase);
        // Opening li tags with attributes are matched too, and each becomes a bullet.
        t = Regex.Replace(t, @"<\s*li[^>]*>", "• ", RegexOptions.IgnoreCase);
        // Strips every remaining tag before entities are decoded, so an encoded "&lt;b&gt;"
        // survives as visible text.
        t = Regex.Replace(t, "<[^>]+>", "");
        t = WebUtility.HtmlDecode(t);
        // Runs of line breaks, including lines holding only spaces, shrink to one break; Trim
        // removes outer whitespace.
        return Regex.Replace(t, @"\n\s*\n+", "\n").Trim();
    }

    // --- Abmelden

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // The server logout is attempted only when a token exists. Local state is cleared
        // afterwards whatever the response status, and also after a network error or timeout.
        if (_token != null)
        {
            try
            {
                // Nur dieser Rechner — nicht alle Geräte des Kontos.
                using var req = new HttpRequestMessage(HttpMethod.Post, Site + "/api/konto/logout");
                req.Content = Json(new { });
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using var resp = await _http.SendAsync(req, ct);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        _token = null;
        Name = null;
        Email = null;
        Save();
    }

    /// <summary>
    /// Serializes an anonymous object as a UTF-8 JSON body; an empty object yields "{}".
    /// </summary>
    private static StringContent Json(object o) => new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

    /// <summary>
    /// Returns null when the element is not an object or has no "error" property.
    /// </summary>
    internal static string? ErrorCode(JsonElement e)
    {
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty("error", out var p) ? p.GetString() : null;
    }

    /// <summary>
    /// Maps known error codes to messages. An unknown code is shown in parentheses, e.g. "foo"
    /// gives "…abgelehnt (foo).", while null or empty gives the generic text.
    /// </summary>
    private static string Reason(string? code) => code switch
    {
        "bad_code" => "Der Einmalcode war ungültig oder abgelaufen – bitte die Anmeldung neu starten.",
        "bad_credentials" => "E-Mail oder Passwort stimmen nicht.",
        ChangeFirst => "Bitte zuerst ein eigenes Passwort festlegen.",
        "password_too_short" => "Das neue Passwort ist zu kurz (mindestens 10 Zeichen).",
        "password_too_long" => "Das neue Passwort ist zu lang.",
        "password_unchanged" => "Das neue Passwort muss sich vom bisherigen unterscheiden.",
        "password_like_identity" => "Das Passwort darf nicht der E-Mail-Adresse oder dem Namen gleichen.",
        "account_disabled" => "Dieses Konto ist gesperrt.",
        "email_unconfirmed" => "Die E-Mail-Adresse des Kontos ist noch nicht bestätigt.",
        "discord_required" => "Zum Spielen muss dein Konto mit Discord verknüpft sein – auf der Website im Kontobereich unter „Discord“.",
        "too_many_attempts" => "Zu viele Versuche – bitte später noch einmal.",
        "unavailable" => "Der Kontodienst stellt gerade keine Beitrittszeichen aus.",
        "no_session" => "Die Anmeldung ist abgelaufen.",
        _ => string.IsNullOrEmpty(code) ? "Der Kontodienst hat die Anfrage abgelehnt." : "Der Kontodienst hat die Anfrage abgelehnt (" + code + ").",
    };

    /// <summary>Ruhige Rueckkehrseite im Stil des Hauptmenues.</summary>
    private static string Page(string title, string text) =>
        "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Solvono RP</title><style>body{margin:0;min-height:100vh;display:grid;place-items:center;background:#080a0e;color:#f7f8fb;font-family:Segoe UI,Arial,sans-serif}main{max-width:460px;padding:34px;border:1px solid rgba(255,255,255,.1);border-top:2px solid #ff7a00;border-radius:16px;background:#151922}h1{margin:0 0 10px;font-size:1.5rem}p{margin:0;color:#cfd5de;line-height:1.5}small{display:block;margin-bottom:12px;color:#ff7a00;font:800 .72rem Consolas,monospace;letter-spacing:.16em}</style></head><body>" +
        "<main><small>SOLVONO RP · LAUNCHER</small><h1>" + title + "</h1><p>" + text + "</p></main></body></html>";

    /// <summary>
    /// The saved shape: Load compares Site with the current one, and Email has a default, so it may
    /// be absent from the stored JSON.
    /// </summary>
    private sealed record Stored(string Token, string? Name, string Site, string? Email = null);
}
