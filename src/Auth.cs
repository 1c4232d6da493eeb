using System.Diagnostics;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;

namespace GarleTec;

/// Sign-in using the operating system's own secure broker (Windows Web Account Manager):
/// the same account sign-in the computer already knows, which is what makes single sign-on through
/// Entra (Conditional Access) work where the embedded browser cannot.
public class Auth
{
    /// <summary>
    /// Every token request goes through the Windows broker set up below, with this window as the
    /// parent of any sign-in dialog it shows.
    /// </summary>
    readonly IPublicClientApplication app;
    readonly string[] scopes;

    public Auth(string tenantId, string clientId, IntPtr hwnd)
    {
        app = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority($"https://login.microsoftonline.com/{tenantId}", true)
            .WithDefaultRedirectUri()
            .WithParentActivityOrWindow(() => hwnd)
            .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows) { Title = "GarleTec" })
            .WithLogging((level, message, pii) =>
            {
                // Only warnings and errors are traced. The false argument keeps personal data out
                // of MSAL's messages.
                if (level == LogLevel.Error || level == LogLevel.Warning) App.Trace($"MSAL {level} {message}");
            }, LogLevel.Info, false)
            .Build();
        // The /.default scope asks for whatever permissions are configured for the API registered
        // under this client id, so the token is for the app's own backend.
        scopes = new[] { $"{clientId}/.default" };

        // Keep sign-in between runs. Without this the cache is memory-only and everyone is asked to sign in every launch.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarleTec");
            Directory.CreateDirectory(dir);
            var properties = new StorageCreationPropertiesBuilder("msal.cache", dir).Build();
            // This waits synchronously because a constructor cannot await. On failure the catch
            // leaves a memory-only cache, and sign-in still works for this run.
            var cache = MsalCacheHelper.CreateAsync(properties).GetAwaiter().GetResult();
            cache.RegisterCache(app.UserTokenCache);
            App.Trace("token cache: persisted");
        }
        catch (Exception e) { App.Trace($"token cache: not persisted {e.Message}"); }
    }

    /// <summary>
    /// Silent only, never shows UI. The caller gets SignInNeeded when nothing is cached or MSAL
    /// wants interaction, and must then call SignIn.
    /// </summary>
    public async Task<string> Token()
    {
        // Only the first cached account is tried.
        var account = (await app.GetAccountsAsync()).FirstOrDefault();
        if (account == null) throw new SignInNeeded();
        try { return (await app.AcquireTokenSilent(scopes, account).ExecuteAsync()).AccessToken; }
        catch (MsalUiRequiredException) { throw new SignInNeeded(); }
    }

    /// Is there a signed-in account at all? Bounded, because in some environments the Windows account
    /// lookup never answers; then this reports false after the wait instead of holding up start-up.
    public async Task<bool> HasAccount()
    {
        App.Trace("HasAccount start");
        // Task.Run keeps even a lookup that blocks before its first await off the caller's thread.
        var lookup = Task.Run(async () => (await app.GetAccountsAsync()).Any());
        // After 15000 ms the lookup is abandoned, not cancelled. It keeps running and its result
        // is ignored.
        if (await Task.WhenAny(lookup, Task.Delay(15000)) != lookup)
        {
            App.Trace("HasAccount timed out");
            return false;
        }
        App.Trace($"HasAccount = {lookup.Result}");
        return lookup.Result;
    }

    static string StampFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarleTec", "signedin.txt");

    /// When the person last signed in, or null if that is not known.
    public static DateTime? LastSignIn()
    {
        // The "o" format written by Stamp, read back with RoundtripKind, comes back as a UTC time.
        // A missing or unreadable file gives null.
        try { return DateTime.Parse(File.ReadAllText(StampFile), null, System.Globalization.DateTimeStyles.RoundtripKind); }
        catch { return null; }
    }
    static void Stamp()
    {
        // Best effort: a failed write only loses the last sign-in time.
        try { File.WriteAllText(StampFile, DateTime.UtcNow.ToString("o")); } catch { }
    }

    /// Sign in with the organisation's own Entra account.
    /// fresh: the company asked to be signed in again. Ask for the account even if Windows already knows one,
    /// and accept whoever is chosen without the silent attempt first, which could hand back the same person again.
    public async Task<string> SignIn(bool fresh = false)
    {
        if (fresh)
        {
            App.Trace("SignIn fresh (company asks to sign in again)");
            var fromNewAccount = (await app.AcquireTokenInteractive(scopes).WithPrompt(Microsoft.Identity.Client.Prompt.SelectAccount).ExecuteAsync()).AccessToken;
            Stamp();
            App.Trace("SignIn fresh ok");
            return fromNewAccount;
        }
        App.Trace("SignIn silent");
        // Try the account already signed in on this computer first. Bounded, because the Windows account
        // service behind it sometimes never answers in this environment and should not hold anything up.
        try
        {
            // OperatingSystemAccount asks the broker for the account Windows is signed in with, so
            // nothing needs to be cached yet.
            var silent = Task.Run(async () => (await app.AcquireTokenSilent(scopes, PublicClientApplication.OperatingSystemAccount).ExecuteAsync()).AccessToken);
            // A faulted or cancelled attempt, not just a timeout, falls through to the account
            // picker.
            if (await Task.WhenAny(silent, Task.Delay(15000)) == silent && silent.Status == TaskStatus.RanToCompletion)
            {
                App.Trace("SignIn silent ok");
                Stamp();
                return silent.Result;
            }
            // Exception is an AggregateException, so the MSAL message is on InnerException.
            App.Trace("SignIn silent: " + (silent.IsCompleted ? silent.Exception?.InnerException?.Message : "timed out"));
        }
        catch (Exception e) { App.Trace($"SignIn silent error {e.Message}"); }
        App.Trace("SignIn interactive");
        // SelectAccount shows the picker even when only one account is known.
        var fromPicker = (await app.AcquireTokenInteractive(scopes).WithPrompt(Microsoft.Identity.Client.Prompt.SelectAccount).ExecuteAsync()).AccessToken;
        Stamp();
        App.Trace("SignIn interactive ok");
        return fromPicker;
    }

    /// <summary>
    /// With allowPrompt false, MsalUiRequiredException reaches the caller instead of opening a
    /// dialog.
    /// </summary>
    public async Task<string> SpeechToken(string scope, bool allowPrompt)
    {
        var sc = new[] { scope };
        // Use the cached account, or else the account Windows is signed in with.
        var account = (await app.GetAccountsAsync()).FirstOrDefault() ?? PublicClientApplication.OperatingSystemAccount;
        try { return (await app.AcquireTokenSilent(sc, account).ExecuteAsync()).AccessToken; }
        catch (MsalUiRequiredException) when (allowPrompt)
        {
            return (await app.AcquireTokenInteractive(sc).WithAccount(account).ExecuteAsync()).AccessToken;
        }
    }

    public async Task SignOut()
    {
        // Every cached account is removed, and deleting the stamp makes LastSignIn return null.
        foreach (var a in await app.GetAccountsAsync()) await app.RemoveAsync(a);
        try { File.Delete(StampFile); } catch { }
    }


}
