/*
 * Checks Api against a LocalService on a loopback port. Each test sets the status and body the
 * service answers for a path and calls one Api method. It then asserts both the value returned and
 * what Seen recorded of the request: method, path, Authorization header and body. Several tests
 * compare bodies as exact JSON strings, so the order in which Api writes fields is part of what is
 * tested.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace GarleTec.Tests;

public class ApiTests
{
    /// <summary>
    /// Single throws unless exactly one request arrived, so every test using this also proves that
    /// Api made a single call.
    /// </summary>
    static JsonNode Sent(LocalService s) => JsonNode.Parse(s.Seen.Single().Body)!;

    [Fact]
    public async Task Connect_reads_the_tenant_and_client()
    {
        using var s = new LocalService(_ => (200, """{"tenantId":"t1","clientId":"c1"}"""));
        Assert.Equal(("t1", "c1"), await s.Api.Config());
        // A null Auth means Config sends no Authorization header at all.
        Assert.Equal(("GET", "/api/config", null), (s.Seen[0].Method, s.Seen[0].Path, s.Seen[0].Auth));
    }

    [Fact]
    public async Task Connect_without_a_tenant_or_a_client()
    {
        using (var s = new LocalService(_ => (200, """{"clientId":"c1"}""")))
            Assert.Equal(("organizations", "c1"), await s.Api.Config());
        using (var s = new LocalService(_ => (200, """{"tenantId":"t1"}""")))
        {
            var e = await Assert.ThrowsAsync<ApiError>(() => s.Api.Config());
            Assert.Equal(0, e.Status);
            Assert.Equal("That address is not an GarleTec service.", e.Message);
        }
    }

    [Fact]
    public async Task Sign_in_profile_holds_the_service_values()
    {
        using var s = new LocalService(_ => (200, """
            {"name":"Ada Lane","upn":"ada@example.com","tuts":[{"id":"sales","name":"Sales Tut"}],
             "app":{"primary":"#112233","accent":"#2AA3E0","companyName":"Example","disclaimer":"Check answers.",
                    "allowDeleteChats":true,"signin":{"reauthHours":8,"windowsHello":true},
                    "speech":{"provider":"azure","language":"fr-CA","languages":["fr-CA","en-US"],"gender":"female"}}}
            """));
        var me = await s.Api.Me("tok");
        // Me passes the token as a Bearer header.
        Assert.Equal("Bearer tok", s.Seen[0].Auth);
        Assert.Equal(("Ada Lane", "ada@example.com"), (me.name, me.upn));
        Assert.Equal(("sales", "Sales Tut"), (me.tuts.Single().id, me.tuts.Single().name));
        Assert.Equal(("#112233", "#2AA3E0", "Example", "Check answers.", true),
            (me.app.primary, me.app.accent, me.app.companyName, me.app.disclaimer, me.app.allowDeleteChats));
        Assert.Equal((8, true), (me.app.signin.reauthHours, me.app.signin.windowsHello));
        Assert.Equal(("azure", "fr-CA", "female"), (me.app.speech.provider, me.app.speech.language, me.app.speech.gender));
        Assert.Equal(new[] { "fr-CA", "en-US" }, me.app.speech.languages);
    }

    [Fact]
    public async Task Sign_in_rule_is_a_day_when_the_service_sends_none()
    {
        using var s = new LocalService(_ => (200, """{"upn":"ada@example.com","app":{}}"""));
        var me = await s.Api.Me("tok");
        Assert.Equal((24, false), (me.app.signin.reauthHours, me.app.signin.windowsHello));
    }

    [Fact]
    public async Task Ask_streams_the_answer_and_returns_done()
    {
        // The reply is one JSON object per line. Traced through, the callback sees only step,
        // delta, say and title. The ping, the non-JSON line and the blank line are dropped, and
        // the done object is returned instead of passed on. The title line after done still
        // reaches the callback, so reading goes on past done to the end of the stream.
        using var s = new LocalService(_ => (200, string.Join("\n",
            """{"type":"step","id":"tut:sales","text":"Asking Sales…","state":"running"}""",
            """{"type":"ping"}""",
            "not json",
            "",
            """{"type":"delta","text":"Hel"}""",
            """{"type":"say","text":"Hello."}""",
            """{"type":"done","reply":"Hello.","ms":1200}""",
            """{"type":"title","title":"Greeting"}""")));
        var seen = new List<string>();
        // The positional arguments are, in order: token, messages, focus tuts, event callback,
        // cancellation, voice flag, language, attachments and systems. The asserts below map each
        // one to its body field, plus a fixed "client":"desktop".
        var done = await s.Api.ChatStream("tok", new() { new Msg("user", "Hi") }, new() { "sales" },
            e => seen.Add(e["type"]!.GetValue<string>()), CancellationToken.None, true, "en-US",
            new() { new Attachment { mediaType = "image/jpeg", name = "a.jpg", data = "AAEC" } }, new() { "sales", "hr" });

        Assert.Equal(new[] { "step", "delta", "say", "title" }, seen);
        Assert.Equal("Hello.", done["reply"]!.GetValue<string>());
        Assert.Equal(("POST", "/api/chat/stream", "Bearer tok"), (s.Seen[0].Method, s.Seen[0].Path, s.Seen[0].Auth));
        var body = Sent(s);
        Assert.Equal("""[{"role":"user","content":"Hi"}]""", body["messages"]!.ToJsonString());
        Assert.Equal(("desktop", true, "en-US"), (body["client"]!.GetValue<string>(), body["voice"]!.GetValue<bool>(), body["lang"]!.GetValue<string>()));
        Assert.Equal("""["sales"]""", body["focus"]!.ToJsonString());
        Assert.Equal("""["sales","hr"]""", body["systems"]!.ToJsonString());
        Assert.Equal("""[{"mediaType":"image/jpeg","name":"a.jpg","data":"AAEC"}]""", body["attachments"]!.ToJsonString());
    }

    /// <summary>
    /// Each row is one failure path. An error event in a 200 stream gives its own message and
    /// status, and an error event carrying neither gives "Something went wrong" and 500. A stream
    /// that ends without done gives the cut-off message with status 0. A non-200 JSON body gives
    /// its "error", and a non-200 body that is not JSON gives "HTTP" and the code.
    /// </summary>
    [Theory]
    [InlineData(200, """{"type":"error","error":"No such system","status":404}""", "No such system", 404)]
    [InlineData(200, """{"type":"error"}""", "Something went wrong", 500)]
    [InlineData(200, """{"type":"delta","text":"Hel"}""", "The answer was cut off. Please ask again.", 0)]
    [InlineData(429, """{"error":"Slow down"}""", "Slow down", 429)]
    [InlineData(502, "Bad gateway", "HTTP 502", 502)]
    public async Task Ask_failures_give_the_service_reason(int status, string reply, string message, int code)
    {
        using var s = new LocalService(_ => (status, reply));
        var e = await Assert.ThrowsAsync<ApiError>(() =>
            s.Api.ChatStream("tok", new() { new Msg("user", "Hi") }, null, _ => { }, CancellationToken.None));
        Assert.Equal((message, code), (e.Message, e.Status));
    }

    [Fact]
    public async Task Rate_and_decide_post_what_the_window_passes()
    {
        // The answer depends on the path, so Feedback and Decide share one service, and Seen keeps
        // the two requests in the order they were sent.
        using var s = new LocalService(p => (200, p == "/api/decide" ? """{"reply":"Done.","ref":"r2"}""" : "{}"));
        await s.Api.Feedback("tok", -1, "Q?", "A.", "Wrong year", "r1", new() { "sales" });
        var json = await s.Api.Decide("tok", "p1", true);

        Assert.Equal(("/api/feedback", "Bearer tok"), (s.Seen[0].Path, s.Seen[0].Auth));
        // Compared as an exact string, so the field names and their order, through "ref" and
        // "tuts", must stay as written.
        Assert.Equal("""{"rating":-1,"question":"Q?","answer":"A.","note":"Wrong year","ref":"r1","tuts":["sales"]}""", s.Seen[0].Body);
        Assert.Equal(("/api/decide", """{"pendingId":"p1","approved":true}"""), (s.Seen[1].Path, s.Seen[1].Body));
        Assert.Equal("Done.", json["reply"]!.GetValue<string>());
    }

    [Fact]
    public async Task Read_aloud_returns_the_audio_as_it_is()
    {
        var mp3 = new byte[] { 0xFF, 0xFB, 0x00, 0x90, 0x0A };
        // A byte[] answer is written as it is, and SpeechAudio must hand back the same bytes
        // unparsed.
        using var s = new LocalService(_ => (200, mp3));
        Assert.Equal(mp3, await s.Api.SpeechAudio("tok", "Hello.", "female", "en-GB"));
        Assert.Equal(("/api/speech/tts", "Bearer tok"), (s.Seen[0].Path, s.Seen[0].Auth));
        Assert.Equal("""{"text":"Hello.","gender":"female","locale":"en-GB"}""", s.Seen[0].Body);
    }

    [Fact]
    public async Task Read_aloud_failure_names_the_status()
    {
        using var s = new LocalService(_ => (503, """{"error":"busy"}"""));
        // The message is built from the status alone; the "busy" error in the body does not appear
        // in it. This call also passes no locale.
        var e = await Assert.ThrowsAsync<ApiError>(() => s.Api.SpeechAudio("tok", "Hello.", "male"));
        Assert.Equal(("Voice failed (HTTP 503)", 503), (e.Message, e.Status));
    }

    [Fact]
    public async Task Dictation_posts_the_wav_and_returns_the_text()
    {
        var wav = new byte[] { 82, 73, 70, 70, 0, 1, 2 };
        using var s = new LocalService(_ => (200, """{"text":"What were sales in May?"}"""));
        Assert.Equal("What were sales in May?", await s.Api.SpeechText("tok", wav));
        Assert.Equal(("POST", "/api/speech/stt"), (s.Seen[0].Method, s.Seen[0].Path));
        // The WAV bytes travel as base64 in the "audio" field and must decode back exactly.
        Assert.Equal(wav, Convert.FromBase64String(Sent(s)["audio"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Talk_mode_gets_a_live_token()
    {
        using var s = new LocalService(_ => (200, """
            {"mode":"user","resourceId":"/sub/r1","scope":"https://cognitiveservices.azure.com/.default",
             "token":"","region":"eastus","languages":["en-US","fr-CA"],"phrases":["Tut"]}
            """));
        var t = await s.Api.SpeechToken("tok");
        Assert.Equal(("POST", "/api/speech/token", "Bearer tok"), (s.Seen[0].Method, s.Seen[0].Path, s.Seen[0].Auth));
        Assert.Equal(("user", "/sub/r1", "https://cognitiveservices.azure.com/.default", "eastus"), (t.mode, t.resourceId, t.scope, t.region));
        Assert.Equal(new[] { "en-US", "fr-CA" }, t.languages);
        Assert.Equal(new[] { "Tut" }, t.phrases);
    }
}
