/*
 * Clipboard content or files chosen in a dialog become attachments for the next question, and a
 * replacement context menu for the question box routes Paste through that attach step. PasteFiles
 * attaches copied files through AddFile, or else shrinks a clipboard picture to JPEG and stores it
 * base64 in files, then redraws. Its bool tells the menu whether text still needs pasting.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Foundation;
using Windows.UI;
using Windows.System;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using NAudio.Wave;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Windows.Storage.Streams;

namespace GarleTec
{
    public sealed partial class MainWindow
    {
        /// Ctrl+V: copied files are attached as they are; otherwise a clipboard picture is attached as a JPEG.
        async System.Threading.Tasks.Task<bool> PasteFiles()
        {
            try
            {
                // Only copied files and a bitmap are checked; plain text is left for the caller to
                // paste.
                var dp = Clipboard.GetContent();
                if (dp.Contains(StandardDataFormats.StorageItems)) // a copied file as such, not as an image
                {
                    var items = await dp.GetStorageItemsAsync();
                    bool any = false;
                    // OfType skips folders, so a copy of folders alone falls through to the
                    // picture check below.
                    foreach (var sf in items.OfType<StorageFile>()) { await AddFile(sf); any = true; }
                    if (any) return true;
                }
                // False here is the only "nothing attached" answer; the caller then pastes text
                // instead.
                if (!dp.Contains(StandardDataFormats.Bitmap)) return false;
                var r = await dp.GetBitmapAsync();
                using var s = await r.OpenReadAsync();
                // The name carries the clock time, so two pastes in one session get different
                // names unless they fall in the same second.
                files.Add(new Attachment { mediaType = "image/jpeg", name = $"Pasted picture {DateTime.Now:HH.mm.ss}.jpg", data = Convert.ToBase64String(await Shrink(s)) });
                RenderFiles();
                return true;
            }
            catch (Exception ex) { App.Trace("paste " + ex); VoiceMsg("Couldn't paste that: " + ex.Message); return true; }
        }

        async Task PickFiles()
        {
            try
            {
                // The dialog's filter list is Kinds.Keys; the paths come back already chosen, and
                // each one is turned into a StorageFile.
                var paths = OpenDialog.Pick(Hwnd, "Photos and PDFs", Kinds.Keys);
                foreach (var p in paths)
                {
                    // An exception on any file stops the loop, so later files in the same pick are
                    // not added.
                    var f = await StorageFile.GetFileFromPathAsync(p);
                    await AddFile(f);
                }
            }
            catch (Exception ex) { App.Trace("pick " + ex); VoiceMsg("Couldn't open that file: " + ex.Message); }
        }

        /// The question box's menu, in place of the box's own: Paste attaches copied files or a
        /// picture first, and pastes text when there is neither.
        MenuFlyout QMenu()
        {
            var menu = new MenuFlyout();
            var cut = new MenuFlyoutItem { Text = "Cut" };
            cut.Click += (_, _) => Q.CutSelectionToClipboard();
            var copy = new MenuFlyoutItem { Text = "Copy" };
            copy.Click += (_, _) => Q.CopySelectionToClipboard();
            var paste = new MenuFlyoutItem { Text = "Paste" };
            // Text is pasted only when PasteFiles returns false, meaning the clipboard held
            // nothing it could attach.
            paste.Click += async (_, _) => { if (!await PasteFiles()) Q.PasteFromClipboard(); };
            var attach = new MenuFlyoutItem { Text = "Attach a photo or PDF…" };
            attach.Click += async (_, _) => await PickFiles();
            foreach (var item in new MenuFlyoutItemBase[] { cut, copy, paste, new MenuFlyoutSeparator(), attach }) menu.Items.Add(item);
            return menu;
        }
    }
}
