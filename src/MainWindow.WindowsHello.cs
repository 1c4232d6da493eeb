using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using System.Text.Json.Nodes;
using Windows.Media.SpeechRecognition;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Windows.Media.Core;
using Windows.Media.Playback;
using System.Collections.Concurrent;

namespace GarleTec;

public sealed partial class MainWindow : Window
{

    /// <summary>
    /// Re-encodes a base64 image as JPEG, at most 360px on the long edge,
    /// and returns it as base64.
    /// </summary>
    private static async Task<string> NormalizeImageB64Async(string b64)
    {
        var src = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        {
            using var w = new Windows.Storage.Streams.DataWriter(src);
            w.WriteBytes(Convert.FromBase64String(b64));
            await w.StoreAsync();
            w.DetachStream();
        }
        src.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(src);
        double scale = Math.Min(1d, 360d / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var bitmap = await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

        var dst = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var enc = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, dst);
        enc.SetSoftwareBitmap(bitmap);
        enc.BitmapTransform.ScaledWidth = (uint)Math.Max(1, decoder.PixelWidth * scale);
        enc.BitmapTransform.ScaledHeight = (uint)Math.Max(1, decoder.PixelHeight * scale);
        enc.BitmapTransform.InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
        await enc.FlushAsync();

        var bytes = new byte[dst.Size];
        dst.Seek(0);
        using var r = new Windows.Storage.Streams.DataReader(dst);
        await r.LoadAsync((uint)dst.Size);
        r.ReadBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// The recently spoken texts, then the text of the last matching item in
    /// the current conversation.
    /// </summary>
    private IEnumerable<string> RecentSpokenTexts()
    {
        foreach (var s in spokenRecent)
            yield return s;
        var last = cur?.view.LastOrDefault(v => v.role == "assistant");
        if (last != null)
            yield return last.text;
    }

    /// <summary>
    /// Ask Windows Hello to verify the user.
    /// </summary>
    private async Task<bool> WindowsHello()
    {
        try
        {
            var avail = await Windows.Security.Credentials.UI.UserConsentVerifier.CheckAvailabilityAsync();
            if (avail != Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available)
            {
                App.Trace("Windows Hello not available: " + avail);
                return true;   // no Hello (VM, no sensor): open, and logged as ungated
            }
            Windows.Security.Credentials.UI.UserConsentVerificationResult r;
            try
            {
                r = await HelloInterop.Verify(Hwnd, "Unlock GarleTec");
            }
            catch (Exception e)
            {
                // Anchoring the prompt over our window can throw on some builds;
                // fall back to the plain prompt rather than denying the user.
                App.Trace("Windows Hello (window) " + e.Message + " - trying the plain prompt");
                r = await Windows.Security.Credentials.UI.UserConsentVerifier.RequestVerificationAsync("Unlock GarleTec");
            }
            App.Trace("Windows Hello: " + r);
            return r == Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified;
        }
        catch (Exception ex) { App.Trace("Windows Hello error " + ex.Message); return false; }
    }
}
