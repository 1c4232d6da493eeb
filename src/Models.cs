/*
 * Plain data classes that Api fills from the service's JSON and that Store writes to disk as JSON,
 * so renaming a property changes both the wire format and the saved files. With the default
 * options names match case-sensitively, so each property must be spelled exactly as its JSON name.
 * The deserializer builds each object first and overwrites only what the JSON holds. Initialisers
 * therefore supply the value for any absent property: nested objects and lists start non-null, and
 * defaults such as reauthHours survive a sparse reply.
 */
using System.Text.Json.Nodes;

namespace GarleTec;

// The service's data, as Api reads and writes it with System.Text.Json's default options: the
// property names are the service's own JSON names.

public class Me
{
    public string? name { get; set; }
    public string upn { get; set; } = "";
    /// <summary>
    /// Stays a fresh AppInfo when the reply has no "app", so reading me.app.signin needs no null
    /// check in that case; an explicit JSON null would still set it to null.
    /// </summary>
    public AppInfo app { get; set; } = new();
    public List<TutInfo> tuts { get; set; } = new();
}

/// <summary>What the company set up for the app.</summary>
public class AppInfo
{
    public string primary { get; set; } = "";
    /// <summary>"#RRGGBB", or empty for the app's own colour.</summary>
    public string accent { get; set; } = "";
    public string companyName { get; set; } = "";
    public string? disclaimer { get; set; }
    public bool allowDeleteChats { get; set; }
    public SignInRule signin { get; set; } = new();
    public SpeechInfo speech { get; set; } = new();
}

/// <summary>How often the company asks for a fresh sign-in, and whether Windows Hello gates it.</summary>
public class SignInRule
{
    /// <summary>
    /// A reply of "app":{} gives 24 here and false for windowsHello, as the sign-in tests check.
    /// </summary>
    public int reauthHours { get; set; } = 24;
    public bool windowsHello { get; set; }
}

public class SpeechInfo
{
    public string provider { get; set; } = "";
    public string language { get; set; } = "";
    public List<string> languages { get; set; } = new();
    public string gender { get; set; } = "";
}

public class TutInfo
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
}

public class LiveToken
{
    public string mode { get; set; } = "";
    public string resourceId { get; set; } = "";
    public string scope { get; set; } = "";
    public string token { get; set; } = "";
    public string region { get; set; } = "";
    public List<string> languages { get; set; } = new();
    public List<string> phrases { get; set; } = new();
}

/// <summary>
/// A positional record: System.Text.Json binds "role" and "content" to the constructor parameters
/// when reading, and writes them in that order, giving {"role":"user","content":"Hi"}.
/// </summary>
public record Msg(string role, string content);

public class Attachment
{
    public string mediaType { get; set; } = "";
    public string name { get; set; } = "";
    /// <summary>Base64.</summary>
    public string data { get; set; } = "";
}

public class Step
{
    public string id { get; set; } = "";
    public string text { get; set; } = "";
    public string state { get; set; } = "";
    /// <summary>
    /// Nullable, so a step without a time stays null instead of reading as 0.
    /// </summary>
    public long? ms { get; set; }
}

public class Source
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public List<string> asked { get; set; } = new();
    public long? ms { get; set; }
}

public class MadeFile
{
    public string name { get; set; } = "";
    public string url { get; set; } = "";
    public string? preview { get; set; }
    public string format { get; set; } = "";
    public long size { get; set; }
}

public class Pending
{
    public string id { get; set; } = "";
    public string? tutName { get; set; }
    public string? action { get; set; }
    /// <summary>
    /// Kept as a raw JSON node, so whatever shape the service sends passes through unchanged.
    /// </summary>
    public JsonNode? input { get; set; }
}

public class ViewItem
{
    public string role { get; set; } = "";
    public string text { get; set; } = "";
    public List<string>? pics { get; set; }
    public List<string>? docs { get; set; }
    public List<string>? tuts { get; set; }
    public List<Step>? steps { get; set; }
    public long? ms { get; set; }
    public List<Source>? sources { get; set; }
    public List<MadeFile>? made { get; set; }
    public Pending? pending { get; set; }
    public bool decided { get; set; }
    /// <summary>
    /// The @ only lets the keyword serve as a name; the JSON property is "ref".
    /// </summary>
    public string? @ref { get; set; }
    public int fb { get; set; }
}

public class Conversation
{
    /// <summary>
    /// Each new chat gets a 32-hex-digit id with no hyphens, which Store also uses as the chat's
    /// file name; on load, the saved id replaces the one generated here.
    /// </summary>
    public string id { get; set; } = Guid.NewGuid().ToString("N");
    public string title { get; set; } = "";
    public List<ViewItem> view { get; set; } = new();
    public List<Msg> messages { get; set; } = new();
    public bool pinned { get; set; }
    public bool named { get; set; }
}

public class Prefs
{
    /// <summary>"" follows Windows, "light" or "dark".</summary>
    public string theme { get; set; } = "";
    public bool sideHidden { get; set; }
    public double docWidth { get; set; } = 480;
    public bool sounds { get; set; } = true;
    public bool readAloud { get; set; } = true;
    /// <summary>"" is the company default, "male" or "female".</summary>
    public string voice { get; set; } = "";
    /// <summary>"" is the company default.</summary>
    public string language { get; set; } = "";
    public List<string> offSystems { get; set; } = new();
}
