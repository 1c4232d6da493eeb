/*
 * Round-trips chats and settings through Store on real files, with the data folder redirected to a
 * temporary directory so the saved files can be inspected. Store recomputes its folder on every
 * call, which is why setting the variable in the constructor takes effect.
 */
using Xunit;

namespace GarleTec.Tests;

/// <summary>
/// Each test points LocalApplicationData (XDG_DATA_HOME here) at a folder of its own; the tests of
/// this class run one at a time, and no other class uses the store.
/// </summary>
public class StoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh GUID-named folder.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "garletec-" + Guid.NewGuid().ToString("N"));

    public StoreTests()
    {
        // GetFolderPath gives "" for a folder that does not exist.
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    /// <summary>
    /// Recursive delete; a failure only leaves the temporary folder behind.
    /// </summary>
    public void Dispose() { try { Directory.Delete(home, true); } catch { } }

    /// <summary>
    /// Each call gets a new id from Conversation's initialiser, so two chats with the same title
    /// still get separate files.
    /// </summary>
    static Conversation Chat(string title, bool pinned = false) => new()
    {
        title = title, pinned = pinned,
        messages = { new Msg("user", title + "?"), new Msg("assistant", "About " + title) },
        view = { new ViewItem { role = "user", text = title + "?" }, new ViewItem { role = "bot", text = "About " + title, @ref = "r", fb = 1 } },
    };

    [Fact]
    public void Chats_come_back_in_order_for_that_user_only()
    {
        var ada = new List<Conversation> { Chat("sales"), Chat("hiring", pinned: true), Chat("budget") };
        Store.Save("ada@example.com", ada);
        // Each upn hashes to its own list file, so saving bo's chats leaves ada's list untouched,
        // and a user who was never saved gives an empty list.
        Store.Save("bo@example.com", new() { Chat("travel") });

        var back = Store.Load("ada@example.com");
        Assert.Equal(new[] { "sales", "hiring", "budget" }, back.Select(c => c.title));
        Assert.Equal(ada.Select(c => c.id), back.Select(c => c.id));
        Assert.True(back[1].pinned);
        Assert.Equal(new[] { "user", "assistant" }, back[0].messages.Select(m => m.role));
        Assert.Equal(("About sales", "r", 1), (back[0].view[1].text, back[0].view[1].@ref, back[0].view[1].fb));
        Assert.Equal(new[] { "travel" }, Store.Load("bo@example.com").Select(c => c.title));
        Assert.Empty(Store.Load("cy@example.com"));
    }

    [Fact]
    public void A_deleted_chat_leaves_nothing()
    {
        var chats = new List<Conversation> { Chat("sales"), Chat("hiring") };
        Store.Save("ada@example.com", chats);

        // Both steps are needed: deleting the chat file and then saving the shorter list. After
        // them, the scan of every file under home finds no text of the removed chat, since the
        // list file holds only ids.
        Store.DeleteFiles(chats[0]);
        chats.RemoveAt(0);
        Store.Save("ada@example.com", chats);

        Assert.Equal(new[] { "hiring" }, Store.Load("ada@example.com").Select(c => c.title));
        Assert.DoesNotContain(Directory.GetFiles(home, "*", SearchOption.AllDirectories),
            f => File.ReadAllText(f).Contains("About sales"));
    }

    [Fact]
    public void Settings_come_back_and_default_when_missing()
    {
        // With no prefs file yet, the read fails and LoadPrefs returns a new Prefs with its
        // initialiser defaults.
        var d = Store.LoadPrefs();
        Assert.Equal(("", false, 480.0, true, true, "", ""), (d.theme, d.sideHidden, d.docWidth, d.sounds, d.readAloud, d.voice, d.language));
        Assert.Empty(d.offSystems);

        Store.SavePrefs(new Prefs { theme = "dark", sideHidden = true, docWidth = 640, sounds = false, readAloud = false, voice = "male", language = "fr-CA", offSystems = { "hr" } });
        var p = Store.LoadPrefs();
        Assert.Equal(("dark", true, 640.0, false, false, "male", "fr-CA"), (p.theme, p.sideHidden, p.docWidth, p.sounds, p.readAloud, p.voice, p.language));
        Assert.Equal(new[] { "hr" }, p.offSystems);
    }
}
