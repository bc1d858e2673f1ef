/*
 * Tests AccountClient against a StubServer that serves an empty folder. Clients in one test share
 * one site URL and one token file, so a second client picks up what the first stored. The tests
 * cover password sign-in with a forced first password change and the browser sign-in, where the
 * test itself plays the browser. They also cover the calls that need a signed-in account, and
 * sign-out, after which another client on the same store finds its token revoked.
 */
using System.Net;
using Xunit;

namespace Zalrato.Launcher.Tests;

/// <summary>The account jobs against the account service stand-in.</summary>
public sealed class AccountTests : TestBase
{
    readonly string _site;
    readonly string _store;

    public AccountTests()
    {
        // Trimming the trailing slash lets the tests append paths such as "/konto/launcher.html"
        // without a double slash.
        _site = Serve(NewDir()).Url.TrimEnd('/');
        // The token file lives in a new temp folder, so every test starts signed out; a client
        // given _store + "2" uses a separate store.
        _store = Path.Combine(NewDir(), "konto.dat");
    }

    AccountClient NewClient() => new(_site, _store);

    [Fact]
    public async Task Sign_in_with_password_with_initial_password_change_and_refusals()
    {
        var account = NewClient();
        Assert.Equal("E-Mail oder Passwort stimmen nicht.", await account.SignInAsync("spieler@example.org", "falsch"));
        Assert.False(account.SignedIn);

        // Without a new password, the first sign-in of this account returns the ChangeFirst marker
        // instead of signing in. The same call with a third argument submits a new password, and
        // one under 10 characters is refused.
        Assert.Equal(AccountClient.ChangeFirst, await account.SignInAsync("initial@example.org", "initial-1234"));
        Assert.Equal("Das neue Passwort ist zu kurz (mindestens 10 Zeichen).",
            await account.SignInAsync("initial@example.org", "initial-1234", "kurz"));
        Assert.Null(await account.SignInAsync("initial@example.org", "initial-1234", "mein-eigenes-passwort"));
        Assert.Equal("Lina Hart", account.Name);

        // The stored, protected token signs in the next start.
        var next = NewClient();
        // A fresh client on the same store already counts as signed in, so SignedIn is true here
        // without any sign-in call.
        Assert.True(next.SignedIn);
        Assert.Equal("initial@example.org", next.Email);
        // A client with a different store proves the changed password now works for a plain
        // sign-in.
        Assert.Null(await new AccountClient(_site, _store + "2").SignInAsync("initial@example.org", "mein-eigenes-passwort"));
    }

    [Fact]
    public async Task Sign_in_in_the_browser_through_the_page()
    {
        var account = NewClient();
        account.UrlFile = Path.Combine(NewDir(), "url.txt");
        // Not awaited yet: the sign-in waits for its callback while the test reads the address
        // written to UrlFile.
        var run = account.SignInBrowserAsync(timeoutSeconds: 30);
        var url = new Uri(await WrittenUrl(account.UrlFile));
        // Splits the query into name/value pairs so the form post can send back every parameter of
        // the address together with the credentials.
        var query = url.Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));

        // Redirects are switched off so the test can assert the 302 and follow its Location header
        // itself.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Assert.Contains("<form", await browser.GetStringAsync(url));
        var form = new FormUrlEncodedContent(new Dictionary<string, string>(query)
        {
            ["email"] = "spieler@example.org", ["password"] = "spieler-passwort",
        });
        using var sent = await browser.PostAsync(_site + "/konto/launcher.html", form);
        Assert.Equal(HttpStatusCode.Redirect, sent.StatusCode);
        Assert.Contains("Launcher angemeldet", await browser.GetStringAsync(sent.Headers.Location));

        // The pending sign-in finishes with a null error only after the redirect target has been
        // fetched.
        Assert.Null(await run);
        Assert.True(account.SignedIn);
        Assert.Equal("Mara Voss", account.Name);
    }

    [Fact]
    public async Task Ticket_Discord_state_notices_and_sign_out()
    {
        var account = NewClient();
        Assert.Null(await account.SignInAsync("spieler@example.org", "spieler-passwort"));
        var (ticket, error) = await account.TicketAsync();
        Assert.NotNull(ticket);
        Assert.Null(error);

        await account.RefreshAsync();
        Assert.True(account.DiscordChecked && account.DiscordLinked && account.DiscordVerified);
        Assert.Equal("mara", account.DiscordName);
        Assert.Equal("https://discord.gg/shiftline-stub", account.DiscordInvite);

        var notices = (await account.NoticesAsync())!;
        Assert.Equal(["Regelwerk", "Neue Fahrzeuge", "Wartung am Freitag"], notices.Select(n => n.Title));
        Assert.Equal("Bitte lest das Regelwerk.\n• Kein Metagaming", notices[0].Text);

        // Created before sign-out so it has already loaded the token that sign-out then revokes.
        var sameDevice = NewClient();
        await account.SignOutAsync();
        Assert.False(account.SignedIn);
        // After its own sign-out the client gets both parts null. sameDevice still holds the
        // revoked token, so it gets an error instead and is signed out.
        Assert.Equal((null, null), await account.TicketAsync());
        Assert.Equal((null, "Die Anmeldung ist abgelaufen oder wurde widerrufen – bitte neu anmelden."), await sameDevice.TicketAsync());
        Assert.False(sameDevice.SignedIn);

        var unlinked = new AccountClient(_site, _store + "2");
        Assert.Null(await unlinked.SignInAsync("neu@example.org", "neu-passwort"));
        // A valid sign-in to an account without a Discord link gets an error instead of a ticket.
        Assert.StartsWith("Zum Spielen muss dein Konto mit Discord verknüpft sein", (await unlinked.TicketAsync()).error);
    }
}
