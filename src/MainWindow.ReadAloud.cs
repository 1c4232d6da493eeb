/*
 * Turns text and MP3 bytes into playable audio, shrinks images to JPEG, and shows the rename and
 * about dialogs for the main window. Speak strips markup symbols and picks a voice source from the
 * signed-in user's speech provider setting: Azure Speech through the server, or the local Windows
 * synthesizer. It updates the talk display when talking is on, then hands the stream to Play. The
 * dialogs read shared window state such as me, convs and cur, and RenameCurrent saves through
 * Store before redrawing the chat list.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace GarleTec;

public sealed partial class MainWindow
{
    /// <summary>
    /// Copies the MP3 bytes into an in-memory stream and passes both the stream and the original
    /// bytes to Play.
    /// </summary>
    async Task PlayMp3(byte[] mp3)
    {
        var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var w = new Windows.Storage.Streams.DataWriter(mem))
        {
            w.WriteBytes(mp3);
            await w.StoreAsync();
            await w.FlushAsync();
            // Detaching first keeps mem open; disposing a DataWriter that still owns its stream
            // would close the stream too.
            w.DetachStream();
        }
        // Writing left the position at the end, so rewind for Play to read from the start.
        mem.Seek(0);
        await Play(mem, "audio/mpeg", mp3);
    }
    async Task Speak(string text)
    {
        try
        {
            // Markup symbols are removed so they are not read aloud. Text over 600 characters is
            // cut at its first blank line: a 900-character answer with "\n\n" at 150 speaks only
            // 150 characters. A blank line at position 0 does not count.
            text = Regex.Replace(text, @"[*_#`>|\[\]]", ""); var at = text.IndexOf("\n\n"); if (at > 0 && text.Length > 600) text = text[..at];
            Windows.Storage.Streams.IRandomAccessStream stream;
            string contentType;
            // A null me falls through to the local synthesizer.
            if (me?.app.speech.provider == "azure")
            {
                // Gets audio from the server with a fresh token, voice and language, then builds
                // the stream the same way PlayMp3 does.
                var mp3 = await api.SpeechAudio(await auth.Token(), text, MyVoice(), MyLang());
                var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                using (var w = new Windows.Storage.Streams.DataWriter(mem))
                {
                    w.WriteBytes(mp3);
                    await w.StoreAsync();
                    await w.FlushAsync();
                    w.DetachStream();
                }
                mem.Seek(0);
                stream = mem;
                contentType = "audio/mpeg";
            }
            else
            {
                using var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer();
                var synthesized = await synth.SynthesizeTextToStreamAsync(text);
                stream = synthesized;
                contentType = synthesized.ContentType;
            }
            // In talking mode this shows at most 220 characters plus an ellipsis and keeps the 12
            // most recent spoken texts, dropping the oldest first.
            if (talking) { TalkState("speaking"); SetTalk(text.Length > 220 ? text[..220] + "…" : text); spokenRecent.Add(text); if (spokenRecent.Count > 12) spokenRecent.RemoveAt(0); spokeAny = true; }
            await Play(stream, contentType, null);
            speakEnd = DateTime.Now;
            if (!talking) VoiceMsg("", false);
        }
        catch (Exception e) { App.Trace("tts " + e); VoiceMsg("Couldn't read the answer aloud: " + e.Message, false); }
    }
    /// <summary>
    /// Shrinks the image so its longer side is at most 2000 pixels and never enlarges it. For
    /// 4000×3000, sc is 0.5, giving 2000×1500; for 1200×800, sc stays 1.0. The result is a JPEG at
    /// quality 0.85 with Fant scaling, and Max(1, …) keeps each side at least one pixel.
    /// </summary>
    static async Task<byte[]> Shrink(Windows.Storage.Streams.IRandomAccessStream st)
    {
        var d = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(st);
        var sc = Math.Min(1.0, 2000.0 / Math.Max(d.PixelWidth, d.PixelHeight));
        var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var bitmap = await d.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        var props = new Windows.Graphics.Imaging.BitmapPropertySet { ["ImageQuality"] = new Windows.Graphics.Imaging.BitmapTypedValue(0.85, Windows.Foundation.PropertyType.Single) };
        var e = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, mem, props);
        e.SetSoftwareBitmap(bitmap);
        e.BitmapTransform.ScaledWidth = (uint)Math.Max(1, d.PixelWidth * sc);
        e.BitmapTransform.ScaledHeight = (uint)Math.Max(1, d.PixelHeight * sc);
        e.BitmapTransform.InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
        await e.FlushAsync();
        // After FlushAsync, mem holds the whole JPEG, so it is rewound and read in full.
        var bytes = new byte[mem.Size];
        mem.Seek(0);
        using var reader = new Windows.Storage.Streams.DataReader(mem);
        await reader.LoadAsync((uint)mem.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }
    async Task RenameCurrent(Conversation c)
    {
        // The box is prefilled with the current title, fully selected, and capped at 60
        // characters.
        var box = new TextBox { Text = c.title, MaxLength = 60, SelectionStart = 0, SelectionLength = c.title.Length };
        var dlg = new ContentDialog { Title = "Rename chat", Content = box, PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = Root.XamlRoot, RequestedTheme = Root.RequestedTheme };
        // Whitespace-only input leaves the title unchanged.
        if (await dlg.ShowAsync() == ContentDialogResult.Primary && box.Text.Trim().Length > 0)
        {
            c.title = box.Text.Trim(); c.named = true;
            // The list is saved only when a user is signed in. The header title changes only when
            // the open chat is the one renamed.
            if (me != null) Store.Save(me.upn, convs);
            RenderChats();
            if (c == cur) ChatTitle.Text = c.title;
        }
    }
    async Task ShowAbout()
    {
        var ver = typeof(App).Assembly.GetName().Version?.ToString(3);
        // Shows just the host when the server address parses as an absolute URI, otherwise the raw
        // string.
        var whereTo = Uri.TryCreate(api?.Base ?? Store.Server, UriKind.Absolute, out var u) ? u.Host : (api?.Base ?? Store.Server);
        var voice = me?.app.speech.provider == "azure" ? "Your company's Azure Speech" : "Windows speech";
        string who = me == null ? "Not signed in" : me.name != null ? $"{me.name} ({me.upn})" : me.upn;
        var panel = new StackPanel { Spacing = 14, MinWidth = 380 };
        panel.Children.Add(new TextBlock { Text = $"Version {ver}", Foreground = Muted });
        var grid = new StackPanel { Spacing = 8 };
        grid.Children.Add(InfoRow("Signed in as", who));
        grid.Children.Add(InfoRow("Connected to", whereTo));
        grid.Children.Add(InfoRow("Voice", voice));
        panel.Children.Add(grid);
        panel.Children.Add(new TextBlock { Text = "© " + DateTime.Now.Year + " Brightfield Learning Inc. · learnpane.example", Foreground = Muted, FontSize = 12 });
        var dlg = new ContentDialog { Title = "GarleTec for Windows", Content = panel, PrimaryButtonText = "Copy details", CloseButtonText = "Close", DefaultButton = ContentDialogButton.Close, XamlRoot = Root.XamlRoot, RequestedTheme = Root.RequestedTheme };
        // Copy details puts the version and the three rows on the clipboard as plain text.
        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            Copy($"GarleTec for Windows {ver}\nSigned in as: {who}\nConnected to: {whereTo}\nVoice: {voice}");
    }
}
