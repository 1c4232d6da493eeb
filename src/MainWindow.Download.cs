/*
 * Opens the stored documentation address in the system's default handler when the button is
 * clicked, if an address has been set.
 */
using Microsoft.UI;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using TTS = Microsoft.CognitiveServices.Speech.SpeechSynthesizer;
using Windows.Graphics;
using Windows.Media.Playback;

namespace GarleTec;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Declared async void because it is a click event handler, so nothing awaits it.
    /// </summary>
    async void Doc_Click(object sender, RoutedEventArgs _)
    {
        // Nothing happens while docUrl is null; the Uri constructor throws on a malformed string.
        if (docUrl != null) await Windows.System.Launcher.LaunchUriAsync(new Uri(docUrl));
    }
}
