/*
 * Builds the per-answer pieces of the main window: rating chips, click handlers, press-animation
 * helpers, filters, a sink that moves live updates onto the UI thread, a stall check for the
 * running answer, and attachment intake. Each handler is a closure over the item it was made for,
 * so every button acts on its own answer. AddFile checks the file type and count, passes non-GIF
 * images through Shrink and labels them JPEG, rejects results over 5 MB, then stores the data as
 * base64 and redraws the attachment list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace GarleTec;

public sealed partial class MainWindow : Window
{
    // Rating chip under an answer; highlighted once that rating has been sent.
    private Button RateButton(ViewItem v, string glyph, int rating, string tip)
    {
        // A chip is highlighted when the stored feedback equals its rating; with fb = 1 the upvote
        // chip (rating 1) lights up and the -1 chip stays muted.
        bool sent = v.fb == rating;
        var b = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = sent ? Accent : Muted },
            Background = sent ? Mist : new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 3, 8, 3)
        };
        ToolTipService.SetToolTip(b, sent ? tip + " (sent)" : tip);
        PressFeel(b);
        return b;
    }

    /// <summary>
    /// An upvote carries no note, so it sends an empty string.
    /// </summary>
    private RoutedEventHandler Upvote(ViewItem v) => async (_, _) => await SendFeedback(v, 1, "");

    private RoutedEventHandler Approve(ViewItem v) => async (_, _) => await Decide(v, true);

    private RoutedEventHandler Reject(ViewItem v) => async (_, _) => await Decide(v, false);

    private RoutedEventHandler Downvote(ViewItem v, Flyout fly, TextBox note) => async (_, _) =>
    {
        // The flyout is hidden before the await, so it closes while the request is still running.
        fly.Hide();
        await SendFeedback(v, -1, note.Text.Trim());
    };

    private RoutedEventHandler AskAlsoClick(TutInfo t, ViewItem v) => (_, _) => AskAlso(t, v);

    /// <summary>
    /// Keeps every source except the one whose id matches the tutorial.
    /// </summary>
    private static Func<Source, bool> OtherThan(TutInfo t) => x => x.id != t.id;

    private static void Pressed(ScaleTransform st, UIElement b)
    {
        st.ScaleX = st.ScaleY = 0.93;
        b.Opacity = 0.8;
    }

    private static void Released(ScaleTransform st, UIElement b)
    {
        st.ScaleX = st.ScaleY = 1;
        b.Opacity = 1;
    }

    /// <summary>
    /// A null list means no filter, so every id passes.
    /// </summary>
    private static Func<string, bool> InSystems(List<string> systems) => id => systems == null || systems.Contains(id);

    /// <summary>
    /// Live events can arrive off the UI thread, so OnLive is queued onto this window's dispatcher.
    /// </summary>
    private Action<JsonNode> LiveSink() => o => DispatcherQueue.TryEnqueue(() => OnLive(o));

    // Stops the answer still in flight for `mine`; true when it was stopped.
    private bool StopIfStalled(CancellationTokenSource mine)
    {
        // Does nothing unless mine is still the current source and a request is busy, so the timer
        // of a replaced question cannot cancel a newer one.
        if (cts != mine || !busy) return false;
        App.Trace("answer: no answer after 150 s - stopped");
        try { mine.Cancel(); } catch { }
        return true;
    }

    private async Task AddFile(StorageFile f)
    {
        var ext = Path.GetExtension(f.Name).ToLowerInvariant();
        if (!Kinds.TryGetValue(ext, out var type))
        {
            VoiceMsg(f.Name + ": only photos (PNG, JPG, GIF, WebP) and PDFs for now.", false);
            return;
        }
        // The count is checked before reading, so a fifth file is never loaded.
        if (files.Count >= 4)
        {
            VoiceMsg("Up to 4 photos or files per question.", false);
            return;
        }
        byte[] bytes;
        if (type.StartsWith("image/") && type != "image/gif")
        {
            using (var s = await f.OpenReadAsync())
            {
                bytes = await Shrink(s);
                type = "image/jpeg";
            }
        }
        else
        {
            var buf = await FileIO.ReadBufferAsync(f);
            bytes = new byte[(int)buf.Length];
            using (var r = DataReader.FromBuffer(buf))
                r.ReadBytes(bytes);
        }
        // The limit applies after Shrink, so a large photo passes if its shrunk JPEG is under 5
        // MB.
        if (bytes.Length > 5 * 1024 * 1024)
        {
            VoiceMsg(f.Name + " is larger than 5 MB.", false);
            return;
        }
        files.Add(new Attachment { mediaType = type, name = f.Name, data = Convert.ToBase64String(bytes) });
        RenderFiles();
        VoiceMsg("", false);
    }
}
