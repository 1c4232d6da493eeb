using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarleTec;

/// <summary>
/// What the app keeps between runs, under LocalAppData\GarleTec: the service address, the
/// settings, and each signed-in user's chats. Best effort, as App.Log is: a failed read gives the
/// empty result and a failed write never throws into the window.
/// </summary>
public static class Store
{
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarleTec");
    static string ChatDir => Path.Combine(Dir, "chats");
    static string ServerFile => Path.Combine(Dir, "server.txt");
    static string PrefsFile => Path.Combine(Dir, "prefs.json");

    /// <summary>The service address; "" until one is set.</summary>
    public static string Server
    {
        get { try { return File.ReadAllText(ServerFile).Trim(); } catch { return ""; } }
        set => Write(ServerFile, value);
    }

    public static Prefs LoadPrefs() => Read<Prefs>(PrefsFile) ?? new Prefs();

    public static void SavePrefs(Prefs p) => Write(PrefsFile, JsonSerializer.Serialize(p));

    /// <summary>
    /// One user's chats in the order they were saved. Each user's list of ids is kept in a file
    /// of its own, named from the upn; a chat whose file is missing or unreadable is left out.
    /// </summary>
    public static List<Conversation> Load(string upn) =>
        (Read<List<string>>(ListFile(upn)) ?? new()).Select(id => Read<Conversation>(ChatFile(id)))
            .OfType<Conversation>().ToList();

    public static void Save(string upn, List<Conversation> convs)
    {
        foreach (var c in convs) Write(ChatFile(c.id), JsonSerializer.Serialize(c));
        Write(ListFile(upn), JsonSerializer.Serialize(convs.Select(c => c.id)));
    }

    /// <summary>Deletes the file kept for this chat, so nothing of it stays on disk.</summary>
    public static void DeleteFiles(Conversation c)
    {
        try { File.Delete(ChatFile(c.id)); } catch (Exception e) { App.Log("delete chat", e); }
    }

    // Hashing the upn gives a safe file name, the same for any casing of it.
    static string ListFile(string upn) =>
        Path.Combine(ChatDir, "user-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(upn.ToLowerInvariant())))[..32] + ".json");

    static string ChatFile(string id) => Path.Combine(ChatDir, id + ".json");

    static T? Read<T>(string file) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(file)); }
        catch { return null; }
    }

    static void Write(string file, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
        }
        catch (Exception e) { App.Log("store " + Path.GetFileName(file), e); }
    }
}
